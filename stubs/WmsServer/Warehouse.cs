// The warehouse of the WMS server stand-in and its rules: read from warehouse.json, kept in
// memory, answering the WMS commands of FENDANIA.Communication documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using FENDANIA.Client.Core;

namespace FENDANIA.Stubs.WmsServer
{
    public class Warehouse
    {
        #region Data
        public class User { public string UserName { get; set; } public string Password { get; set; } }
        public class Place { public string ID { get; set; } public string Name { get; set; } public string BarCode { get; set; } public bool Dispatch { get; set; } }
        public class GoodsItem { public string ID { get; set; } public string Name { get; set; } public string MU { get; set; } public string BarCode { get; set; } }
        public class StockItem
        {
            public string ID { get; set; } public string GoodsID { get; set; } public string PlaceID { get; set; } public decimal Quantity { get; set; }
            public string ExpireDate { get; set; } public string Charge { get; set; } public string BarCode { get; set; } public string SerialNumber { get; set; }
        }
        public class Line { public string ID { get; set; } public string GoodsID { get; set; } public decimal Quantity { get; set; } public decimal Picked { get; set; } }
        public class Batch
        {
            public string ID { get; set; } public string Number { get; set; } public string Customer { get; set; } public string User { get; set; }
            public bool Finished { get; set; } public List<Line> Lines { get; set; }
        }
        public class Order
        {
            public string ID { get; set; } public string Number { get; set; } public string Customer { get; set; } public string BatchID { get; set; }
            public List<Line> Lines { get; set; }
        }

        public string ServerID { get; set; }
        public string Release { get; set; }
        public string CompanyName { get; set; }
        public string CompanyRegNo { get; set; }
        public string ReleaseFolder { get; set; }
        public string ReleaseScript { get; set; }
        public List<User> Users { get; set; }
        public Dictionary<string, string> FilterNames { get; set; }
        public Dictionary<string, string> UITexts { get; set; }
        public List<Place> Places { get; set; }
        public List<GoodsItem> Goods { get; set; }
        public List<StockItem> StockItems { get; set; }
        public List<Batch> Batches { get; set; }
        public List<Order> Orders { get; set; }
        private string _folder;

        public static Warehouse Load(string dataFile)
        {
            var warehouse = JsonSerializer.Deserialize<Warehouse>(File.ReadAllText(dataFile));
            warehouse._folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            return warehouse;
        }
        #endregion

        private static readonly XmlObjectPart Part = new XmlObjectPart("Object", "Name", "Type", "Reset", "Item", "Key");
        private static readonly string[] UserFunctionNames = { "GoodsInfo", "LocationHandlingUnit", "BatchInfo", "StockMove", "StockItemCreate" };

        private class WmsException : Exception
        {
            public WmsException(string message) : base(message) { }
        }

        /// <summary>
        /// The data of one request and the objects of its answer.
        /// </summary>
        private class Call
        {
            public string User;
            public ParamList Data;
            public ParamList Request;
            public ParamList FunctionData;
            public ParamList Answer = new ParamList();
            public ParamList Response => Out("Response");
            public string TaskName => Request.GetParam("TaskData");
            public ParamList Task => string.IsNullOrEmpty(TaskName) ? null : Data.ParamListByName(TaskName, false);
            public string Row => Data.ParamListByName("MainDataRow", false)?.GetParam("ID");
            public ParamList Out(string name) => Answer.ParamListByName(name, true);
            public string Param(string name) => Request.GetParam(name) as string;
            public string In(string name) => FunctionData?[name] as string;
            public string Code
            {
                get
                {
                    var code = Param("BarCode") ?? Param("Text");
                    return string.IsNullOrEmpty(code) ? null : Encoding.UTF8.GetString(Extensions.StringToByteArray(code));
                }
            }
        }

        /// <summary>
        /// Answers one xmlInput document with a WMSCallResult document.
        /// </summary>
        public string Process(string user, string xmlInput, out bool endSession)
        {
            var call = new Call { User = user, Data = new ParamList() };
            using (var reader = new XmlTextReader(new StringReader(xmlInput)))
                while (reader.Read())
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == Part.Element && reader.Depth == 1)
                        call.Data.ReadFromXml(reader, Part);
            call.Request = call.Data.ParamListByName("Request", true);
            call.FunctionData = call.Data.ParamListByName("FunctionData", false);
            var command = call.Param("Command");
            endSession = command == "ConnectionDispose";
            try
            {
                lock (this)
                    Dispatch(call, command);
            }
            catch (WmsException e)
            {
                call.Answer = new ParamList { ["Error"] = new ParamList { ["Message"] = e.Message } };
            }
            var text = new StringWriter();
            var writer = new XmlTextWriter(text) { Formatting = Formatting.Indented };
            writer.WriteStartElement("FENDANIA.Communication");
            call.Answer.ToXml(writer, Part);
            writer.WriteEndElement();
            return text.ToString();
        }

        private void Dispatch(Call call, string command)
        {
            var response = call.Response;
            switch (command)
            {
                case "ConnectionInit":
                    var clientID = call.Data.ParamListByName("Header", true).GetParam("ClientID");
                    response["ClientID"] = string.IsNullOrEmpty(clientID) ? Guid.NewGuid().ToString("N") : clientID;
                    response["ServerID"] = ServerID;
                    response["Release"] = Release;
                    response["UserName"] = call.User;
                    response["CompanyName"] = CompanyName;
                    response["CompanyRegNo"] = CompanyRegNo;
                    break;
                case "LoadUITexts":
                    foreach (var text in UITexts)
                        response[text.Key] = text.Value;
                    break;
                case "Ping":
                case "ConnectionDispose":
                    response["Result"] = "OK";
                    break;
                case "GetReinstall":
                    var files = call.Out("ReleaseFiles");
                    foreach (var file in Directory.GetFiles(Path.Combine(_folder, ReleaseFolder)))
                        files[Path.GetFileName(file)] = File.ReadAllText(file);
                    response["ScriptFile"] = ReleaseScript;
                    response["Content"] = "ReleaseFiles";
                    break;
                case "LoadFunctionData":
                    LoadFunctionData(call, call.Param("Function"));
                    break;
                case "OnControlEvent":
                    OnControlEvent(call, call.Param("Function"), call.Param("Control"), call.Param("Event"));
                    break;
                case "LoadTaskNextStep":
                    LoadTaskNextStep(call);
                    break;
                default:
                    throw new WmsException("Command " + command + " is not supported.");
            }
        }

        #region Helpers
        private GoodsItem GoodsOf(string id) => Goods.First(g => g.ID == id);
        private Place PlaceOf(string id) => Places.First(p => p.ID == id);
        private StockItem StockItemOf(string id) => StockItems.First(s => s.ID == id);
        private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

        private static string ExpireState(string expireDate)
        {
            if (!DateTime.TryParse(expireDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return "0";
            return date < DateTime.Today ? "2" : date <= DateTime.Today.AddDays(30) ? "1" : "0";
        }

        /// <summary>
        /// Answers MainDataSet: the Column table (FieldName, Label), the records (ID first) narrowed to
        /// the scanned code when match is given, and the Dataset table with DSID.
        /// </summary>
        private static void DataSet<T>(Call call, string dsid, IEnumerable<T> items, Func<T, string[]> values, Func<T, string> match, params string[] columns)
        {
            var code = call.Code;
            var ds = new DataSet("MainDataSet");
            var columnTable = ds.Tables.Add("Column");
            columnTable.Columns.Add("FieldName");
            columnTable.Columns.Add("Label");
            var records = ds.Tables.Add("Record");
            records.Columns.Add("ID");
            for (int i = 0; i < columns.Length; i += 2)
            {
                columnTable.Rows.Add(columns[i], columns[i + 1]);
                records.Columns.Add(columns[i]);
            }
            foreach (var item in items.Where(item => code == null || match == null || match(item) == code))
                records.Rows.Add(values(item));
            ds.Tables.Add("Dataset").Columns.Add("DSID");
            ds.Tables["Dataset"].Rows.Add(dsid);
            call.Response["MainDataSet"] = ds.GetXml();
        }

        /// <summary>
        /// The list's filter: the one asked for (the first when none), its name and the other as the next.
        /// </summary>
        private string Filter(Call call, ParamList data, string first, string second)
        {
            var filter = call.In("FilterID") == second ? second : first;
            var next = filter == first ? second : first;
            data["FilterID"] = filter;
            data["FilterName"] = FilterNames[filter];
            data["NextFilterID"] = next;
            data["NextFilterName"] = FilterNames[next];
            return filter;
        }

        private static void Invoke(Call call, ParamList invokeData)
        {
            call.Answer["InvokeData"] = invokeData;
            call.Response["Invoke"] = "InvokeData";
        }

        private static void InvokeFunction(Call call, string name, ParamList data = null)
        {
            call.Answer[name + "Data"] = data ?? new ParamList { ["Function"] = name };
            Invoke(call, new ParamList { ["Invoke"] = "Function", ["Name"] = name, ["Data"] = name + "Data" });
        }
        #endregion

        #region Functions
        private void LoadFunctionData(Call call, string function)
        {
            var data = call.Out("FunctionData");
            var task = call.Task;
            switch (function)
            {
                case "BatchesList":
                    var filter = Filter(call, data, "Open", "Mine");
                    data["AutoContinue"] = "1";
                    DataSet(call, "BATCHES", Batches.Where(b => !b.Finished && (filter == "Mine" ? b.User == call.User : b.User == "" || b.User == call.User)),
                        b => new[] { b.ID, b.Number, b.Customer, b.Lines.Count.ToString() }, b => b.Number,
                        "F222903__11011", "Dávka", "F222944__11011", "Zákazník", "F222947__11011", "Řádků");
                    break;
                case "BatchNew":
                    DataSet(call, "ORDERS", Orders.Where(o => o.BatchID == ""), o => new[] { o.ID, o.Number, o.Customer, o.Lines.Count.ToString() }, o => o.Number,
                        "Number", "Objednávka", "Customer", "Zákazník", "Lines", "Řádků");
                    break;
                case "BatchProcessing":
                    var batch = Batches.First(b => b.ID == call.In("BatchID"));
                    data["ProcessBarCode"] = "1";
                    data["InfoTextLine1"] = batch.Number + " " + batch.Customer;
                    var all = Filter(call, data, "All", "ToPick") == "All";
                    DataSet(call, "BATCHLINES", batch.Lines.Where(l => all || l.Picked < l.Quantity), l => new[] { l.ID, GoodsOf(l.GoodsID).Name, Number(l.Quantity), Number(l.Picked) }, null,
                        "Goods", "Zboží", "Quantity", "Vychystat", "Picked", "Vychystáno");
                    break;
                case "SourcePlaceSelect":
                    var goodsID = task.GetParam("GoodsID");
                    data["AutoContinue"] = "1";
                    DataSet(call, "PLACES", Places.Where(p => StockItems.Any(s => s.PlaceID == p.ID && s.Quantity > 0 && (goodsID == null || s.GoodsID == goodsID))),
                        p => new[] { p.ID, p.Name, Number(StockItems.Where(s => s.PlaceID == p.ID && (goodsID == null || s.GoodsID == goodsID)).Sum(s => s.Quantity)) }, p => p.BarCode,
                        "Place", "Místo", "Quantity", "Zásoba");
                    break;
                case "GoodsSelect":
                    data["AutoContinue"] = "1";
                    var atPlace = StockItems.Where(s => s.PlaceID == task.GetParam("SourcePlaceID") && s.Quantity > 0).ToList();
                    DataSet(call, "GOODS", Goods.Where(g => atPlace.Any(s => s.GoodsID == g.ID)),
                        g => new[] { g.ID, g.Name, Number(atPlace.Where(s => s.GoodsID == g.ID).Sum(s => s.Quantity)), g.MU }, g => g.BarCode,
                        "Goods", "Zboží", "Quantity", "Zásoba", "MU", "MJ");
                    break;
                case "StockItemSelect":
                    data["AutoContinue"] = "1";
                    DataSet(call, "STOCKITEMS", StockItems.Where(s => s.PlaceID == task.GetParam("SourcePlaceID") && s.GoodsID == task.GetParam("GoodsID") && s.Quantity > 0),
                        s => new[] { s.ID, s.Charge, s.ExpireDate, Number(s.Quantity) }, s => s.BarCode,
                        "Charge", "Šarže", "ExpireDate", "Expirace", "Quantity", "Množství");
                    break;
                case "StockItemQuantitySelect":
                    var item = StockItemOf(task.GetParam("StockItemID"));
                    var goods = GoodsOf(item.GoodsID);
                    var pick = task.GetParam("TaskName") == "Pick";
                    var input = pick ? Batches.SelectMany(b => b.Lines).Where(l => l.ID == task.GetParam("LineID")).Sum(l => l.Quantity - l.Picked) : item.Quantity;
                    data["GoodsName"] = goods.Name;
                    data["GoodsMU"] = goods.MU;
                    data["SeriesExpireDate"] = item.ExpireDate;
                    data["SeriesExpireState"] = ExpireState(item.ExpireDate);
                    data["SeriesCharge"] = item.Charge;
                    data["SeriesBarCode"] = item.BarCode;
                    data["SeriesSerialNumber"] = item.SerialNumber;
                    data["InputQuantity"] = Number(input);
                    data["MaximumQuantity"] = Number(item.Quantity);
                    if (call.Param("LoadDataMode") == "Initial")
                        data["Quantity"] = Number(Math.Min(input, item.Quantity));
                    if (pick)
                    {
                        data["AllowedBiggerQuantity"] = "1";
                        data["ConfirmBiggerQuantity"] = "1";
                    }
                    else
                        data["FixedQuantity"] = "0";
                    break;
                case "TargetPlaceSelect":
                    var dispatch = task.GetParam("TaskName") == "Pick";
                    data["AutoContinue"] = "1";
                    DataSet(call, "PLACES", Places.Where(p => p.Dispatch == dispatch && p.ID != task.GetParam("SourcePlaceID")),
                        p => new[] { p.ID, p.Name }, p => p.BarCode, "Place", "Místo");
                    break;
                case "UserFunctions":
                    DataSet(call, "FUNCTIONS", UserFunctionNames, f => new[] { f, UITexts[f + "Caption"] }, f => f, "Name", "Funkce");
                    break;
                case "GoodsInfo":
                    data["ProcessBarCode"] = "0";
                    var scanned = call.Code == null ? null : Goods.FirstOrDefault(g => g.BarCode == call.Code) ?? throw new WmsException("Zboží s kódem " + call.Code + " neexistuje.");
                    if (scanned != null)
                        data["InfoTextLine1"] = scanned.Name;
                    DataSet(call, "GOODSSTOCK", StockItems.Where(s => s.GoodsID == scanned?.ID && s.Quantity > 0),
                        s => new[] { s.ID, PlaceOf(s.PlaceID).Name, Number(s.Quantity), s.Charge, s.ExpireDate }, null,
                        "Place", "Místo", "Quantity", "Množství", "Charge", "Šarže", "ExpireDate", "Expirace");
                    break;
                case "LocationHandlingUnit":
                    var place = call.Code == null ? null : Places.FirstOrDefault(p => p.BarCode == call.Code) ?? throw new WmsException("Místo s kódem " + call.Code + " neexistuje.");
                    if (place != null)
                        data["InfoTextLine1"] = place.Name;
                    DataSet(call, "PLACESTOCK", StockItems.Where(s => s.PlaceID == place?.ID && s.Quantity > 0),
                        s => new[] { s.ID, GoodsOf(s.GoodsID).Name, Number(s.Quantity), s.Charge }, null,
                        "Goods", "Zboží", "Quantity", "Množství", "Charge", "Šarže");
                    break;
                case "BatchInfo":
                    var finished = Filter(call, data, "Open", "Finished") == "Finished";
                    DataSet(call, "BATCHINFO", Batches.Where(b => b.Finished == finished),
                        b => new[] { b.ID, b.Number, b.Customer, Number(b.Lines.Sum(l => l.Picked)), Number(b.Lines.Sum(l => l.Quantity)) }, null,
                        "Number", "Dávka", "Customer", "Zákazník", "Picked", "Vychystáno", "Quantity", "Celkem");
                    break;
                default:
                    throw new WmsException("Function " + function + " is not supported.");
            }
        }

        private void OnControlEvent(Call call, string function, string control, string controlEvent)
        {
            if (control == "UserFunctions")
            {
                InvokeFunction(call, "UserFunctions");
                return;
            }
            switch (function + "." + control)
            {
                case "BatchesList.Next":
                    var batch = Batches.First(b => b.ID == call.Row);
                    if (batch.User != "" && batch.User != call.User)
                        throw new WmsException("Dávku " + batch.Number + " zpracovává uživatel " + batch.User + ".");
                    batch.User = call.User;
                    call.Answer["BatchProcessingData"] = new ParamList { ["BatchID"] = batch.ID };
                    Invoke(call, new ParamList { ["Invoke"] = "Function", ["Name"] = "BatchProcessing", ["Data"] = "BatchProcessingData", ["RefreshFunction"] = "1", ["ResetBarCode"] = "1" });
                    break;
                case "BatchNew.Next":
                    var order = Orders.First(o => o.ID == call.Row);
                    var newBatch = new Batch
                    {
                        ID = "B" + (Batches.Count + 1), Number = "DAV-" + (Batches.Count + 1).ToString("000"), Customer = order.Customer, User = "",
                        Lines = order.Lines.Select((l, i) => new Line { ID = "B" + (Batches.Count + 1) + "L" + (i + 1), GoodsID = l.GoodsID, Quantity = l.Quantity }).ToList()
                    };
                    Batches.Add(newBatch);
                    order.BatchID = newBatch.ID;
                    Invoke(call, new ParamList { ["FunctionResult"] = "1", ["ResultMessage"] = "Z objednávky " + order.Number + " byla vytvořena dávka " + newBatch.Number + "." });
                    break;
                case "BatchProcessing.Next":
                case "BatchProcessing.BarCode":
                    var current = Batches.First(b => b.ID == call.In("BatchID"));
                    var line = control == "Next" ? current.Lines.First(l => l.ID == call.Row)
                        : current.Lines.FirstOrDefault(l => l.Picked < l.Quantity && GoodsOf(l.GoodsID).BarCode == call.Code)
                          ?? throw new WmsException("Dávka nemá nevychystaný řádek zboží s kódem " + call.Code + ".");
                    call.Answer["PickTask"] = new ParamList
                    {
                        ["TaskName"] = "Pick", ["NextStep"] = "", ["BatchID"] = current.ID, ["LineID"] = line.ID, ["GoodsID"] = line.GoodsID,
                        ["RefreshInitFunction"] = "1", ["CopyData"] = "InitFunction.InfoTextLine2=Task.PickInfo"
                    };
                    Invoke(call, new ParamList { ["Invoke"] = "NewTask", ["TaskData"] = "PickTask" });
                    break;
                case "BatchProcessing.BehindCommand":
                    var finished = Batches.First(b => b.ID == call.In("BatchID"));
                    finished.Finished = true;
                    Invoke(call, new ParamList { ["FunctionResult"] = "1" });
                    break;
                case "BatchProcessing.RemoveCommand":
                    Batches.First(b => b.ID == call.In("BatchID")).User = "";
                    Invoke(call, new ParamList { ["Invoke"] = "" });
                    break;
                case "UserFunctions.Next":
                    if (call.Row == "StockMove")
                    {
                        call.Answer["MoveTask"] = new ParamList { ["TaskName"] = "Move", ["NextStep"] = "", ["RefreshInitFunction"] = "1" };
                        Invoke(call, new ParamList { ["Invoke"] = "NewTask", ["TaskData"] = "MoveTask" });
                    }
                    else
                        InvokeFunction(call, call.Row);
                    break;
                default:
                    if (call.Task == null || control != "Next")
                        throw new WmsException("Control " + control + " of function " + function + " is not supported.");
                    StepNext(call, function);
                    break;
            }
        }

        /// <summary>
        /// Next in a task step writes the choice into the task data; on the step EndTask the goods move.
        /// </summary>
        private void StepNext(Call call, string function)
        {
            var task = call.Task;
            var answer = call.Out(call.TaskName);
            switch (function)
            {
                case "SourcePlaceSelect":
                    answer["SourcePlaceID"] = call.Row;
                    break;
                case "GoodsSelect":
                    answer["GoodsID"] = call.Row;
                    break;
                case "StockItemSelect":
                    answer["StockItemID"] = call.Row;
                    break;
                case "StockItemQuantitySelect":
                    var quantity = call.In("Quantity").StringToDecimal();
                    if (quantity <= 0 || quantity > StockItemOf(task.GetParam("StockItemID")).Quantity)
                        throw new WmsException("Množství " + Number(quantity) + " není na skladové položce k dispozici.");
                    answer["Quantity"] = Number(quantity);
                    break;
                case "TargetPlaceSelect":
                    answer["TargetPlaceID"] = call.Row;
                    if (task.GetParam("RunningStep") == "EndTask")
                        answer["PickInfo"] = Move(task, call.Row);
                    break;
                default:
                    throw new WmsException("Function " + function + " is not a step of task " + task.GetParam("TaskName") + ".");
            }
            Invoke(call, new ParamList { ["FunctionResult"] = "1" });
        }

        private string Move(ParamList task, string targetPlaceID)
        {
            var item = StockItemOf(task.GetParam("StockItemID"));
            var quantity = task.GetParam("Quantity").StringToDecimal();
            if (quantity > item.Quantity)
                throw new WmsException("Množství " + Number(quantity) + " není na skladové položce k dispozici.");
            item.Quantity -= quantity;
            var target = StockItems.FirstOrDefault(s => s.PlaceID == targetPlaceID && s.GoodsID == item.GoodsID && s.Charge == item.Charge && s.ExpireDate == item.ExpireDate);
            if (target == null)
                StockItems.Add(target = new StockItem
                {
                    ID = "S" + (StockItems.Count + 1), GoodsID = item.GoodsID, PlaceID = targetPlaceID, ExpireDate = item.ExpireDate,
                    Charge = item.Charge, BarCode = item.BarCode, SerialNumber = item.SerialNumber
                });
            target.Quantity += quantity;
            var line = Batches.SelectMany(b => b.Lines).FirstOrDefault(l => l.ID == task.GetParam("LineID"));
            if (line != null)
                line.Picked += quantity;
            var goods = GoodsOf(item.GoodsID);
            return goods.Name + ": " + Number(quantity) + " " + goods.MU + " → " + PlaceOf(targetPlaceID).Name;
        }

        /// <summary>
        /// The next step of a pick or move task follows from the choices its data already holds.
        /// </summary>
        private void LoadTaskNextStep(Call call)
        {
            var task = call.Task ?? throw new WmsException("Task data is missing.");
            var steps = task.GetParam("TaskName") == "Pick"
                ? new[] { "SourcePlaceID", "StockItemID", "Quantity" }
                : new[] { "SourcePlaceID", "GoodsID", "StockItemID", "Quantity" };
            var missing = steps.FirstOrDefault(key => string.IsNullOrEmpty(task.GetParam(key)));
            var function = missing == null ? "TargetPlaceSelect"
                : missing == "SourcePlaceID" ? "SourcePlaceSelect" : missing == "GoodsID" ? "GoodsSelect"
                : missing == "StockItemID" ? "StockItemSelect" : "StockItemQuantitySelect";
            var step = missing == null ? "EndTask" : function;
            call.Out(call.TaskName)["NextStep"] = step;
            call.Answer[step] = new ParamList { ["Invoke"] = "Function", ["Name"] = function, ["Data"] = step + "Data", ["TaskData"] = call.TaskName };
            call.Answer[step + "Data"] = new ParamList { ["Step"] = step };
        }
        #endregion
    }
}
