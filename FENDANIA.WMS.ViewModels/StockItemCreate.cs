/*
 * Exposes goods and series details as properties backed by the function's Data parameter list,
 * each stored under the property's own name. Goods name and series ID can only be read. The expiry
 * date, charge, barcode and serial number can be written back, and each one has a matching Require
 * flag.
 */
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
  public class StockItemCreate : FunctionViewModelBase
  {
    #region Properties
    public string GoodsName
    { get { return this.Data.GetParam(nameof(this.GoodsName)); } }
    public string SeriesID
    { get { return this.Data.GetParam(nameof(this.SeriesID)); } }
    public string SeriesExpireDate
    {
      get { return this.Data.GetParam(nameof(this.SeriesExpireDate)); }
      // The setter writes into Data under the same key, so later reads of this property, and of
      // anything else that reads that key, see the new text.
      set { this.Data.SetParam(nameof(this.SeriesExpireDate), value); }
    }
    /// <summary>
    /// Require flags are kept as strings, so each one's value depends on how StringToBoolean reads
    /// the stored text.
    /// </summary>
    public bool SeriesExpireDateRequire
    { get { return this.Data.GetParam(nameof(this.SeriesExpireDateRequire)).StringToBoolean(); } }

    public string SeriesCharge
    {
      get { return this.Data.GetParam(nameof(this.SeriesCharge)); }
      set { this.Data.SetParam(nameof(this.SeriesCharge), value); }
    }
    public bool SeriesChargeRequire
    { get { return this.Data.GetParam(nameof(this.SeriesChargeRequire)).StringToBoolean(); } }

    public string SeriesBarCode
    {
      get { return this.Data.GetParam(nameof(this.SeriesBarCode)); }
      set { this.Data.SetParam(nameof(this.SeriesBarCode), value); }
    }
    public bool SeriesBarCodeRequire
    { get { return this.Data.GetParam(nameof(this.SeriesBarCodeRequire)).StringToBoolean(); } }

    public string SeriesSerialNumber
    {
      get { return this.Data.GetParam(nameof(this.SeriesSerialNumber)); }
      set { this.Data.SetParam(nameof(this.SeriesSerialNumber), value); }
    }
    public bool SeriesSerialNumberRequire
    { get { return this.Data.GetParam(nameof(this.SeriesSerialNumberRequire)).StringToBoolean(); } }
    #endregion Properties

    #region Constructor
    public StockItemCreate(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null) : base(core, initFunction, initFunctionData, initTask)
    {
      throw new System.NotImplementedException($"Function {this.Name} is not supported");
    }
    #endregion Constructor
  }
}
