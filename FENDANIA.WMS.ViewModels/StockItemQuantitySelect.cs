using System;
using System.Threading.Tasks;
using FENDANIA.Client.Core;
using static FENDANIA.Client.Core.Extensions;

namespace FENDANIA.WMS.ViewModels
{
    public class StockItemQuantitySelect : FunctionViewModelBase
    {
        public override string Caption
        {
            get
            {
                // The text is looked up under the screen name plus "Cap". With no Core, the
                // caption is an empty string.
                return $"{Core?.UITexts[Name + "Cap"]}";
            }
        }

        #region Properties

        /// <summary>
        ///  'True' - if the user is allowed to input larger quantity than input quantity to function.
        /// </summary>
        public bool AllowedBiggerQuantity
        {
            get
            {
                // FixedQuantity also allows a larger quantity, even when AllowedBiggerQuantity is
                // missing or false.
                return Data.GetParam("AllowedBiggerQuantity").StringToBoolean() || FixedQuantity;
            }
        }
        /// <summary>
        ///  'True' - if the confirmation is required when user is enters larger quantity than input quantity to function.
        /// </summary>
        public bool ConfirmBiggerQuantity
        {
            get
            {
                return Data.GetParam("ConfirmBiggerQuantity").StringToBoolean();
            }
        }
        /// <summary>
        ///  Maximum allowed quantity for entry is number entered in this parameter. The value is "unlimited" if the parameter does not exist or parameter is empty string.
        /// </summary>
        public decimal MaximumQuantity
        {
            get
            {
                return Data.GetParam("MaximumQuantity").StringToDecimal();
            }
        }

        /// <summary>
        /// This parameter has a meaning only in the case, that there is nothing scanned by the user yet. Quantity for entry in such case is number entered in this parameter.
        /// </summary>
        public decimal InputQuantity
        {
            get
            {
                return Data.GetParam("InputQuantity").StringToDecimal();
            }
        }
        /// <summary>
        ///  If this parameter exists (and its value is numeric and equals to greater than zero) and no scanned input is present (field InputQuantity is zero), value of parameter is put to Quantity field and Quantity field is not editable in such case.
        /// </summary>
        public decimal DefaultQuantity
        {
            get
            {
                return Data.GetParam("DefaultQuantity").StringToDecimal();
            }
        }
        /// <summary>
        ///  If this parameter exists and is equal to 'True',  Quantity field is not editable (pre-set and unchangeable value is put to Quantity field immediately when this function window is shown, based on state of InputQuantity).
        /// </summary>
        public bool FixedQuantity
        {
            get
            {
                return Data.GetParam("FixedQuantity").StringToBoolean();
            }
        }
        /// <summary>
        /// Chosen quantity in window.
        /// </summary>
        public decimal Quantity
        {
            get
            {
                return Data.GetParam("Quantity").StringToDecimal();
            }
            set
            {
                // The quantity is stored as a string parameter, and the getter parses it back.
                Data.SetParam("Quantity", value.DecimalToString());
                // NextStepEnabled depends on Quantity, so the command's enabled state must be
                // checked again on every change.
                NextStepCommand.ChangeCanExecute();
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Goods name (trade name).
        /// </summary>
        public string GoodsName
        {
            get
            {
                return Data.GetParam("GoodsName");
            }
        }
        /// <summary>
        /// Measurement unit of the item.
        /// </summary>
        public string GoodsMU
        {
            get
            {
                return Data.GetParam("GoodsMU");
            }
        }
        /// <summary>
        /// Expiry date of the item series, if known.
        /// </summary>
        public string SeriesExpireDate
        {
            get
            {
                return Data.GetParam("SeriesExpireDate");
            }
        }
        /// <summary>
        /// Expiry state of the item series, if known.
        /// </summary>
        public string SeriesExpireState
        {
            get
            {
                return Data.GetParam("SeriesExpireState");
            }
        }
        /// <summary>
        /// Item's series charge number if known.
        /// </summary>
        public string SeriesCharge
        {
            get
            {
                return Data.GetParam("SeriesCharge");
            }
        }
        /// <summary>
        /// Series barCode if known.
        /// </summary>
        public string SeriesBarCode
        {
            get
            {
                return Data.GetParam("SeriesBarCode");
            }
        }
        /// <summary>
        /// Serial number if known.
        /// </summary>
        public string SeriesSerialNumber
        {
            get
            {
                return Data.GetParam("SeriesSerialNumber");
            }
        }

        protected override bool NextStepEnabled
        {
            get
            {
                // A zero or negative quantity keeps the next step disabled.
                return GUIEnabled && NextStepVisible && Quantity > 0;
            }
        }

        public bool CanQuantityChange
        {
            get
            {
                // A fixed quantity stays locked whatever the GUI state.
                return GUIEnabled && !FixedQuantity;
            }
        }

        #endregion

        #region Constructors

        public StockItemQuantitySelect(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null)
            : base(core, initFunction, initFunctionData, initTask)
        {
        }
        #endregion

        protected override async Task NextStep()
        {
            // The dialog appears only when confirmation is configured and the entry exceeds
            // InputQuantity. For example, with InputQuantity 5, entering 7 asks and entering 5
            // does not. With InputQuantity 0, any positive quantity asks.
            if (ConfirmBiggerQuantity && Quantity > InputQuantity)
            {
                if(! await Core.ShowConfirmation($"{Core.UITexts["BiggerQuantityDialog"]}"))
                {
                    // If the user declines, the screen stays where it is and the quantity is kept.
                    return;
                }
            }
            await base.NextStep();
        }

        /// <summary>
        /// The screen continues on its own only for a fixed, positive quantity within
        /// InputQuantity. For example, a fixed 3 with InputQuantity 5 continues. A fixed 6, or any
        /// InputQuantity of 0, waits for the user.
        /// </summary>
        protected override bool CanAutoContinue => FixedQuantity && Quantity > 0 && Quantity <= InputQuantity;


    }
}
