/*
 * Drives the screen for working through one batch: the user can finish the batch or back out of
 * it. Each choice is confirmed in a dialog first, then runs a control command and waits for it to
 * finish before the function moves on.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class BatchProcessing : FunctionViewModelBase
  {
    #region Commands
    public ICommandExt FinishBatchCommand { get; protected set; }
    #endregion Commands

    #region Protected Property
    /// <summary>
    /// Moving on also needs a selected main row, on top of whatever the base class requires.
    /// </summary>
    protected override bool NextStepEnabled => base.NextStepEnabled && this.MainDataRow != null;
    #endregion Protected Property

    #region Constructor
    public BatchProcessing(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      this.FilterVisible = true;
      this.BarCodePanelVisible = true;
      this.FinishBatchCommand = this.Core.CreateICommand(() => { this.FinishBatch(); }, () => this.GUIEnabled);
    }
    #endregion Constructor

    #region Functions
    protected override async void Back()
    {
      // A confirmed exit runs RemoveCommand before the base navigation happens, while a refused
      // one only marks the result as NoChange.
      if (await this.Core.ShowConfirmation(string.Format($"{this.Core.UITexts["BreakBatchDialog"]}")))
      {
        await this.ControlClick(ControlEnum.RemoveCommand);
        base.Back();
      }
      else
        this.FunctionResult = FunctionResult.NoChange;
    }

    protected async void FinishBatch()
    {
      if (await this.Core.ShowConfirmation(string.Format($"{this.Core.UITexts["FinishBatchDialog"]}")))
      {
        // Once BehindCommand has finished, the current FunctionResult is applied again.
        await this.ControlClick(ControlEnum.BehindCommand);
        this.FunctionResultApply(this.FunctionResult);
      }
    }
    #endregion Functions
  }
}
