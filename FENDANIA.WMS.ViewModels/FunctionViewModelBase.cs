/*
 * Holds a list of rows built from loaded data and the row the user selected, and copies that
 * selection into MainDataRow. After each load it rebuilds the list from the MainDataSet tables
 * "Column" and "Record". It passes the previous selection's ID to SetTable and selects whatever
 * row SetTable returns.
 */
using System;
using System.Threading.Tasks;
using FENDANIA.Client.Core;

namespace FENDANIA.WMS.ViewModels
{
    public class FunctionViewModelBase : FunctionListBase
    {
        #region Properties

        WMSCollection listViewData;
        public WMSCollection ListViewData
        {
            get
            {
                return listViewData;
            }
            set
            {
                SetPropertyValue(ref listViewData, value);
            }
        }

        WMSRow listViewSelectedItem;
        public WMSRow ListViewSelectedItem
        {
            get
            {
                return listViewSelectedItem;
            }
            set
            {
                SetPropertyValue(ref listViewSelectedItem, value);
                // Setting the selection also sets MainDataRow, and a null selection sets it to
                // null.
                this.MainDataRow = listViewSelectedItem?.Row;
            }
        }

        #endregion

        #region Constructors

        public FunctionViewModelBase(ClientCore core, FunctionBase initFunction = null, ParamList initFunctionData = null, TaskProcessing initTask = null)
            : base(core, initFunction, initFunctionData, initTask)
        {
        }

        #endregion

        public override async Task<CommandResponse> LoadFunctionData(LoadDataMode loadMode)
        {
            var response = await base.LoadFunctionData(loadMode);

            var dsMain = response.FParams.GetDataSet("MainDataSet");
            WMSCollection ds = new WMSCollection();
            // The ID is read before the two assignments below replace the list and the selection;
            // with no selection or no data set, null is passed instead.
            var row = ds.SetTable(dsMain?.Tables["Column"], dsMain?.Tables["Record"], ListViewSelectedItem?.GetColumnValue("ID")?.ToString());

            ListViewData = ds;
            ListViewSelectedItem = row;

            return response;
        }

    }
}
