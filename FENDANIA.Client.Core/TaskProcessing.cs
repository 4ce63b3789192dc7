/*
 * Runs a task as a sequence of steps whose progress lives in the task's ParamList. NextStep names
 * the step to run, RunningStep the one in progress and LastStep the one finished, with "EndTask"
 * marking completion. Invoke loops until the task completes or a step returns something other than
 * Next. Whenever no next step is set, it loads one through a LoadTaskNextStep call from
 * Core.GetCallServer. InvokeTaskStep looks the step up by name in the response data and hands it
 * to Core.InvokeStep.
 */
namespace FENDANIA.Client.Core
{
    using System;
    using System.Threading.Tasks;
    
    public class TaskProcessing
    {
        public ClientCoreBase Core { get; }        
        
        public string Name => Data.GetParam("TaskName");
        
        public ParamList Data { get; set; }

        public string DataObjectName { get; }

        public FunctionBase InitFunction { get; }

        public FunctionBase CurrentFunction { get; set; }

        public string LastStep
        {
            get { return Data.GetParam("LastStep"); }
            set { Data.SetParam("LastStep", value); }
        }

        public string RunningStep
        {
            get { return Data.GetParam("RunningStep"); }
            set { Data.SetParam("RunningStep", value); }
        }

        public string NextStep
        {
            get { return Data.GetParam("NextStep"); }
            set { Data.SetParam("NextStep", value); }
        }

        public bool Completed => LastStep == "EndTask";

        public bool RefreshInitFunction => Extensions.StringToBoolean(Data.GetParam("RefreshInitFunction"));

        public string CopyData => Data.GetParam("CopyData");

        public TaskProcessing(ClientCoreBase core, ParamList taskData, string dataObjectName, FunctionBase initFunction)
        {
            Core = core;
            DataObjectName = dataObjectName;
            Data = taskData;
            Data.Owner = this;
            InitFunction = initFunction;
        }

        public async Task<FunctionResult> InvokeTaskStep(ParamList responseData, FunctionBase currentFunction)
        {
            var requestCode = FunctionResult.None;
            CurrentFunction = currentFunction;
            var runningStep = NextStep;
            if (!string.IsNullOrEmpty(runningStep))
            {
                try
                {
                    // NextStep is cleared before running so the step can set the following one. On
                    // failure the catch puts it back, so the same step is tried again on the next
                    // call.
                    NextStep = null;
                    RunningStep = runningStep;
                    var step = responseData.ParamListByName(runningStep, false) ?? throw new NotSupportedException("The step {" + runningStep + "} of task {" + Name + "} is not found");
                    // A step's TaskData names a child list whose Owner, set by a TaskProcessing
                    // constructor, identifies the task. A missing name gives null.
                    var task = responseData.ParamListByName(step.GetParam("TaskData"), false)?.Owner as TaskProcessing;
                    requestCode = await Core.InvokeStep(step, responseData, currentFunction, task);
                    // If the invoked step changed RunningStep, LastStep is left as it was.
                    if (RunningStep == runningStep)
                        LastStep = runningStep;
                }
                catch
                {
                    NextStep = runningStep;
                    throw;
                }
                finally
                {
                    RunningStep = null;
                }
            }
            else
                throw new NotSupportedException("The next step of task {" + Name + "} is not found");

            return requestCode;
        }

        public async Task<FunctionResult> Invoke(ParamList responseData, FunctionBase currentFunction)
        {
            var requestCode = FunctionResult.Next;
            // With LastStep already "EndTask", the loop is skipped and Next is returned.
            while (!Completed && requestCode == FunctionResult.Next)
            {
                if (string.IsNullOrEmpty(NextStep))
                {
                    var request = Core.GetCallServer("LoadTaskNextStep", this, currentFunction);
                    request.CallServer();
                    // The nested Invoke runs the same loop on this task with the returned data.
                    // The outer loop resumes only if that ends with Next while the task is still
                    // open.
                    requestCode = await this.Invoke(request.Data, request.Function);
                }
                else
                    requestCode = await InvokeTaskStep(responseData, currentFunction);
            }

            return requestCode;
        }
    }
}
