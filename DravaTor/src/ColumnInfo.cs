using System;
using System.Data;

namespace DravaTor
{
	/// <summary>
	/// One column of a form as table scolumns describes it; ID is 0 when the column does not exist.
	/// </summary>
	internal class ColumnInfo
	{
		public int ID;
		public int Form;
		public string DbName = "";
		public string Type = "";
		public string Validation = "";

		public ColumnInfo(int columnId, DbConnection conn)
		{
			if (columnId == 0) return;
			DataTable table = Data.Get("SELECT id, form, dbname, type, validation FROM scolumns WHERE id = " + columnId, conn);
			if (table.Rows.Count != 0) {
				DataRow row = table.Rows[0];
				ID = columnId;
				Form = Parser.ToInt32(row["form"]);
				DbName = Parser.ToString(row["dbname"]);
				Type = Parser.ToString(row["type"]);
				Validation = Parser.ToString(row["validation"]);
			}
			table.Dispose();
		}

		public string DbType {
			get { return DravaTor.DbType.GetType(Type, Validation); }
		}
	}
}
