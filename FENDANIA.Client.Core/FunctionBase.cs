/*
 * Runs one interactive workflow step against a server and exposes bindable state and commands for
 * a view. Execute loads the step's data with LoadData, may skip ahead through
 * AutomaticallyContinue, and otherwise shows the view and blocks until FunctionResultApply signals
 * CloseWaitEvent. Each server round trip (load, control click, barcode change) clears GUIEnabled
 * first and sets it again in finally, which refreshes every command's can-execute state. The
 * ParamList Data carries the flags, info texts and barcode shared between the server responses and
 * the view, and LastReadBarCode holds the barcode args that get sent to the server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.Client.Core.BarCode;

namespace FENDANIA.Client.Core
{
   public partial class FunctionBase
   {
      public ClientCoreBase Core { get; }
      public string Name => GetType().Name;
      /// <summary>
      /// The key is the class name plus "Caption", for example a class Step2 looks up
      /// "Step2Caption". A null Core or missing text gives an empty string through the
      /// interpolation.
      /// </summary>
      public virtual string Caption => $"{Core?.UITexts[Name + "Caption"]}";
      public ParamList Data { get; set; }
      public FunctionBase InitFunction { get; }
      public TaskProcessing TaskProcessing { get; set; }
      public FunctionResult FunctionResult { get; set; }

      public void SetCurrentFunction()
      {
         Core.CurrentFunction = this;
      }
   }

   public partial class FunctionBase
   {
      /// <summary>
      /// Both lines are read from Data on every access, so GUISettings raises their change
      /// notifications once a server call has finished.
      /// </summary>
      public bool InfoPanelVisible => !String.IsNullOrEmpty(InfoTextLine1) || !String.IsNullOrEmpty(InfoTextLine2);
      public string InfoTextLine1 => Data.GetParam("InfoTextLine1");
      public string InfoTextLine2 => Data.GetParam("InfoTextLine2");

      private bool barCodePanelVisible = false;
      public bool BarCodePanelVisible
      {
         get => barCodePanelVisible;
         protected set => SetPropertyValue(ref barCodePanelVisible, value);
      }
      private string barCodeDisplay;
      public string BarCodeDisplay
      {
         get => barCodeDisplay;
         set
         {
            // Runs only on a real change. It mirrors the text into Data "BarCode" and drops
            // LastReadBarCode, so a typed edit is later sent as new ReadBarCodeArgs built from the
            // text.
            if (SetPropertyValue(ref barCodeDisplay, value))
            {
               Data.SetParam("BarCode", barCodeDisplay);
               LastReadBarCode = null;
            }
         }
      }
      protected ReadBarCodeArgs LastReadBarCode { get; private set; }
      /// <summary>
      /// These flags are parsed from Data on each read, so they follow whatever the latest server
      /// response stored.
      /// </summary>
      protected bool ProcessBarCode => Data.GetParam("ProcessBarCode").StringToBoolean();
      protected bool RequireBarCode => Data.GetParam("RequireBarCode").StringToBoolean();
      protected bool EnteredBarCode => Data.GetParam("EnteredBarCode").StringToBoolean();
      protected bool AutoContinue => Data.GetParam("AutoContinue").StringToBoolean();
      /// <summary>
      /// By default, auto-continue needs a loaded main row. Subclasses may override this.
      /// </summary>
      protected virtual bool CanAutoContinue => MainDataRow != null;

      private bool guiEnabled = true;
      public bool GUIEnabled
      {
         get => guiEnabled;
         protected set
         {
            // Only when the value actually flips does it re-query all six commands and notify
            // IsWorking. The info texts are re-notified only when re-enabling.
            if (SetPropertyValue(ref guiEnabled, value))
            {
               GUISettings();
               OnPropertyChanged("IsWorking");
            }
         }
      }
      public bool IsWorking => !GUIEnabled;
      protected virtual void GUISettings()
      {
         if (GUIEnabled)
         {
            OnPropertyChanged("InfoTextLine1");
            OnPropertyChanged("InfoTextLine2");
            OnPropertyChanged("InfoPanelVisible");
         }
         NextStepCommand.ChangeCanExecute();
         BackCommand.ChangeCanExecute();
         RefreshCommand.ChangeCanExecute();
         BarCodeReadCommand.ChangeCanExecute();
         BarCodeDisplayChangeCommand.ChangeCanExecute();
         UserFunctionsCommand.ChangeCanExecute();
      }

      public bool NextStepVisible { get; protected set; } = true;
      private DataRow mainDataRow;
      public DataRow MainDataRow
      {
         get => mainDataRow;
         set
         {
            if (SetPropertyValue(ref mainDataRow, value))
            {
               NextStepCommand.ChangeCanExecute();
            }
         }
      }
      /// <summary>
      /// If RequireBarCode is true, EnteredBarCode must also be true. For example, a required but
      /// not yet entered barcode keeps Next disabled even with the GUI enabled.
      /// </summary>
      protected virtual bool NextStepEnabled => GUIEnabled && (!RequireBarCode || (RequireBarCode && EnteredBarCode)) && NextStepVisible;
      public ICommandExt NextStepCommand { get; }
      public ICommandExt BackCommand { get; }
      public ICommandExt RefreshCommand { get; }
      public ICommandExt BarCodeReadCommand { get; }
      public ICommandExt BarCodeDisplayChangeCommand { get; }
      public ICommandExt UserFunctionsCommand { get; }

      public bool UserFunctionsVisible { get; set; } = true;
   }

   public partial class FunctionBase
   {
      /// <summary>
      /// Starts unsignaled. Execute resets it before showing the view, and FunctionResultApply sets
      /// it for Next, Back or Abort, which releases WaitOnClose.
      /// </summary>
      private ManualResetEvent CloseWaitEvent { get; } = new ManualResetEvent(false);

      public FunctionBase(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null)
      {
         Core = core;
         InitFunction = initFunction;
         TaskProcessing = initTask;
         // A passed-in list is used as is, with its Owner untouched. Only a freshly created list
         // is owned by this step.
         Data = initFunctionData ?? new ParamList() { Owner = this };

         // The can-execute predicates read live state. GUISettings and MainDataRow call
         // ChangeCanExecute so bound controls re-evaluate them.
         NextStepCommand = Core.CreateICommand(async () => await NextStep(), () => NextStepEnabled);
         BackCommand = Core.CreateICommand(() => Back(), () => GUIEnabled);
         RefreshCommand = Core.CreateICommand(async () => await LoadData(LoadDataMode.Reload), () => GUIEnabled);
         BarCodeReadCommand = Core.CreateICommand(async (parameter) =>
         {
            var readBarCode = (ReadBarCodeArgs)parameter;
            // Assigning the display clears LastReadBarCode. BarCodeChange then stores the scanned
            // args, so the scanned type and hex string are what get sent, not the display text.
            BarCodeDisplay = readBarCode.DisplayString;
            await BarCodeChange(readBarCode);
         }, (parameter) => (parameter is ReadBarCodeArgs) && GUIEnabled && BarCodePanelVisible);
         BarCodeDisplayChangeCommand = Core.CreateICommand(async () => await BarCodeChange(LastReadBarCode ?? new ReadBarCodeArgs(BarCodeDisplay)), () => GUIEnabled && BarCodePanelVisible);
         UserFunctionsCommand = Core.CreateICommand(async () =>
         {
            // Typed text with no scanned args is wrapped so LastReadBarCode is set during the
            // user-functions call.
            if (LastReadBarCode == null && !String.IsNullOrEmpty(BarCodeDisplay))
               LastReadBarCode = new ReadBarCodeArgs(BarCodeDisplay);
            await ControlClick(ControlEnum.UserFunctions);
         }, () => GUIEnabled && UserFunctionsVisible);
      }


      public virtual async Task<CommandResponse> LoadFunctionData(LoadDataMode loadMode)
      {
         // Clears the row before the call. CallServer runs on the thread pool, and its exceptions
         // propagate to the caller, so LoadData must handle them.
         MainDataRow = null;
         CommandRequest cmd = Core.GetCallServer("LoadFunctionData", TaskProcessing, this);
         cmd.SetParam("LoadDataMode", loadMode.ToString());
         // The barcode is sent as type plus hex string only when one has been read or entered.
         if (LastReadBarCode != null)
         {
            cmd.SetParam("BarCodeType", LastReadBarCode.Type);
            cmd.SetParam("BarCode", LastReadBarCode.HexString);
         }

         return await Task.Run(() => cmd.CallServer());


      }
      /// <summary>
      /// Returns false after showing the error instead of throwing. Execute then treats this as
      /// Abort.
      /// </summary>
      public async Task<bool> LoadData(LoadDataMode loadMode = LoadDataMode.Reload)
      {
         GUIEnabled = false;
         try
         {
            await LoadFunctionData(loadMode);
            return true;
         }
         catch (Exception e)
         {
            await Core.ShowExceptionMessage(e);
            return false;
         }
         finally
         {
            GUIEnabled = true;
         }
      }

      public async Task ControlClick(string controlName)
      {
         GUIEnabled = false;
         try
         {
            // The current MainDataRow is sent with the click. After Invoke, whatever
            // FunctionResult now holds is applied, so Next, Back or Abort closes the view. On
            // failure the result is reset to None and the view stays open.
            CommandRequest cmd = Core.GetCallServer("OnControlEvent", TaskProcessing, this, MainDataRow);
            cmd.SetParam("Control", controlName);
            cmd.SetParam("Event", "Click");
            await Task.Run(() => cmd.CallServer());
            await cmd.Invoke();
            FunctionResultApply(FunctionResult);
         }
         catch (Exception e)
         {
            await Core.ShowExceptionMessage(e);
            FunctionResult = FunctionResult.None;
         }
         finally
         {
            GUIEnabled = true;
         }
      }
      protected Task ControlClick(ControlEnum control)
      {
         return ControlClick(control.ToString());
      }
      protected async Task BarCodeChange(ReadBarCodeArgs readBarCode)
      {
         GUIEnabled = false;
         try
         {
            LastReadBarCode = readBarCode;
            // When ProcessBarCode is false, LoadData re-enables the GUI in its own finally. This
            // is what lets NextStepCommand.CanExecute pass inside AutomaticallyContinue.
            if (ProcessBarCode)
            {
               CommandRequest cmd = Core.GetCallServer("OnControlEvent", TaskProcessing, this);
               cmd.SetParam("Control", ControlEnum.BarCode.ToString());
               cmd.SetParam("Event", "Changed");
               cmd.SetParam("Text", LastReadBarCode.HexString);
               cmd.SetParam("BarCodeType", LastReadBarCode.Type);
               await Task.Run(() => cmd.CallServer());
               await cmd.Invoke();
            }
            else
            {
               await LoadData(LoadDataMode.Reload);
               await AutomaticallyContinue();
            }
         }
         catch (Exception e)
         {
            await Core.ShowExceptionMessage(e);
         }
         finally
         {
            // Reloads the display from Data. If the server changed "BarCode", the setter updates
            // the display and clears LastReadBarCode. If it is unchanged, nothing happens.
            BarCodeDisplay = Data.GetParam("BarCode");
            GUIEnabled = true;
         }
      }

      /// <summary>
      /// Ignored silently while busy or while the barcode panel is hidden. Unlike the command
      /// predicate, the argument type is not checked here.
      /// </summary>
      public void ReadBarCode(ReadBarCodeArgs readBarCode)
      {
         if (GUIEnabled && BarCodePanelVisible)
         {
            BarCodeReadCommand.Execute(readBarCode);
         }
      }
      protected virtual async Task NextStep()
      {
         await ControlClick(ControlEnum.Next);
      }
      protected virtual void Back()
      {
         FunctionResultApply(FunctionResult.Back);
      }

      public virtual async Task AutomaticallyContinue()
      {
         // All three conditions must hold. CanExecute(null) evaluates NextStepEnabled, so a
         // required but missing barcode blocks auto-continue.
         if (AutoContinue && CanAutoContinue && NextStepCommand.CanExecute(null))
         {
            await NextStep();
         }
      }

      public void WaitOnClose()
      {
         CloseWaitEvent.WaitOne();
      }

      /// <summary>
      /// Any other result value is only stored and does not close the view.
      /// </summary>
      protected void FunctionResultApply(FunctionResult result)
      {
         FunctionResult = result;
         if (result == FunctionResult.Next || result == FunctionResult.Back || result == FunctionResult.Abort)
         {
            CloseWaitEvent.Set();
         }
      }

      public async Task<FunctionResult> Execute()
      {
         // A failed initial load returns Abort without showing a view. If auto-continue already
         // produced Next, the view is skipped as well.
         if (await LoadData(LoadDataMode.Initial))
         {
            await AutomaticallyContinue();
            if (FunctionResult != FunctionResult.Next)
            {
               IFunctionView functionView = Core.GetFunctionView(this);
               CloseWaitEvent.Reset();
               Core.ShowFunctionView(functionView);
               try
               {
                  // Blocking happens on a pool thread, so the calling context stays free to run
                  // the view's commands. The view is hidden in finally even if waiting throws.
                  await Task.Run(() => WaitOnClose());
                  return FunctionResult;
               }
               finally
               {
                  Core.HideFunctionView(functionView);
               }
            }
            else
            {
               return FunctionResult;
            }

         }
         else
            return FunctionResult.Abort;
      }

   }

   public partial class FunctionBase : System.ComponentModel.INotifyPropertyChanged
   {
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
      protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
      {
         this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
      }
      /// <summary>
      /// Returns true only on a real change. Callers use this so their side effects run once per
      /// change.
      /// </summary>
      protected bool SetPropertyValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
      {
         if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

         field = value;
         OnPropertyChanged(propertyName);
         return true;
      }
   }

   public partial class FunctionBase
   {
      public static FunctionBase GetFunction(ClientCoreBase core, string functionName, FunctionBase initFunction, ParamList functionData = null, TaskProcessing initTask = null)
      {
         // Resolved in the same assembly and namespace as initFunction, for example "A.B" + "Step2"
         // gives "A.B.Step2". initFunction must be non-null, and an unknown name throws
         // TypeLoadException.
         return GetFunction(core, initFunction.GetType().Assembly.GetType(initFunction.GetType().Namespace + "." + functionName, true), initFunction, functionData, initTask);
      }
      public static FunctionBase GetFunction(ClientCoreBase core, Type functionType, FunctionBase initFunction = null, ParamList functionData = null, TaskProcessing initTask = null)
      {
         // The arguments follow the FunctionBase constructor order: core, initFunction, data,
         // task. The first constructor returned by reflection is invoked.
         return (FunctionBase)functionType.GetConstructors()[0].Invoke(new object[] { core, initFunction, functionData, initTask });
      }
   }

   public partial class FunctionBase : IDisposable
   {
      private bool disposed = false;

      protected virtual void Dispose(bool disposing)
      {

         // The disposed flag makes repeated calls a no-op. The wait event is released only on the
         // disposing path.
         if (!disposed)
         {
            if (disposing)
            {
               CloseWaitEvent?.Dispose();
            }
            disposed = true;
         }
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }
}
