/*
 * Adds list filtering to a FunctionBase. The current and next filter IDs and names live in the
 * function's Data parameters, so they travel with that ParamList. ChangeFilterCommand makes the
 * next filter ID current and then runs the inherited RefreshCommand. Moving to the next step also
 * needs a non-null MainDataRow.
 */
namespace FENDANIA.Client.Core
{
    using System;

    public class FunctionListBase : FunctionBase
    {
        /// <summary>
        /// Unlike the filter values, this is kept on the object itself and not in Data.
        /// </summary>
        public Boolean FilterVisible { get; set; }

        public String FilterID
        {
            get { return Data.GetParam("FilterID"); }
            set { Data.SetParam("FilterID", value); }
        }

        public String FilterName
        {
            get { return Data.GetParam("FilterName"); }
            set { Data.SetParam("FilterName", value); }
        }

        public String NextFilterID
        {
            get { return Data.GetParam("NextFilterID"); }
            set { Data.SetParam("NextFilterID", value); }
        }

        public String NextFilterName
        {
            get { return Data.GetParam("NextFilterName"); }
            set { Data.SetParam("NextFilterName", value); }
        }

        public ICommandExt ChangeFilterCommand { get; protected set; }

        protected override Boolean NextStepEnabled { get { return base.NextStepEnabled && MainDataRow != null; } }

        public FunctionListBase(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
        {
            ChangeFilterCommand = Core.CreateICommand(() => ChangeFilter(), () => GUIEnabled);
        }

        private void ChangeFilter()
        {
            FilterID = NextFilterID;
            RefreshCommand.Execute(this);
        }

        protected override void GUISettings()
        {
            base.GUISettings();
            if (GUIEnabled) 
                OnPropertyChanged("FilterName");
            // Runs on every GUISettings call, so the command's availability follows GUIEnabled,
            // which its can-execute check returns.
            ChangeFilterCommand.ChangeCanExecute();
        }
    }
}
