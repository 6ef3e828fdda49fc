using System;
using System.Data;
using System.Globalization;
using System.Text;

namespace DravaTor
{
	/// <summary>
	/// SQL literals for the connection's driver; DbDriver.DataView gives DataView.RowFilter syntax.
	/// </summary>
	public class ParserSql
	{
		public static string ToString(string value)
		{
			return "'" + Parser.ToString(value).Replace("'", "''") + "'";
		}

		public static string ToString(string value, DbDriver driver)
		{
			return (driver == DbDriver.SqlServer ? "N" : "") + ToString(value);
		}

		/// <summary>
		/// A LIKE pattern that finds value as it is; the two flags add the leading and trailing '%'.
		/// </summary>
		public static string ToString(string value, bool leadingPercent, bool trailingPercent, DbDriver driver)
		{
			value = Parser.ToString(value);
			switch (driver) {
				case DbDriver.SqlServer: value = value.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]"); break;
				case DbDriver.DataView: value = value.Replace("[", "[[]").Replace("]", "[]]").Replace("%", "[%]").Replace("*", "[*]"); break;
				case DbDriver.Firebird: value = value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_"); break;
			}
			return ToString((leadingPercent ? "%" : "") + value + (trailingPercent ? "%" : ""), driver) + (driver == DbDriver.Firebird ? " ESCAPE '\\'" : "");
		}

		/// <summary>
		/// The items of a MultiListBox value (separated by ';') as an IN list, or "NULL" when there are none.
		/// </summary>
		public static string ToString(DataTable data, string type, string validation, string dbname, string[] dateFormat, DbDriver driver)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string part in Parser.ToString(data.Rows[0][dbname]).Split(';')) {
				string item = part.Trim();
				if (item.Length == 0) continue;
				if (sb.Length != 0) sb.Append(", ");
				switch (DbType.GetType(type, validation)) {
					case DbType.Integer: sb.Append(Parser.ToInt32(item)); break;
					case DbType.Double: sb.Append(ToDouble(item)); break;
					default: sb.Append(ToString(item, driver)); break;
				}
			}
			return sb.Length == 0 ? "NULL" : sb.ToString();
		}

		/// <summary>
		/// The right side of a text condition: LIKE (3, 4) takes the value as its pattern, IN (13, 14)
		/// finds it anywhere in the column, the other operators compare the plain value.
		/// </summary>
		public static string ToString(string value, int op, string type, string colbracket, DbDriver driver)
		{
			switch (op) {
				case 13: case 14: return ToString(value, true, true, driver);
				default: return ToString(value, driver);
			}
		}

		public static string ToDouble(object value)
		{
			return Parser.ToDouble(value).ToString("R", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// dateFormat is DbConnection.DateFormat(): the second item formats the literal the server reads.
		/// </summary>
		public static string ToDateTime(DateTime value, string[] dateFormat, DbDriver driver)
		{
			if (driver == DbDriver.DataView)
				return value.ToString("#MM'/'dd'/'yyyy HH:mm#", CultureInfo.InvariantCulture);
			return "'" + string.Format(CultureInfo.InvariantCulture, dateFormat[1], value) + "'";
		}

		/// <summary>
		/// from is included, to is not.
		/// </summary>
		public static string Date(string column, DateTime from, DateTime to, string[] dateFormat, DbDriver driver)
		{
			return "(" + column + " >= " + ToDateTime(from, dateFormat, driver) + " AND " + column + " < " + ToDateTime(to, dateFormat, driver) + ")";
		}
	}
}
