/*
 * Static helpers around the program's own database classes. The row-indexing helpers turn a
 * DataTable or DataView into Hashtables, either one row per key or an ArrayList of rows per key,
 * and matching getters read them back. The query helpers run SQL through DbDataAdapter or
 * DbCommand, store the elapsed time in the connection's lastQueryDuration, and log when logPath is
 * set. UpdateAutoSum recomputes a record's AutoSum columns: it builds one aggregate query per
 * column, gets its filter from AutoSumCondition, and saves every value at once through
 * DataSaverSynchro.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using System.Web;

namespace DravaTor
{
	public class Data
	{
		#region TOP

		/// <summary>
		/// Returns a row-limit prefix meant to go right after SELECT. Firebird gets "FIRST n " and
		/// every other driver gets "TOP n ". The trailing space lets the column list follow
		/// directly, so n = 10 on Firebird gives "SELECT FIRST 10 id ...". When n is zero or
		/// negative the result is empty and the query has no limit.
		/// </summary>
		public static string TOP(int n, DbDriver driver)
		{
			if (n <= 0) return "";
			switch (driver)
			{
				case DbDriver.Firebird:
					return "FIRST " + n + " ";
				default:
					return "TOP " + n + " ";
			}
		}

		#endregion

		#region DataTable, Hashtable, ArrayList

		/// <summary>
		/// Builds a new table from a list of DataRow objects, using the first row's table as the
		/// schema. Every element must be a DataRow with that column layout. Each new row is made
		/// from the source row's values, so the result holds no source DataRow objects. A null or
		/// empty list returns null, not an empty table.
		/// </summary>
		public static DataTable DataTable(ArrayList array)
		{
			if (array == null || array.Count == 0) return null;

			// Clone copies the columns and constraints but no rows, so only the loop below fills
			// the table.
			DataTable newdata = ((DataRow)array[0]).Table.Clone();

			foreach (DataRow row in array)
				newdata.Rows.Add(row.ItemArray);

			return newdata;
		}

		/// <summary>
		/// Builds a unique index from the key column's value to the row. When several rows share a
		/// key, only the first in table order is kept and later ones are ignored. DBNull is a valid
		/// key as well. A null table gives an empty Hashtable. Read entries back with DataRow(hash,
		/// key).
		/// </summary>
		public static Hashtable Hashtable(DataTable data, string key)
		{
			Hashtable hash = new Hashtable();

			if (data != null)
			{
				foreach (DataRow row in data.Rows)
				{
					if (!hash.Contains(row[key]))
						hash.Add(row[key], row);
				}
			}

			return hash;
		}

		/// <summary>
		/// Uses the "id" column as the key.
		/// </summary>
		public static Hashtable Hashtable(DataTable data)
		{
			return Hashtable(data, "id");
		}

		/// <summary>
		/// Does the same as the DataTable overload, but walks the view, so the view's filter and
		/// sort decide which rows take part and which duplicate wins. It stores the underlying
		/// DataRow, not the DataRowView.
		/// </summary>
		public static Hashtable Hashtable(DataView view, string key)
		{
			Hashtable hash = new Hashtable();

			if (view != null)
			{
				foreach (DataRowView rowview in view)
				{
					if (!hash.Contains(rowview[key]))
						hash.Add(rowview[key], rowview.Row);
				}
			}

			return hash;
		}

		public static Hashtable Hashtable(DataView view)
		{
			return Hashtable(view, "id");
		}

		/// <summary>
		/// Groups rows by a column: each key maps to an ArrayList of its rows in table order. Rows
		/// whose value is DBNull are skipped, unless dbnull2zero is set. In that case they go under
		/// a boxed int 0. Hashtable compares keys with Equals, so nulls merge with real zeros only
		/// in an Int32 column. In an Int64 column, 0L and the boxed int 0 stay separate keys.
		/// </summary>
		public static Hashtable Hashtable(DataTable data, string column, bool dbnull2zero)
		{
			Hashtable hash = new Hashtable();

			if (data != null)
			{
				bool dbnull;
				object key;
				ArrayList list;

				foreach (DataRow row in data.Rows)
				{
					dbnull = row[column] == DBNull.Value;

					if (!dbnull || dbnull2zero)
					{
						key = dbnull ? 0 : row[column];
						list = (ArrayList)hash[key];

						if (list == null)
						{
							list = new ArrayList();
							list.Add(row);
							hash.Add(key, list);
						}
						else list.Add(row);
					}
				}
			}

			return hash;
		}

		/// <summary>
		/// Groups rows the same way as the DataTable overload, over the rows the view exposes, in
		/// view order. It stores each DataRowView's underlying row.
		/// </summary>
		public static Hashtable Hashtable(DataView view, string column, bool dbnull2zero)
		{
			Hashtable hash = new Hashtable();

			if (view != null)
			{
				bool dbnull;
				object key;
				ArrayList list;

				foreach (DataRowView rowview in view)
				{
					dbnull = rowview[column] == DBNull.Value;

					if (!dbnull || dbnull2zero)
					{
						key = dbnull ? 0 : rowview[column];
						list = (ArrayList)hash[key];

						if (list == null)
						{
							list = new ArrayList();
							list.Add(rowview.Row);
							hash.Add(key, list);
						}
						else list.Add(rowview.Row);
					}
				}
			}

			return hash;
		}

		/// <summary>
		/// Groups rows by a composite string key built from two columns joined with "_". Values 5
		/// and 12 give the key "5_12". A row is skipped if either column is DBNull. Read groups
		/// back with ArrayList(hash, key, key2), which builds the key the same way.
		/// </summary>
		public static Hashtable Hashtable(DataTable data, string column, string column2)
		{
			Hashtable hash = new Hashtable();

			if (data != null)
			{
				string key;
				object o;
				ArrayList list;

				foreach (DataRow row in data.Rows)
				{
					if (row[column] != DBNull.Value && row[column2] != DBNull.Value)
					{
						key = row[column] + "_" + row[column2];
						o = hash[key];

						if (o == null)
						{
							list = new ArrayList();
							list.Add(row);
							hash.Add(key, list);
						}
						else ((ArrayList)o).Add(row);
					}
				}
			}

			return hash;
		}

		/// <summary>
		/// Lists the table's rows in table order. A null table gives an empty list, not null,
		/// unlike DataTable(ArrayList).
		/// </summary>
		public static ArrayList ArrayList(DataTable data)
		{
			ArrayList array = new ArrayList();

			if (data != null)
			{
				foreach (DataRow row in data.Rows)
					array.Add(row);
			}

			return array;
		}

		/// <summary>
		/// Reads a group from the Hashtables that the grouping overloads build. It returns null for
		/// an empty hash or a missing key. The value must be an ArrayList, so a hash from the
		/// unique-index overloads makes the cast throw.
		/// </summary>
		public static ArrayList ArrayList(Hashtable hash, object key)
		{
			if (hash.Count == 0) return null;
			object o = hash[key];
			return o == null ? null : (ArrayList)o;
		}

		public static ArrayList ArrayList(Hashtable hash, object key, object key2)
		{
			return ArrayList(hash, key + "_" + key2);
		}

		/// <summary>
		/// Reads a row from a unique-index Hashtable and returns null when the hash is empty or the
		/// key is missing.
		/// </summary>
		public static DataRow DataRow(Hashtable hash, object key)
		{
			if (hash.Count == 0) return null;
			object o = hash[key];
			return o == null ? null : (DataRow)o;
		}

		#endregion

		#region Funkce pro prap SELECT

		// Provede dotaz na strany serveru
		// a na stran klienta vrac zskan data

		public static DataTable Get(string query, DbConnection conn)
		{
			// Fills a new table from the query on a connection the caller has already opened.
			// Timing starts before the adapter is created and ends after Fill. The adapter is
			// disposed in finally, but if Fill throws, no duration is recorded or logged.
			DataTable data = new DataTable();

			DateTime execstart = DateTime.Now;

			DbDataAdapter adapter = new DbDataAdapter(query, conn);
			int duration;
			// The variable named duration holds the value Fill returns, which is the number of
			// rows added. Log receives it as its third argument.
			try { duration = adapter.Fill(data); }
			finally { adapter.Dispose(); }

			conn.lastQueryDuration = DateTime.Now - execstart;
			if (conn.logPath != null)
				conn.Log(query, conn.lastQueryDuration, duration);

			return data;
		}

		/// <summary>
		/// Runs the query with Get, then wraps the table in a view with the given filter and sort
		/// over the current rows.
		/// </summary>
		public static DataView Get(string query, string rowFilter, string sort, DbConnection conn)
		{
			return new DataView(Get(query, conn), rowFilter, sort, DataViewRowState.CurrentRows);
		}

		// Provede dotaz na strany serveru
		// a na stran klienta vrac zskan data

		public static DataTable Get_Infinite(string query, DbConnection conn)
		{
			// Matches Get(query, conn), except that it sets CommandTimeout to 0 on the adapter
			// before filling.
			DataTable data = new DataTable();

			DateTime execstart = DateTime.Now;

			DbDataAdapter adapter = new DbDataAdapter(query, conn);
			adapter.CommandTimeout = 0;
			int duration;
			try { duration = adapter.Fill(data); }
			finally { adapter.Dispose(); }

			conn.lastQueryDuration = DateTime.Now - execstart;
			if (conn.logPath != null)
				conn.Log(query, conn.lastQueryDuration, duration);

			return data;
		}

		public static DataView Get_Infinite(string query, string rowFilter, string sort, DbConnection conn)
		{
			return new DataView(Get_Infinite(query, conn), rowFilter, sort, DataViewRowState.CurrentRows);
		}

		// Provede dotaz na strany serveru
		// a na stran klienta vrac strnku zskanch dat

		public static DataTable Get(string query, string dbname, int startRecord, int maxRecords, DbConnection conn)
		{
			// Fills a window of the result into a fresh DataSet. startRecord and maxRecords go to
			// Fill, and dbname is the name of the table Fill creates. The DataSet starts empty, so
			// Tables[0] is that table.
			DataSet dataset = new DataSet();

			DateTime execstart = DateTime.Now;

			DbDataAdapter adapter = new DbDataAdapter(query, conn);
			int duration;
			try { duration = adapter.Fill(dataset, startRecord, maxRecords, dbname); }
			finally { adapter.Dispose(); }

			conn.lastQueryDuration = DateTime.Now - execstart;
			if (conn.logPath != null)
				conn.Log(query, conn.lastQueryDuration, duration);

			return dataset.Tables[0];
		}

		public static DataTable Get_Infinite(string query, string dbname, int startRecord, int maxRecords, DbConnection conn)
		{
			DataSet dataset = new DataSet();

			DateTime execstart = DateTime.Now;

			DbDataAdapter adapter = new DbDataAdapter(query, conn);
			adapter.CommandTimeout = 0;
			int duration;
			try { duration = adapter.Fill(dataset, startRecord, maxRecords, dbname); }
			finally { adapter.Dispose(); }

			conn.lastQueryDuration = DateTime.Now - execstart;
			if (conn.logPath != null)
				conn.Log(query, conn.lastQueryDuration, duration);

			return dataset.Tables[0];
		}

		/// <summary>
		/// Opens its own connection from the string and closes and disposes it on both the success
		/// and the failure path. After cleanup, the exception is thrown again. If Open fails there
		/// is nothing to close, and the exception leaves the method directly.
		/// </summary>
		public static DataTable Get(string query, string connectionString)
		{
			DbConnection conn = new DbConnection(connectionString);
			conn.Open();

			DataTable data;
			try
			{
				data = Get(query, conn);
			}
			catch(Exception ex)
			{
				conn.Close();
				conn.Dispose();
				throw ex;
			}

			conn.Close();
			conn.Dispose();
			return data;
		}

		/// <summary>
		/// Fills from a command the caller has already set up, so its parameters and connection are
		/// used. Fill has no try here. The adapter is disposed only for drivers other than
		/// Firebird. Parameters are cleared afterwards, so a caller reusing cmd must add them
		/// again. The time and log go to cmd.Connection and use CommandText.
		/// </summary>
		public static DataTable Get(DbCommand cmd)
		{
			DataTable data = new DataTable();

			DateTime execstart = DateTime.Now;

			DbDataAdapter adapter = new DbDataAdapter(cmd);
			int duration = adapter.Fill(data);
			if (cmd.Driver != DbDriver.Firebird) adapter.Dispose();
			cmd.ClearParameters();

			cmd.Connection.lastQueryDuration = DateTime.Now - execstart;
			if (cmd.Connection.logPath != null)
				cmd.Connection.Log(cmd.CommandText, cmd.Connection.lastQueryDuration, duration);

			return data;
		}

		#endregion

		#region Funkce pro pkaz ExecuteScalar

		// Provede pkaz na stran DBSMS
		// a na stran klienta vrac string

		public static string ExecuteScalar(string query, DbConnection conn)
		{
			// Returns the first column of the first row as text. A null result gives "".
			// DBNull.Value.ToString() is also "", so a NULL cell looks the same as no row. A count
			// of 5 comes back as "5".
			DbCommand cmd = new DbCommand(query, conn);
			object o = cmd.ExecuteScalar();
			cmd.Dispose();

			return o == null ? "" : o.ToString();
		}

		/// <summary>
		/// Is ExecuteScalar with CommandTimeout set to 0 on the command.
		/// </summary>
		public static string ExecuteScalar_Infinite(string query, DbConnection conn)
		{
			DbCommand cmd = new DbCommand(query, conn);
			cmd.CommandTimeout = 0;
			object o = cmd.ExecuteScalar();
			cmd.Dispose();

			return o == null ? "" : o.ToString();
		}

		/// <summary>
		/// Runs the scalar query on a private connection, opened and closed here the same way as in
		/// Get(query, connectionString).
		/// </summary>
		public static string ExecuteScalar(string query, string connectionString)
		{
			DbConnection conn = new DbConnection(connectionString);
			conn.Open();

			object o;
			try
			{
				DbCommand cmd = new DbCommand(query, conn);
				o = cmd.ExecuteScalar();
				cmd.Dispose();
			}
			catch (Exception ex)
			{
				conn.Close();
				conn.Dispose();
				throw ex;
			}

			conn.Close();
			conn.Dispose();
			return o == null ? "" : o.ToString();
		}

		// Provede pkaz na stran DBSMS
		// a na stran klienta vrac int

		public static int ExecuteScalar2(string query, DbConnection conn)
		{
			// Returns the command's integer scalar. IdAfterSynchro and the group lookups below
			// read a 0 result as "nothing found".
			DbCommand cmd = new DbCommand(query, conn);
			int result = cmd.ExecuteScalar2();
			cmd.Dispose();

			return result;
		}

		/// <summary>
		/// Is ExecuteScalar2 with CommandTimeout set to 0.
		/// </summary>
		public static int ExecuteScalar2_Infinite(string query, DbConnection conn)
		{
			DbCommand cmd = new DbCommand(query, conn);
			cmd.CommandTimeout = 0;
			int result = cmd.ExecuteScalar2();
			cmd.Dispose();

			return result;
		}

		#endregion

		/// <summary>
		/// Applies a filter and sort to an existing view. A leading " AND " (5 characters) is
		/// removed, so conditions built as " AND a AND b" work as a RowFilter: " AND price &gt; 5"
		/// becomes "price &gt; 5". A null argument leaves that property alone, and an empty filter
		/// clears it. Assigning only when the value changes skips a needless re-filter or re-sort.
		/// </summary>
		public static void SetFilter(DataView view, string rowFilter, string sort)
		{
			if (rowFilter != null)
			{
				if (rowFilter.Length != 0 && rowFilter.StartsWith(" AND ")) rowFilter = rowFilter.Substring(5);
				if (view.RowFilter != rowFilter) view.RowFilter = rowFilter;
			}

			if (sort != null)
			{
				if (view.Sort != sort) view.Sort = sort;
			}
		}

		#region FormId

		/// <summary>
		/// Reads id and denyhistory from the stables row whose dbname matches. With no matching
		/// row, the outputs are 0 and false. Any failure is thrown again as a new Exception whose
		/// message is the query text, then " ERROR ", then the original message. The reader and
		/// command are closed only when nothing throws.
		/// </summary>
		internal static void GetForm(string dbname, out int id, out bool denyHistory, DbConnection conn)
		{
			string query = "SELECT id, denyhistory FROM stables"
				+ " WHERE dbname = " + ParserSql.ToString(dbname);

			try
			{
				DbCommand cmd = new DbCommand(query, conn);
				DbDataReader reader = cmd.ExecuteReader();

				if (reader.Read())
				{
					id = Parser.ToInt32(reader[0]);
					denyHistory = Parser.ToBool(reader[1]);
				}
				else
				{
					id = 0;
					denyHistory = false;
				}

				reader.Close();
				cmd.Dispose();
			}
			catch(Exception ex)
			{
				throw new Exception(query + " ERROR " + ex.Message);
			}
		}

		/// <summary>
		/// Returns only the id from GetForm and discards denyHistory. An unknown dbname gives 0.
		/// </summary>
		public static int FormId(string dbname, DbConnection conn)
		{
			int id;
			bool denyHistory;
			GetForm(dbname, out id, out denyHistory, conn);
			return id;
		}

		/// <summary>
		/// Searches an already-loaded "stables" table in the DataSet instead of the database, and
		/// the first match by dbname wins. It returns 0 when there is no match. The table must
		/// exist and its id column must be Int32 for the cast to work.
		/// </summary>
		public static int FormId(string dbname, DataSet ds)
		{
			foreach (DataRow row in ds.Tables["stables"].Rows)
			{
				if (row["dbname"].ToString() == dbname)
					return (int)row["id"];
			}

			return 0;
		}

		#endregion

		/// <summary>
		/// Maps an id through ssynchronization_ids (fromid to toid) for the given form. With id 15,
		/// form 3 and a row whose toid is 42, the result is 42. When no mapping is found,
		/// ExecuteScalar2 gives 0 and the original 15 is returned. An id of 0 is returned at once,
		/// without a query.
		/// </summary>
		public static int IdAfterSynchro(int id, int form, DbConnection conn)
		{
			if (id != 0)
			{
				int newid = ExecuteScalar2("SELECT toid FROM ssynchronization_ids"
					+ " WHERE fromid = " + id
					+ " AND form = " + form, conn);

				if (newid != 0) return newid;
			}

			return id;
		}

		/// <summary>
		/// Looks up id2 in ssynchronization_ids2 by form and finalid only when id2 is 0 and both
		/// form and id are non-zero. Otherwise it returns id2 unchanged. Unlike IdAfterSynchro, the
		/// looked-up value is returned even when it is 0.
		/// </summary>
		public static int Id2AfterSynchro(int id2, int id, int form, DbConnection conn)
		{
			if (form != 0 && id != 0 && id2 == 0)
			{
				return ExecuteScalar2("SELECT id2 FROM ssynchronization_ids2"
					+ " WHERE form = " + form
					+ " AND finalid = " + id, conn);
			}

			return id2;
		}

		#region UsersInGroup, UsersInGroup2

		/// <summary>
		/// Lists the ids of users linked to the group through susers_rights, ordered by user id.
		/// The cast needs an Int32 column.
		/// </summary>
		public static ArrayList UsersInGroup(int group, DbConnection conn)
		{
			ArrayList users = new ArrayList();

			string query = "SELECT susers.id FROM susers_rights"
				+ " INNER JOIN susers ON susers.id = susers_rights.userid"
				+ " WHERE susers_rights.groupid = " + group + " ORDER BY susers.id";

			DbCommand cmd = new DbCommand(query, conn);
			DbDataReader reader = cmd.ExecuteReader();

			while (reader.Read()) users.Add((int)reader[0]);

			reader.Close();
			cmd.Dispose();

			return users;
		}

		/// <summary>
		/// Resolves the group name to its susergroups id with one scalar query, then passes that id
		/// to the int overload.
		/// </summary>
		public static ArrayList UsersInGroup(string group, DbConnection conn)
		{
			return UsersInGroup(ExecuteScalar2("SELECT id FROM susergroups"
				+ " WHERE name = " + ParserSql.ToString(group, conn.Driver), conn), conn);
		}

		/// <summary>
		/// Same join as UsersInGroup, but it returns login names as strings, still ordered by user
		/// id rather than by name.
		/// </summary>
		public static ArrayList UsersInGroup2(int group, DbConnection conn)
		{
			ArrayList users = new ArrayList();

			string query = "SELECT susers.loginname FROM susers_rights"
				+ " INNER JOIN susers ON susers.id = susers_rights.userid"
				+ " WHERE susers_rights.groupid = " + group + " ORDER BY susers.id";

			DbCommand cmd = new DbCommand(query, conn);
			DbDataReader reader = cmd.ExecuteReader();

			while (reader.Read()) users.Add(reader[0].ToString());

			reader.Close();
			cmd.Dispose();

			return users;
		}

		public static ArrayList UsersInGroup2(string group, DbConnection conn)
		{
			return UsersInGroup2(ExecuteScalar2("SELECT id FROM susergroups"
				+ " WHERE name = " + ParserSql.ToString(group, conn.Driver), conn), conn);
		}

		#endregion

		#region UpdateAutoSum

		const int
			tCount = 2,
			tSum = 3,
			tAverage = 4,
			tMAX = 5,
			tMIN = 6;

		/// <summary>
		/// Calls the full overload and discards the generated log text.
		/// </summary>
		public static void UpdateAutoSum(int id, int form, DravaTorUser user, string ngRootPath, DbCommand cmd, DbConnection conn)
		{
			string log = null;
			UpdateAutoSum(id, form, user, ngRootPath, ref log, cmd, conn);
		}

		/// <summary>
		/// Recomputes every AutoSum column of record id in form and saves them together. It does
		/// nothing when id or form is 0, when the form has no AutoSum columns, when stables has no
		/// dbname for the form, or when DataSaverSynchro cannot load the record (ID 0). Each
		/// column's def names the scolumns id of the source column to aggregate over that column's
		/// table.
		/// </summary>
		public static void UpdateAutoSum(int id, int form, DravaTorUser user, string ngRootPath, ref string log, DbCommand cmd, DbConnection conn)
		{
			if (id == 0 || form == 0) return;

			DataTable columns = Data.Get("SELECT id, dbname, def, texttype, rnd, readonly FROM scolumns WHERE form = " + form
			+ " AND type = 'AutoSum'", conn);

			if (columns.Rows.Count == 0)
			{
				columns.Dispose();
				columns = null;
				return;
			}

			string formdbname = Data.ExecuteScalar("SELECT dbname FROM stables WHERE id = " + form, conn);
			if (formdbname.Length == 0)
			{
				columns.Dispose();
				columns = null;
				return;
			}

			DataSaverSynchro ds = new DataSaverSynchro(formdbname, id, conn);
			if (ds.ID == 0)
			{
				columns.Dispose();
				columns = null;
				return;
			}

			StringBuilder logbuilder = new StringBuilder();

			foreach (DataRow row in columns.Rows)
			{
				// A def of 0 means the column has no source, so no value is staged for it.
				if (Parser.ToInt32(row["def"])!= 0)
				{
					DataTable column = Get("SELECT stables.dbname formdbname, stables.useview, scolumns.dbname, scolumns.type, scolumns.validation"
						+ " FROM scolumns INNER JOIN stables ON scolumns.form = stables.id WHERE scolumns.id = " + row["def"], conn);
	
					if (column.Rows.Count == 0)
					{
						column.Dispose();
						column = null;
					}
					else
					{
						double val = 0;
						string coldbname = column.Rows[0]["dbname"].ToString();
		
						// Time-validated text boxes are wrapped in Varchar2Int so that the
						// aggregate works on numbers. SQL Server needs the schema-qualified "dbo."
						// form to call a scalar user function.
						if (column.Rows[0]["type"].ToString() == "TextBox" && column.Rows[0]["validation"].ToString() == "Time")
							coldbname = (conn.Driver == DbDriver.SqlServer ? "dbo." : "") + "Varchar2Int(" + coldbname + ")";
		
						try
						{
							string val1 = "SUM(" + coldbname + ")";
							int texttype = Parser.ToInt32(row["texttype"]);
							switch (texttype)
							{
								case tCount:
									val1 = "COUNT(" + coldbname + ")";
									break;
								case tSum:
									val1 = "SUM(" + coldbname + ")";
									break;
								case tAverage:
									val1 = "SUM(" + coldbname + "), COUNT(*)";
									break;
								case tMAX:
									val1 = "MAX(" + coldbname + ")";
									break;
								case tMIN:
									val1 = "MIN(" + coldbname + ")";
									break;
							}
		
							// Adds "_view" to the table name in the in-memory row only. column is
							// reloaded for every AutoSum column, so the change does not carry
							// over.
							if (Parser.ToBool(column.Rows[0]["useview"])) column.Rows[0]["formdbname"] += "_view";
							// AutoSumCondition returns " AND (...)" or "". For a readonly column,
							// the parent link is added so that only this record's child rows
							// count. WHERE then swaps the first " AND " for " WHERE ". With no
							// conditions, form 3 and id 7, the result is " WHERE pform = 3 AND pid
							// = 7".
							string query = "SELECT " + val1 + " FROM " + column.Rows[0]["formdbname"]
								+ WHERE(AutoSumCondition((int)row["id"], form, ds, user, conn)
								+ (Parser.ToBool(row["readonly"]) ? " AND pform = " + form + " AND pid = " + id : ""), false);
		
							DbRow dbrow = new DbRow(query, conn);
							if (dbrow.Read())
							{
								// The raw aggregate is rounded to 10 decimals. When no row is
								// read, val stays 0.
								val = MathExt.Round(Parser.ToDouble(dbrow[0]), 10);
								if (texttype == tAverage)
								{
									double valcount = Parser.ToDouble(dbrow[1]);
									if (valcount != 0) val = val / valcount;
								}
							}
		
							// The rnd setting picks the rounding. -2 rounds away from zero (2.1 to
							// 3, -2.1 to -3). -1 rounds toward zero (2.9 to 2, -2.9 to -2). -3
							// uses MathExt.Round's default. 0 keeps the value as it is. Any other
							// value is passed as the digit count.
							switch (Parser.ToInt32(row["rnd"]))
							{
								case -2:
									val = val > 0 ? Math.Ceiling(val) : Math.Floor(val);
									break;
								case -1:
									val = val > 0 ? Math.Floor(val) : Math.Ceiling(val);
									break;
								case -3:
									val = MathExt.Round(val);
									break;
								case 0:
									break;
								default:
									val = MathExt.Round(val, Parser.ToInt32(row["rnd"]));
									break;
							}
		
							ds.Add(row["dbname"].ToString(), val);
							logbuilder.Append("UPDATE "); logbuilder.Append(formdbname);
							logbuilder.Append(" SET "); logbuilder.Append(row["dbname"]);
							logbuilder.Append(" = "); logbuilder.Append(val);
							logbuilder.Append(" WHERE id = "); logbuilder.Append(id);
							logbuilder.Append("\r\n"); logbuilder.Append(query); logbuilder.Append("\r\n\r\n");
						}
						catch
						{
							// Any failure for this column stages DBNull, so the saved column is
							// cleared rather than left as it was, and no log entry is written for
							// it.
							ds.Add(row["dbname"].ToString(), DBNull.Value);
						}
		
						column.Dispose();
						column = null;
					}
				}
			}

			// A command supplied by the caller is used for the save and left for the caller to
			// dispose. Without one, a temporary command is created here and disposed after Save.
			bool noCmd = cmd == null;
			if (noCmd) cmd = new DbCommand(conn);

			ds.Save(user, ngRootPath, cmd);

			if (noCmd) cmd.Dispose();

			columns.Dispose();
			columns = null;

			// log is assigned only on this full path. The early returns leave the caller's log
			// value unchanged.
			log = logbuilder.ToString();
		}

		#endregion

		#region WHERE

		/// <summary>
		/// Expects condition to start with the 5-character " AND " that AutoSumCondition produces.
		/// It turns " AND (a = 1)" into " WHERE (a = 1)". With view true it returns "(a = 1)"
		/// without WHERE. An empty condition gives "".
		/// </summary>
		internal static string WHERE(string condition, bool view)
		{
			return condition.Length == 0 ?
				"" : (view ? "" : " WHERE ") + condition.Substring(5);
		}

		#endregion

		#region AutoSumCondition

		/// <summary>
		/// Values of the andor column that join one condition row to the next.
		/// </summary>
		const int
			AND = 1,
			OR = 2;

		/// <summary>
		/// Builds a SQL filter from the scolumns_conditions rows of an AutoSum column, taken in id
		/// order. Each row adds left brackets, an optional NOT, the column, an operator and a right
		/// side, then right brackets and AND or OR. The right side is another column, that column's
		/// value in ds, or the row's literal value evaluated by StringAnalyzer. The result is "" or
		/// " AND (...)".
		/// </summary>
		internal static string AutoSumCondition(int columnid, int form, DataSaverSynchro ds, DravaTorUser user, DbConnection conn)
		{
			DataTable conditions = Get("SELECT * FROM scolumns_conditions"
				+ " WHERE conditioncolumn = " + columnid + " ORDER BY id", conn);

			StringBuilder sb = new StringBuilder();
			int pos, op;
			string lparenthesis;

			foreach (DataRow row in conditions.Rows)
			{
				lparenthesis = LeftParenthesis(Parser.ToInt32(row["brackets_a"]));
				sb.Append(lparenthesis);
				pos = sb.Length;

				op = Parser.ToInt32(row["operator"]);
				switch (op)
				{
					// The negating codes add NOT before the whole comparison, so code 2 gives "NOT
					// col = x" rather than "<>".
					case 2:  // !=
					case 4:  // NOT LIKE
					case 14:  // !IN
						sb.Append("NOT "); break;
				}

				ColumnInfo col = new ColumnInfo(Parser.ToInt32(row["columnid"]), conn);

				// MultiListBox columns get an extra "(" around the comparison, closed just before
				// the right brackets are added.
				if (col.Type == "MultiListBox" && (op == 1 || op == 2 || op == 3 || op == 4 || op == 13 || op == 14))
					sb.Append("(");

				string colbracket = col.DbName;
				string val = colbracket;
				bool complete = false;

				// Codes 1–8, 13 and 14 compare against a right side. Codes 9 and 10 are null
				// tests. Any other code leaves only the column name.
				if ((op >= 1 && op <= 8) || op == 13 || op == 14)
				{
					if (op == 1 || op == 2) val += " = ";
					else if (op == 3 || op == 4 || op == 13 || op == 14)
					{
						if (col.DbType == "String") val += " LIKE ";
						else val += " = ";
					}
					else if (op == 5) val += " > ";
					else if (op == 6) val += " >= ";
					else if (op == 7) val += " < ";
					else if (op == 8) val += " <= ";

					ColumnInfo col2 = new ColumnInfo(Parser.ToInt32(row["comparecolumn"]), conn);

					if (col2.ID != 0)
					{
						// Without a record, the comparison is made against the other column by
						// name inside the same query.
						if (ds == null)
							val += col2.DbName;
						else if (col.DbType != col2.DbType)
							val += "InvalidTypes";
						else
						{
							// When the record holds the compare column, its current value is put
							// in as a literal. Otherwise the column name is used.
							if (ds.Contains(col2))
							{
								string value;

								// A DBNull value replaces the comparison with "col IS NULL"
								// whatever the operator. A NOT added earlier stays, so code 2
								// gives "NOT col IS NULL".
								if (ds[col2.DbName] == DBNull.Value)
									val = colbracket + " IS NULL";
								else if (col2.Type == "MultiListBox")
								{
									// A MultiListBox compare value supports only = and !=. Between
									// two MultiListBox columns, a JoinText call gets the
									// ';'-separated items rewritten as tab-separated. Otherwise
									// the value list becomes an IN list.
									if (op == 1 || op == 2)
									{
										value = ParserSql.ToString(ds.newdata, col2.Type, col2.Validation, col2.DbName, conn.DateFormat(), conn.Driver);
										if (value == "NULL")
											val = colbracket + " IS NULL";
										else
										{
											if (col.Type == "MultiListBox" && (op == 1 || op == 2))
											{
												val = colbracket + " IS NOT NULL AND "
													+ (conn.Driver == DbDriver.SqlServer ? "dbo.JoinNtext" : "JoinText")
													+ "(" + colbracket + ", " + ParserSql.ToString(ds[col2.DbName].ToString().Replace(';', '\t'), conn.Driver)
													+ ") > 0";
											}
											else
												val = colbracket + " IN (" + value + ")";
										}
									}
									else
										val += "InvalidOperator";
								}
								else
								{
									value = ds[col2.DbName].ToString();

									switch(col2.DbType)
									{
										case "String":
											if (col.Type == "MultiListBox" && (op == 1 || op == 2))
											{
												val = colbracket + " IS NOT NULL AND "
													+ (conn.Driver == DbDriver.SqlServer ? "dbo.JoinNtext" : "JoinText")
													+ "(" + colbracket + ", " + ParserSql.ToString(value.Replace(';', '\t'), conn.Driver)
													+ ") > 0";
											}
											else
												val += ParserSql.ToString(value, op, col.Type, colbracket, conn.Driver);
											break;
										case "Integer":
											val += Parser.ToInt32(value).ToString();
											break;
										case "Double":
											val += ParserSql.ToDouble(value);
											break;
										// A date at midnight stands for the whole day D. The
										// equality codes become a range from D to D+1. "col > D"
										// becomes "col >= D+1", and "col <= D" becomes "col <
										// D+1". If parsing fails, val keeps only the column and
										// operator.
										case "Date":
											try
											{
												DateTime dt = DateTime.Parse(value);
												if (dt.Hour == 0 && dt.Minute == 0)
												{
													if (op == 1 || op == 2 || op == 3 || op == 4 || op == 13 || op == 14)
														val = ParserSql.Date(colbracket, dt, dt.AddDays(1), conn.DateFormat(), conn.Driver);
													else if (op == 5)
														val = colbracket + " >= " + ParserSql.ToDateTime(dt.AddDays(1), conn.DateFormat(), conn.Driver);
													else if (op == 6 || op == 7)
														val += ParserSql.ToDateTime(dt, conn.DateFormat(), conn.Driver);
													else if (op == 8)
														val = colbracket + " < " + ParserSql.ToDateTime(dt.AddDays(1), conn.DateFormat(), conn.Driver);
												}
												else
													val += ParserSql.ToDateTime(dt, conn.DateFormat(), conn.Driver);
											}
											catch {}
											break;
									}
								}
							}
							else
								val += col2.DbName;
						}
					}
					else
					{
						// A literal value. "#weekend#" builds a weekday test: Firebird's WEEKDAY
						// counts 0–6 from Sunday, and DATEPART(dw) uses 1 and 7 under SQL Server's
						// default first day. Any other value has "#form#" replaced by the form id
						// and is then evaluated with the record's data.
						string prefix = null;

						switch (row["value"].ToString())
						{
							case "#weekend#":
								prefix = null;
								switch (conn.Driver)
								{
									case DbDriver.Firebird:
										val = "EXTRACT(WEEKDAY FROM " + colbracket + ") IN (0, 6)";
										break;
									default:
										val = "DATEPART(dw, " + colbracket + ") IN (1, 7)";
										break;
								}
								break;
							default:
								prefix = row["value"].ToString().Replace("#form#", form.ToString());
								StringAnalyzer.Eval(ref prefix, ds == null ? null : ds.newdata, user, conn);
								break;
						}

						if (prefix != null)
						{
							// An evaluated value starting with "OK\r\n" is a complete SQL
							// condition. The builder is cut back to pos, which drops any NOT and
							// MultiListBox "(". The rest of the value becomes the whole
							// comparison.
							if (prefix.StartsWith("OK\r\n"))
							{							
								prefix = prefix.Substring(4);
								string lsubstr = sb.ToString().Substring(0, pos);
								sb = new StringBuilder(); sb.Append(lsubstr);
								val = prefix;
								complete = true;
							}
							else
							{
								switch (col.DbType)
								{
									case "String":
										if (col.Type == "MultiListBox" && (op == 1 || op == 2))
										{
											val = colbracket + " IS NOT NULL AND "
												+ (conn.Driver == DbDriver.SqlServer ? "dbo.JoinNtext" : "JoinText")
												+ "(" + colbracket + ", " + ParserSql.ToString(prefix.Replace(';', '\t'), conn.Driver)
												+ ") > 0";
										}
										else
											val += ParserSql.ToString(prefix, op, col.Type, colbracket, conn.Driver);
										break;
									case "Integer":
										if (op == 1 || op == 2)
										{
											int ix = prefix.IndexOf(';');

											if (ix != -1)
											{
												StringBuilder ids = new StringBuilder();
												foreach (string part in prefix.Split(';'))
												{
													string item = part.Trim();
													if (item.Length == 0) continue;
													if (ids.Length != 0) ids.Append(',');
													ids.Append(Parser.ToInt32(item).ToString());
												}
												val = colbracket + " IN (" + ids.ToString() + ")";
												break;
											}
										}

										val += Parser.ToInt32(prefix).ToString();
										break;
									case "Double":
										val += ParserSql.ToDouble(prefix);
										break;
									case "Date":
										try
										{
											DateTime dt = Parser.ToDateTime2(prefix);
											if (dt.Hour == 0 && dt.Minute == 0)
											{
												if (op == 1 || op == 2 || op == 3 || op == 4 || op == 13 || op == 14)
													val = ParserSql.Date(colbracket, dt, dt.AddDays(1), conn.DateFormat(), conn.Driver);
												else if (op == 5)
													val = colbracket + " >= " + ParserSql.ToDateTime(dt.AddDays(1), conn.DateFormat(), conn.Driver);
												else if (op == 6 || op == 7)
													val += ParserSql.ToDateTime(dt, conn.DateFormat(), conn.Driver);
												else if (op == 8)
													val = colbracket + " < " + ParserSql.ToDateTime(dt.AddDays(1), conn.DateFormat(), conn.Driver);
											}
											else
												val += ParserSql.ToDateTime(dt, conn.DateFormat(), conn.Driver);
										}
										catch 
										{
											// When a date cannot be parsed and the original value
											// contained '#', the condition becomes "0=1", which
											// matches no rows. Otherwise val keeps only the column
											// and operator.
											if (row["value"].ToString().IndexOf('#') != -1)
												val = "0=1";
										}
										break;
								}
							}
						}
					}
				}
				else if (op == 9)
					val += " IS NOT NULL";
				else if (op == 10)
					val += " IS NULL";

				// A complete condition was cut off with its "(", so it gets no ")".
				if (!complete && col.Type == "MultiListBox" && (op == 1 || op == 2 || op == 3 || op == 4 || op == 13 || op == 14))
					val += ")";

				string rparenthesis = RightParenthesis(Parser.ToInt32(row["brackets_b"]));
				val += rparenthesis;

				// op is reused for the andor column. Only AND and OR add a connective, so the last
				// row needs another value or the expression is left hanging.
				op = Parser.ToInt32(row["andor"]);
				if (op == AND) val += " AND ";
				else if (op == OR) val += " OR ";

				sb.Append(val);
			}

			conditions.Dispose();
			conditions = null;

			// The leading " AND " is the 5-character prefix that WHERE and SetFilter strip.
			return sb.Length == 0 ? "" : " AND (" + sb.ToString() + ")";
		}

		#region LeftParenthesis, RightParenthesis

		/// <summary>
		/// Returns 1 to 4 opening brackets for a brackets_a count. 0, negative values and anything
		/// above 4 give none.
		/// </summary>
		static string LeftParenthesis(int n)
		{
			switch (n)
			{
				case 1: return "(";
				case 2: return "((";
				case 3: return "(((";
				case 4: return "((((";
				default: return "";
			}
		}

		/// <summary>
		/// Mirrors LeftParenthesis for the brackets_b count, with the same range of 1 to 4.
		/// </summary>
		static string RightParenthesis(int n)
		{
			switch (n)
			{
				case 1: return ")";
				case 2: return "))";
				case 3: return ")))";
				case 4: return "))))";
				default: return "";
			}
		}

		#endregion

		#endregion
	}
}
