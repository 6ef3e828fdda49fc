using System;
using System.Data;
using System.Text;

namespace System
{
	public partial class DravaTorUser
	{
		/// <summary>
		/// A wiki table open in FormatPlainText.
		/// </summary>
		class Table
		{
			public bool InsideTd;
			public bool Heading;
			public string Params;
		}

		public string FormatDataTableText(DataTable value, bool header, bool tabs, params string[] columnNames)
		{
			return FormatDataViewText(new DataView(value), header, tabs, columnNames);
		}

		/// <summary>
		/// Plain text columns, each as wide as its longest value plus a space, or padded with tabs to
		/// the next tab stop; the header line comes first when asked for.
		/// </summary>
		public string FormatDataViewText(DataView value, bool header, bool tabs, params string[] columnNames)
		{
			if (columnNames.Length == 0) {
				columnNames = new string[value.Table.Columns.Count];
				for (int i = 0; i < columnNames.Length; i++) columnNames[i] = value.Table.Columns[i].ColumnName;
			}
			int[] widths = new int[columnNames.Length];
			for (int i = 0; i < columnNames.Length; i++) {
				widths[i] = header ? columnNames[i].Length : 0;
				foreach (DataRowView row in value) widths[i] = Math.Max(widths[i], row[columnNames[i]].ToString().Length);
				widths[i] = tabs ? (widths[i] / 8 + 1) * 8 : widths[i] + 1;
			}
			StringBuilder sb = new StringBuilder();
			if (header) {
				for (int i = 0; i < columnNames.Length; i++) sb.Append(i == columnNames.Length - 1 ? columnNames[i] : PadRight(columnNames[i], widths[i], tabs));
				sb.Append("\r\n");
			}
			foreach (DataRowView row in value) {
				for (int i = 0; i < columnNames.Length; i++) sb.Append(i == columnNames.Length - 1 ? row[columnNames[i]].ToString() : PadRight(row[columnNames[i]], widths[i], tabs));
				sb.Append("\r\n");
			}
			return sb.ToString();
		}
	}
}
