/*
 * Pairs a data row with a header table that names the fields to show and their labels. It reads
 * column values as text or objects and can write out a labelled summary.
 */
using System.Data;
using System.Runtime.CompilerServices;

namespace FENDANIA.WMS.ViewModels
{
  public class WMSRow
  {
    #region Properties
    public DataTable Header { get; }
    public DataRow Row { get; }

    public string this[string name] => this.GetColumnValue(name)?.ToString();
    #endregion Properties

    #region Constructor
    public WMSRow(DataTable header, DataRow row)
    {
      this.Header = header;
      this.Row = row;
    }
    #endregion Constructor

    #region Methods
    /// <summary>
    /// CallerMemberName lets a property call this without arguments to read the column of its own
    /// name; an empty name or a missing column gives null.
    /// </summary>
    public object GetColumnValue([CallerMemberName] string propertyName = null)
    {
      DataColumn column = string.IsNullOrEmpty(propertyName) ? null : this.Row?.Table?.Columns[propertyName];
      return column == null ? null : this.Row[column];
    }

    public override string ToString()
    {
      string text = string.Empty;
      if (this.Header?.Rows.Count > 0)
      {
        // Each header row gives a column name in FieldName and a caption in Label, producing lines
        // like "Qty: 4"; a missing column leaves the value blank.
        foreach (DataRow headerRow in this.Header.Rows)
        {
          DataColumn column = this.Row.Table.Columns[headerRow["FieldName"].ToString()];
          text += $"{headerRow["Label"]}: {(column != null ? this.Row[column] : string.Empty)}" + "\r\n";
        }
      }
      return text;
    }
    #endregion Methods
  }
}
