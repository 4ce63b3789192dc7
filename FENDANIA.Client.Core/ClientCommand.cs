/*
 * Models one command exchange with a server. A request keeps its named parameters in FParams and
 * its linked objects in Data. It creates its own response object when it is built, so Response is
 * never null. Core.ExecuteCommand sends the request. The response holds the raw XML reply, timing
 * fields and its own parameters. Invoke then reads the response's "Invoke" parameter to choose a
 * data list from Data, and runs that step through Core.
 */
using System;
using System.Data;
using System.Xml;
using System.Threading.Tasks;
using System.Collections;

namespace FENDANIA.Client.Core {
	public class CommandObjectBase {
		/// <summary>
		/// A missing key is added only when both name and value are non-empty. An existing key
		/// takes the new value, or "" when the value is null or empty. For example, SetParam("A",
		/// null) does nothing when A is absent, but blanks A when it is present.
		/// </summary>
		public void SetParam(string Name, string Value) {
			if (!FParams.ContainsKey(Name)) {
				if (!String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(Value)) {
					FParams.Add(Name, Value);
				}
			}
			else {
				if (!String.IsNullOrEmpty(Name) && !String.IsNullOrEmpty(Value)) {
					FParams[Name] = Value;
				}
				else {
					FParams[Name] = "";
				}
			}
		}

		/// <summary>
		/// A missing key reads as "", so a caller cannot tell an absent parameter from an empty
		/// one.
		/// </summary>
		public string GetParam(string paramName) {
			if (!FParams.ContainsKey(paramName))
				return "";
			else
				return FParams[paramName].ToString();
		}

		/// <summary>
		/// When FParams is empty nothing is written, not even the root element. Otherwise each
		/// non-null value becomes an Item element, with the key as an attribute and the value as
		/// text.
		/// </summary>
		protected void ParamsToXML(XmlTextWriter xmlWriter, string rootElement) {
			if (FParams.Count > 0) {
				if (!String.IsNullOrEmpty(rootElement))
					xmlWriter.WriteStartElement(rootElement);
			
				foreach (DictionaryEntry param in FParams) {
					if (param.Value != null) {
						xmlWriter.WriteStartElement("Item");
						xmlWriter.WriteAttributeString("Key", param.Key.ToString());
						xmlWriter.WriteString(param.Value.ToString());
						xmlWriter.WriteEndElement();
					}
				}
			
				if (!String.IsNullOrEmpty(rootElement))
					xmlWriter.WriteEndElement();
			}
		}

		public ParamList FParams { get; } = new ParamList();

	}

	public class CommandRequest : CommandObjectBase {
		
		private CommandResponse FCommandResponse;
		private string FRAWXmlString;

		public ClientCoreBase Core { get; }
		public FunctionBase Function { get; set; }
		public TaskProcessing TaskProcessing { get; set; }
		public string Command { get { return (string)FParams["Command"]; } }
		public string FilterID { get { return (string)FParams["FilterID"]; } set { FParams["FilterID"] = value; } }
		public bool SystemCall { get; }
		public CommandResponse Response { get { return FCommandResponse; } }
		public string ResponseElementName { get; set; }
		public int SendTimeout { get; set; } = 10000;
		public int ReceiveTimeout { get; set; } = 300000;
		public ParamList Data { get; } = new ParamList();

		/// <summary>
		/// Data holds the core's GlobalVars under "GlobalVars" and this request's FParams under
		/// "Request", so later SetParam calls show up through Data as well.
		/// </summary>
		public CommandRequest(ClientCoreBase core, string command, bool systemCall) {
			Core = core;
			SystemCall = systemCall;
			Data["GlobalVars"] = core.GlobalVars;
			Data["Request"] = FParams;
			FParams["Command"] = command;
			FCommandResponse = new CommandResponse(this);
		}

		public CommandRequest(ClientCoreBase core, string command, TaskProcessing task, FunctionBase function) : this(core, command, false) {
			if (function != null) {
				Function = function;
				if (function.Data != null) {
					Data["FunctionData"] = function.Data;
				}
			}
			if (task != null) {
				TaskProcessing = task;
				// The task data is stored under the task's own DataObjectName, and the TaskData
				// parameter records which Data entry that is.
				Data[task.DataObjectName] = task.Data;
				SetParam("TaskData", task.DataObjectName);
			}
		}

		public CommandRequest(ClientCoreBase core, string command, TaskProcessing task, FunctionBase function, DataRow mainDataRow) : this(core, command, task, function) {
			if (mainDataRow != null) {
				Data.IncludeDataRow("MainDataRow", mainDataRow);
			}
		}

		/// <summary>
		/// If Command is null and raw XML is present, the raw string is written unchanged.
		/// Otherwise one Request element is written, with a Command attribute, a FormID attribute
		/// when Function is set, and a Param element for each non-null parameter.
		/// </summary>
		public void ToXML(XmlTextWriter xmlWriter) {
			if (Command == null && FRAWXmlString != null) {
				xmlWriter.WriteRaw(FRAWXmlString);
				return;
			}
			xmlWriter.WriteStartElement("Request");
			xmlWriter.WriteAttributeString("Command", Command);
			if (Function != null) {
				xmlWriter.WriteAttributeString("FormID", Function.Name);
			}
			foreach (DictionaryEntry param in FParams) {
				if (param.Value != null) {
					xmlWriter.WriteStartElement("Param");
					xmlWriter.WriteAttributeString("Name", param.Key.ToString());
					xmlWriter.WriteAttributeString("Value", param.Value.ToString());
					xmlWriter.WriteEndElement();
				}
			}
			xmlWriter.WriteEndElement();
		}

		public CommandResponse CallServer() {
			// With no Function the name is null, so SetParam skips a missing key and blanks an
			// existing one.
			SetParam("Function", Function?.Name);
			SetParam("FormID", Function?.Name);
			return Core.ExecuteCommand(this);
		}

		/// <summary>
		/// This only works after a response carrying an "Invoke" parameter, whose value names the
		/// Data entry to run; otherwise NotSupportedException is thrown.
		/// </summary>
		public async Task<FunctionResult> Invoke() {
			var invokeKey = Response.GetParam("Invoke");
			if (!String.IsNullOrEmpty(invokeKey)) {
				return await Core.InvokeStep(Data.ParamListByName(invokeKey, false), Data, Function, TaskProcessing);
			} else {
				throw new NotSupportedException("Invoke data is not found");
			}
		}
	}

	public class CommandResponse : CommandObjectBase {
		private CommandRequest FCommandRequest;
		private string FRAWXmlString;
		private string FCommand;
		public int CallDuration;
		public int PrepareDuration;
		public int ProcessDuration;
		public int TotalDuration;

		public CommandResponse(CommandRequest cmdRequest) {
			FCommandRequest = cmdRequest;
		}

		public string RAWXmlString {
			get {
				return FRAWXmlString;
			}
			set {
				FRAWXmlString = value;
			}
		}

		public string Command {
			get {
				return FCommand;
			}
			set {
				FCommand = value;
			}
		}

		public CommandRequest Request {
			get {
				return FCommandRequest;
			}
		}

		/// <summary>
		/// Clear and Reset remove the old rows and schema, so ReadXml infers the layout from the
		/// reply alone.
		/// </summary>
		public void SetDataSet(DataSet dataSet) {
			dataSet.Clear();
			dataSet.Reset();
			System.IO.StringReader strReader = new System.IO.StringReader(FRAWXmlString);
			dataSet.ReadXml(strReader, XmlReadMode.Auto);
		}

	}
}
