/*
 * Holds a DataTable beside two hashtables and finds when a table was last changed from its
 * "_history" companion table.
 */
using System;
using System.Collections;
using System.Data;

namespace DravaTor.Web {
	class DataTableHash {
		public DataTable DataTable;
		public Hashtable Hashtable;
		public Hashtable Hashtable2;

		/// <summary>
		/// Takes the date of the history row with the highest id, not the latest date; returns
		/// DateTime.MinValue when there is no row or the date is null.
		/// </summary>
		public static DateTime LastChange(string dbname, DbConnection conn) {
			DbCommand cmd = new DbCommand("SELECT " + Data.TOP(1, conn.Driver) + "date FROM " + dbname + "_history ORDER BY id DESC", conn);
			object o = cmd.ExecuteScalar();
			cmd.Dispose();
			if (o != null && o != DBNull.Value) return (DateTime)o;
			return DateTime.MinValue;
		}
	}
}
