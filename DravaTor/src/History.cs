using System;
using System.Data;

namespace DravaTor
{
	public class History
	{
		/// <summary>
		/// These columns never go into history and are not compared for changes.
		/// </summary>
		public static bool SystemColumn (string dbname)
		{
			dbname = dbname.ToLower();
			return dbname == "id" || dbname == "id2" || dbname == "system" || dbname == "pid2" || dbname == "synchro";
		}

		/// <summary>
		/// Compares row 0 of both tables. A NULL on one side only is always a change; otherwise the
		/// text forms are compared, so 1 and "1" are equal.
		/// </summary>
		public static bool Change(DataTable history, DataTable newdata, string dbname)
		{
			if ((newdata.Rows[0][dbname] != DBNull.Value || history.Rows[0][dbname] == DBNull.Value) &&
				(newdata.Rows[0][dbname] == DBNull.Value || history.Rows[0][dbname] != DBNull.Value))
				return newdata.Rows[0][dbname].ToString() != history.Rows[0][dbname].ToString();
			return true;
		}

		// If user wants to insert a value equeal with the database default value then we need to catch it
		// Example: If i want to insert '0' to an BOOL column whos value was NULL io should be inserted.
		public static bool Change(DataTable history, DbConnection conn, string dbname)
		{
			if ((conn[dbname] != DBNull.Value || history.Rows[0][dbname] == DBNull.Value) &&
				(conn[dbname] == DBNull.Value || history.Rows[0][dbname] != DBNull.Value))
				return conn[dbname].ToString() != history.Rows[0][dbname].ToString();
			return true;
		}

		public static bool Change (DataTable history, DataTable newdata)
		{
			foreach(DataColumn dc in newdata.Columns)
			{
				if (!SystemColumn(dc.ColumnName) &&  Change(history, newdata, dc.ColumnName))
					return true;
			}
			return false;
		}

		// If user wants to insert a value equeal with the database default value then we need to catch it
		// Example: If i want to insert '0' to an BOOL column whos value was NULL io should be inserted.
		public static bool Change (DataTable history, DbConnection conn)
		{
			foreach (DataColumn dc in history.Columns)
			{
				if (!SystemColumn(dc.ColumnName) &&  Change(history, conn, dc.ColumnName))
					return true;
			}
			return false;
		}

		public static void Save (DataSaver saver, string dbname, object value)
		{
			// The history table has its own userid (the editor), so a data column named userid is
			// stored as userid2.
			saver.Add(dbname.Length == 6 && dbname.ToLower() == "userid" ? "userid2" : dbname, value);
		}

		/// <summary>
		/// Write the changed columns to the history table
		/// </summary>
		public static void WriteSaveHistory (string dbname, int id, DataTable history, DataTable newdata, string user, bool created, DbCommand cmd)
		{
			// The history row is created only when the first changed column is found; nothing is
			// written when nothing changed.
			DataSaver ds = null;
			foreach (DataColumn dc in newdata.Columns)
			{
				if (!SystemColumn(dc.ColumnName) && Change(history, newdata, dc.ColumnName))
				{
					if (ds == null)
					{
						ds = new DataSaver(dbname + "_history", 0, cmd);
						ds.Add("date", DateTime.Now);
						ds.Add("userid", user);
						ds.Add("changedid", id);
						if (created)
							ds.Add("created", "x");
					}

					Save (ds, dc.ColumnName, newdata.Rows[0][dc.ColumnName]);
				}
			}
			if (ds != null)
				ds.Execute();
		}

		/// <summary>
		/// Write the deleted row to the history table
		/// </summary>
		public static void WriteDeleteHistory (string dbname, int id, DataTable history, string user, DbCommand cmd)
		{
			// A delete always writes one row holding the full last values of the record.
			DataSaver ds = new DataSaver(dbname + "_history", 0, cmd);

			ds.Add("date", DateTime.Now);
			ds.Add("userid", user);
			ds.Add("changedid", id);
			ds.Add("deleted", "x");

			foreach (DataColumn dc in history.Columns)
			{
				if (!SystemColumn(dc.ColumnName))
				{
					Save (ds, dc.ColumnName, history.Rows[0][dc.ColumnName]);
				}
			}

			ds.Execute();
		}
	}
}
