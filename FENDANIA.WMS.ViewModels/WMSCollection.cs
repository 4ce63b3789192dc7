/*
 * Keeps the current header and data tables and shows each data row as a WMSRow in an observable
 * collection. SetTable rebuilds the whole list and picks the row to select.
 */
using System.Collections.ObjectModel;
using System.Data;

namespace FENDANIA.WMS.ViewModels
{
  public class WMSCollection : ObservableCollection<WMSRow>
  {
    #region Fields
    private DataTable _data;
    private DataTable _header;
    #endregion Fields

    #region Public Properties
    public DataTable Header => this._header;
    public DataTable Data => this._data;
    #endregion Public Properties

    #region Methods
    public WMSRow SetTable(DataTable header, DataTable data, string selectedRowID = null)
    {
      this._header = header;
      this._data = data;
      this.ClearItems();
      WMSRow selectedRow = null;
      // A null data table leaves the collection empty and returns null.
      if (this._data != null)
      {
        foreach (DataRow row in this._data.Rows)
        {
          WMSRow wmsRow = new WMSRow(this._header, row);
          this.Add(wmsRow);

          // Only the first row whose ID text equals selectedRowID is chosen; for example, IDs 3,
          // 5, 5 with "5" select the second row.
          if (!string.IsNullOrEmpty(selectedRowID) && selectedRow == null && wmsRow["ID"] == selectedRowID)
            selectedRow = wmsRow;
        }
        // With no match and exactly one row, that row is selected; otherwise null is returned.
        if (selectedRow == null && this.Count == 1)
          selectedRow = this[0];
      }
      return selectedRow;
    }
    #endregion Methods
  }
}
