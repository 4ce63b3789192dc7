/*
 * Lists batches and lets the user start the selected one after confirming it. A separate BatchNew
 * function creates new batches.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class BatchesList : FunctionViewModelBase
  {
    #region Commands
    public ICommandExt BatchNewCommand { get; protected set; }
    #endregion Commands

    #region Constructor
    public BatchesList(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.BarCodePanelVisible = true;
      this.FilterVisible = true;
      this.BatchNewCommand = this.Core.CreateICommand(() => { this.NewBatch(); }, () => this.GUIEnabled);
    }
    #endregion Constructor

    #region Functions
    protected override async System.Threading.Tasks.Task NextStep()
    {
      // With no selected row, NextStep does nothing.
      if (this.MainDataRow != null)
      {
        // The StartBatchDialog text is a format string whose placeholders are filled by three
        // column values of the selected row, in order; base.NextStep runs only if the user
        // confirms.
        if (await this.Core.ShowConfirmation(string.Format($"{this.Core.UITexts["StartBatchDialog"]}",
          this.MainDataRow.GetColumnValue("F222903__11011"),
          this.MainDataRow.GetColumnValue("F222944__11011"),
          this.MainDataRow.GetColumnValue("F222947__11011")
          )))
          await base.NextStep();
      }
    }

    protected async void NewBatch()
    {
      // The BatchNew function is disposed once its Execute call completes.
      using (BatchNew function = new BatchNew(this.Core as ClientCore))
        await function.Execute();
    }
    #endregion Functions
  }
}
