using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FENDANIA.Client.Core
{
  public static class Extensions
  {
    public static bool StringToBoolean(this string value)
    {
      if (string.IsNullOrEmpty(value))
        return false;
      else
        switch (value.ToLower())
        {
          case "true": return true;
          case "1": return true;
          case "0": return false;
          case "false": return false;
          default: throw new InvalidCastException("You can't cast that value to a bool!");
        }
    }

    /// <summary>
    /// Konverze textoveho retezce na decimal cislo
    /// </summary>
    /// <param name="value">Textovy retezec k ziskani hodnoty</param>
    /// <returns>Konvertovana hodnota</returns>
    public static decimal StringToDecimal(this string value)
    {
      if (string.IsNullOrEmpty(value))
        return 0;

      return decimal.Parse(value, new NumberFormatInfo { NumberDecimalSeparator = "." });
    }

    /// <summary>
    /// Konverze textoveho retezce decimal cislo
    /// </summary>
    /// <param name="textValue">Textovy retezec pro konverzi</param>
    /// <param name="number">Vypocitana decimal hodnota</param>
    /// <returns>True, pokud se konverze povedla a predan parametr je spravne cislo</returns>
    public static bool StringToDecimal(string textValue, out decimal number)
    {
      number = 0;

      bool result = false;
      if (!string.IsNullOrEmpty(textValue) && textValue.Split(".".ToCharArray()).Length <= 2)
      {
        if (textValue.EndsWith(".")) textValue += "0";

        try
        {
          number = decimal.Parse(textValue, new NumberFormatInfo { NumberDecimalSeparator = "." });
          result = true;
        }
        catch { }
      }
      return result;
    }

    /// <summary>
    /// Funkce converze decimalu na text
    /// </summary>
    /// <param name="value">Cislo</param>
    /// <returns>textova reprezentace predaneho decimal cisla</returns>
    public static string DecimalToString(this decimal value)
    {
      return value.ToString(new NumberFormatInfo { NumberDecimalSeparator = "." });
    }

    /// <summary>
    /// Oseknuti cisla na definovany pocet desetinnych mist
    /// </summary>
    /// <param name="value">Vstupni cislo</param>
    /// <param name="digits">Pocet desetinnych mist pro vystup</param>
    /// <returns>Cislo oseknute na definovany pocet desetinnych mist</returns>
    public static decimal Truncate(decimal value, int digits)
    {
      decimal lCoef = (decimal)Math.Pow(10, digits);
      return decimal.Truncate(lCoef * value) / lCoef;
    }

    public static string ByteArrayToHexString(byte[] array, string prefix = "0x", string separator = "")
    {
      return (string.IsNullOrEmpty(prefix) || array.Length == 0 ? string.Empty : prefix) + string.Join(separator, array.Select(z => z.ToString("X2")).ToArray());
    }

    public static byte[] HexStringToByteArray(string hexString)
    {
      return Enumerable.Range(0, hexString.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexString.Substring(x, 2), 16)).ToArray();
    }

    public static string ByteArrayToString(byte[] array, bool onlyPrintableChars = false)
    {
      string str = Encoding.UTF8.GetString(array, 0, array.Length);

      if (onlyPrintableChars && !string.IsNullOrEmpty(str))
        str = Regex.Replace(str, @"\p{C}+", string.Empty);

      return str;
    }

    public static byte[] StringToByteArray(string str)
    {
      if (string.IsNullOrEmpty(str)) return new byte[] { };

      if (str.StartsWith("0x") && str.Length > 2)
        return Extensions.HexStringToByteArray(str.Substring(2));
      else
        return Encoding.UTF8.GetBytes(str);
    }

    public static object GetColumnValue(this DataRow row, string columnName)
    {
      DataColumn lColumn = string.IsNullOrEmpty(columnName) ? null : row?.Table?.Columns[columnName];

      if (lColumn == null)
        return null;
      else
        return row[lColumn];
    }
  }
}
