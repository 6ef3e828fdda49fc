using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Net.Mail;
using System.Web;

namespace DravaTor
{
	public class DbColumn
	{	
		/// <summary>
		/// Id of DbColumn
		/// </summary>
		public int Id;
		/// <summary>
		/// Index of DbColumn
		/// </summary>
		public bool Index;
		//
		private DbConnection conn;
		private string name;
		private string name2;
		private string type;
		private string type2;
		private string indexcolumns;
		private string references;

		/// <summary>
		/// Name of DbColumn
		/// </summary>
		public string Name
		{
			get { return name; }
		}
		/// <summary>
		/// Name of DbColumn adjusted for database driver
		/// </summary>
		public string Name2
		{
			get { return name2; }
		}

		/// <summary>
		/// Constructor of DbColumn
		/// </summary>
		/// <param name="id">Id of DbColumn</param>
		/// <param name="name">Name of DbColumn</param>
		/// <param name="type">Type of DbColumn</param>
		/// <param name="index">Index of DbColumn</param>
		/// <param name="indexcolumns">Index columns of DbColumn</param>
		/// <param name="conn"></param>
		public DbColumn(int id, string name, string type, bool index, string indexcolumns, string references, DbConnection conn)
		{
			Id = id;
			this.name = name;
			this.type = type;
			Index = index;
			this.indexcolumns = indexcolumns;
			this.references = references;
			this.conn = conn;

			// On Firebird the stored type is mapped to a Firebird equivalent, and the leading "n"
			// of national types is dropped, so "nvarchar(50)" becomes "varchar(50)". Only name2
			// and type2 receive the mapped values; name and type keep the values passed in.
			switch (conn.Driver)
			{
				case DbDriver.Firebird:
					// A test on the raw first letter, so any type beginning with "n" loses that
					// letter.
					if (type.StartsWith("n")) type = type.Substring(1);
					if (type == "float") type = "double precision";
					else if (type == "datetime") type = "timestamp";
					else if (type == "text") type = "blob sub_type 1";
					name = DbName.FbName(name);
					break;
			}
			name2 = name;
			type2 = type;
		}

		/// <summary>
		/// Get DbColumn definition
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="type">Type</param>
		/// <param name="references">references name</param>
		public static string Definition(string name, string type, string references, DbConnection conn)
		{
			// The referenced table is always joined on its id column.
			if (references != null && references.Length > 0) references = " REFERENCES " + references + "(id)";
			
			switch (conn.Driver)
			{
				case DbDriver.Firebird:
					// A character set and collation are added only when both are configured and
					// the type is varchar or blob.
					bool charset = conn.Charset != null && conn.Collation != null && (type.IndexOf("varchar") != -1 || type.IndexOf("blob") != -1);
					return name + " " + type + (charset ? " CHARACTER SET " + conn.Charset : "") + " DEFAULT NULL" + (charset ? " COLLATE " + conn.Collation : "") + references;
				default:
					return name + " " + type + " NULL" + references;
			}
		}
		/// <summary>
		/// Returns true if column exists
		/// </summary>
		public static bool Exists(string dbname, string formdbname, DbCommand cmd)
		{
			// Existence is tested by a query that returns no rows. Any error, whatever its cause,
			// is treated as "column missing".
			try
			{
				cmd.CommandText = "SELECT " + dbname + " FROM " + formdbname + " WHERE 0=1";
				DbDataReader dr = cmd.ExecuteReader();
				dr.Close();
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Get unique DbColumn name for DbTable.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="formdbname"></param>
		/// <param name="ng_">if true then ng_ prefix is attached at the beginning</param>
		public static string UniqueName(string name, string formdbname, bool ng_, DbCommand cmd)
		{
			string colname = name = DbName.Truncate_Column(DbName.Create(name, ng_), cmd.Driver);
			int i = 0;

			// Numeric suffixes are tried from 0 upward on the truncated base name, so "name" is
			// followed by "name0", "name1" and so on. The suffix is appended after truncation, so
			// the result can exceed the truncated length.
			while (Exists(colname, formdbname, cmd))
			{
				colname = name + i;
				i++;
			}
			return colname;
		}
		
		/// <summary>
		/// Get DbColumn type size in bytes.
		/// </summary>
		/// <param name="dbname"></param>
		/// <param name="formdbname"></param>
		/// <param name="conn"></param>
		public static int Length(string dbname, string formdbname, string dbtype, DbConnection conn)
		{
			if (dbname == null) return 0;

			switch (conn.Driver)
			{
				case DbDriver.Firebird:
					// Firebird keeps identifiers uppercase in its system tables, so both names are
					// converted and uppercased before the lookup.
					DbCommand cmd = new DbCommand("SELECT RDB$FIELD_LENGTH FROM RDB$FIELDS INNER JOIN RDB$RELATION_FIELDS ON RDB$FIELDS.RDB$FIELD_NAME = RDB$RELATION_FIELDS.RDB$FIELD_SOURCE WHERE RDB$RELATION_FIELDS.RDB$FIELD_NAME = '" + DbName.FbName(dbname).ToUpper() + "' AND RDB$RELATION_FIELDS.RDB$RELATION_NAME = '" + DbName.FbName(formdbname).ToUpper() + "'", conn);
					int length = cmd.ExecuteScalar2();
					cmd.Dispose();
					return length;
				default:
					cmd = new DbCommand("SELECT COL_LENGTH('" + formdbname + "', '" + dbname + "')", conn);
					length = cmd.ExecuteScalar2();
					cmd.Dispose();
					// COL_LENGTH returns bytes, and nvarchar uses 2 bytes per character, so 100
					// bytes becomes 50 characters.
					if (dbtype.StartsWith("nvarchar")) length = length/2;
					return length;
			}
		}

		/// <summary>
		/// Returns maximal size of type in bytes.
		/// </summary>
		/// <param name="driver"></param>
		public static int MaxLength(DbDriver driver)
		{
			switch (driver)
			{
				case DbDriver.SqlServer:
					return 4000;
				default:
					return 250;
			}
		}
		/// <summary>
		/// Returns length of longest value in DbColumn.
		/// </summary>
		/// <param name="dbname"></param>
		/// <param name="formdbname"></param>
		/// <param name="value">Contains longest value in column.</param>
		/// <param name="conn"></param>
		public static int MaxDataLength(string dbname, string formdbname, out string value, DbConnection conn)
		{
			int len = 0;
			value = null;

			// The history table is read as well, since both tables have to hold the data after
			// resizing. The result is measured in characters of each value's string form.
			DbCommand cmd = new DbCommand("SELECT " + dbname + " FROM " + formdbname, conn);

			DbDataReader dr = cmd.ExecuteReader();
			while (dr.Read())
			{
				if (dr[0].ToString().Length > len)
				{
					value = dr[0].ToString();
					len = value.Length;
				}
			}
			dr.Close();
			
			// A table of form 0 has no history table.
			if (!DbForm.Exists(formdbname + "_history", cmd)) { cmd.Dispose(); return len; }
			cmd.CommandText = "SELECT " + dbname + " FROM " + formdbname + "_history";
			
			dr = cmd.ExecuteReader();
			while (dr.Read())
			{
				if (dr[0].ToString().Length > len)
				{
					value = dr[0].ToString();
					len = value.Length;
				}
			}
			dr.Close();

			cmd.Dispose();
			return len;
		}

		/// <summary>
		/// Create DbColumn in database.
		/// </summary>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname">Name of table in database</param>
		/// <param name="indexPrefix">Index prefix (for Firebird only)</param>
		/// <param name="cmd"></param>
		/// <param name="indexes">DataSaver to save indexes to</param>
		public void Create(int form, string formdbname, string indexPrefix, DbCommand cmd, MultipleDataSaver indexes)
		{
			// The column is added to the main table before the history table. An index is only
			// queued into indexes, not executed here.
			cmd.CommandText = "ALTER TABLE " + formdbname + " ADD " + Definition(name2, type2, references, conn);
			cmd.ExecuteNonQuery();

			// form 0 marks a table without a history table, so only the main table is altered.
			if (form != 0)
			{
				cmd.CommandText = "ALTER TABLE " + formdbname + "_history ADD " + Definition(name2, type2, references, conn);
				cmd.ExecuteNonQuery();
			}

			if (Index) CreateIndex(form, formdbname, indexPrefix, indexes);
		}
		/// <summary>
		/// Create DbColumn definition string.
		/// </summary>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname">Name of table in database</param>
		/// <param name="indexPrefix">Index prefix (for Firebird only)</param>
		/// <param name="indexes">DataSaver to save indexes to</param>
		public string Create(int form, string formdbname, string indexPrefix, MultipleDataSaver indexes)
		{
			if (Index) CreateIndex(form, formdbname, indexPrefix, indexes);
			// This returns a fragment with a leading comma, meant to be appended to a column list.
			return ", " + Definition(name2, type2, references, conn);
		}
		private void CreateIndex(int form, string formdbname, string indexPrefix, MultipleDataSaver indexes)
		{
			// Indexes of form columns are named after the form and column ids on Firebird. Other
			// tables use indexPrefix plus the column name.
			if (form != 0)
			{
				CreateIndex(Id, name2, form, formdbname, indexcolumns, conn.Driver, indexes);
			}
			else
			{
				CreateIndex(name2, formdbname, indexPrefix, indexcolumns, conn.Driver, indexes);
			}
		}

		/// <summary>
		/// Create new DbColumn index.
		/// </summary>
		/// <param name="dbname"></param>
		/// <param name="formdbname"></param>
		/// <param name="indexPrefix">Index prefix</param>
		/// <param name="indexcolumns"></param>
		/// <param name="ds">DataSaver to save index to</param>
		public static void CreateIndex(string dbname, string formdbname, string indexPrefix, string indexcolumns, DbDriver driver, MultipleDataSaver ds)
		{
			indexcolumns = ParseIndexColumns(indexcolumns, driver);
			if (indexcolumns.Length > 0) indexcolumns = ", " + indexcolumns;

			switch (driver)
			{
				case DbDriver.SqlServer:
					ds.Add("CREATE INDEX " + dbname + " ON " + formdbname + " (" + dbname + indexcolumns + ")");
					break;
				case DbDriver.Firebird:
					ds.Add("CREATE INDEX " + indexPrefix + dbname + " ON " + formdbname + " (" + dbname + indexcolumns + ")");
					break;
			}
		}
		/// <summary>
		/// Create new DbColumn index.
		/// </summary>
		/// <param name="id">DbColumn id</param>
		/// <param name="dbname">DbColumn name</param>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname"></param>
		/// <param name="indexcolumns"></param>
		/// <param name="ds">DataSaver to save index to</param>
		public static void CreateIndex(int id, string dbname, int form, string formdbname, string indexcolumns, DbDriver driver, MultipleDataSaver ds)
		{
			indexcolumns = ParseIndexColumns(indexcolumns, driver);
			if (indexcolumns.Length > 0) indexcolumns = ", " + indexcolumns;

			switch (driver)
			{
				case DbDriver.SqlServer:
					// On SQL Server the index takes the column name. Rename and DeleteIndex depend
					// on this.
					ds.Add("CREATE INDEX " + dbname + " ON " + formdbname + " (" + dbname + indexcolumns + ")");
					break;
				case DbDriver.Firebird:
					// The Firebird index name "F{form}_{id}" must match the name DeleteIndex
					// drops.
					ds.Add("CREATE INDEX F" + form + "_" + id + " ON " + formdbname + " (" + dbname + indexcolumns + ")");
					break;
			}
		}
		private static string ParseIndexColumns(string value, DbDriver driver)
		{
			if (value == null) return "";
			// "+", ";" and "," are all accepted as separators, so "a+b;c" gives "a, b, c".
			string[] values = value.Replace('+', ',').Replace(';', ',').Split(',');
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = values[i].Trim();
				// A name wrapped in "#" has the markers removed; "#a#" becomes "a". A bare "##" is
				// kept as it is.
				if (values[i].Length > 2 && values[i].StartsWith("#") && values[i].EndsWith("#")) values[i] = values[i].Substring(1, values[i].Length - 2);
				if (driver == DbDriver.Firebird) values[i] = DbName.FbName(values[i]);
			}
			return string.Join(", ", values);
		}

		/// <summary>
		/// Rename DbColumn in database table.
		/// </summary>
		/// <param name="dbname">Old name of column</param>
		/// <param name="dbname2">New name of column</param>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname"></param>
		/// <param name="index">If true then rename also index on column</param>
		public static void Rename(string dbname, string dbname2, int form, string formdbname, bool index, DbDriver driver, MultipleDataSaver ds)
		{
			switch (driver)
			{
				default:
					ds.Add("sp_rename '" + formdbname + "." + dbname + "', '" + dbname2 + "', 'COLUMN'");
					if (form != 0) ds.Add("sp_rename '" + formdbname + "_history." + dbname + "', '" + dbname2 + "', 'COLUMN'");
					// The index is renamed only on SQL Server; on Firebird the index is named by
					// id and is unaffected.
					if (index) ds.Add("sp_rename '" + formdbname + "." + dbname + "', '" + dbname2 + "', 'INDEX'");
					break;
				case DbDriver.Firebird:
					ds.Add("ALTER TABLE " + formdbname + " ALTER " + dbname + " TO " + dbname2);
					if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history ALTER " + dbname + " TO " + dbname2);
					break;
			}
		}

		/// <summary>
		/// Resize DbColumn in database.
		/// </summary>
		/// <param name="id">DbColumn id</param>
		/// <param name="dbname">DbColumn name</param>
		/// <param name="form">DbTable id</param>
		/// <param name="formdbname">DbColumn table name in database</param>
		/// <param name="type">DbColumn type</param>
		/// <param name="validation">DbColumn validation</param>
		/// <param name="index">DbColumn index</param>
		/// <param name="indexcolumns">DbColumn index columns</param>
		/// <param name="length">Current DbColumn length (set to new length on success)</param>
		/// <param name="newlength">New length</param>
		/// <param name="MaxDataLengthError">Error message displayed when some of data does not fit into new column</param>
		/// <param name="conn"></param>
		public static void Resize(int id, string dbname, int form, string formdbname, string type, string validation, bool index, string indexcolumns, ref int length, int newlength, string MaxDataLengthError, DbConnection conn, MultipleDataSaver ds)
		{
			// The requested length is capped at the driver maximum, for example 5000 on SQL Server
			// becomes 4000. Time text boxes are capped at 6.
			int max = MaxLength(conn.Driver);
			if (newlength > max) newlength = max;
			if (type == "TextBox" && validation == "Time" && newlength > 6) newlength = 6;

			// An id of 0 means the column is not stored yet, so only the ref length is updated and
			// nothing is queued.
			if (id == 0)
			{
				length = newlength;
				return;
			}

			//length stays the same - only update maxlength in scolumns
			if (length == newlength || (type == "TextBox" && validation == "Time") || DbType.GetType(type, validation) != "String")
			{
				ds.Add("UPDATE scolumns SET maxlength = " + newlength + " WHERE id = " + id);
				length = newlength;
				return;
			}

			//shorten DbColumn in database
			if (newlength < length)
			{
				//check if new column is not too short for data in 'dbname'
				string strvalue;
				int len = MaxDataLength(dbname, formdbname, out strvalue, conn);
				if (newlength < len)
				{
					throw new Exception(string.Format(MaxDataLengthError, len, strvalue));
				}
			}

			// The index is dropped before the type change and recreated afterwards with the same
			// name.
			if (index) DeleteIndex(id, dbname, form, formdbname, conn.Driver, ds);
			string type2 = DbType.Get(type, validation, newlength, conn.Driver);
			switch (conn.Driver)
			{
				default:
					ds.Add("ALTER TABLE " + formdbname + " ALTER COLUMN " + dbname + " " + type2);
					if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history ALTER COLUMN " + dbname + " " + type2);
					break;
				case DbDriver.Firebird:
					//increase column size
					if (newlength > length)
					{
						ds.Add("ALTER TABLE " + formdbname + " ALTER " + dbname + " TYPE " + type2);
						if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history ALTER " + dbname + " TYPE " + type2);
					}
					else //decrease column size
					{
						// Firebird cannot shrink a column in place, so a temporary column "x" is
						// added, filled, the old column dropped and "x" renamed to the old name.
						ds.Add("ALTER TABLE " + formdbname + " ADD " + DbColumn.Definition("x", type2, null, conn));
						if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history ADD " + DbColumn.Definition("x", type2, null, conn));
						// The commit between adding "x" and filling it lets the following UPDATE
						// statements see the new column.
						ds.Add(new DbCommit());

						ds.Add("UPDATE " + formdbname + " SET x = " + dbname);
						if (form != 0) ds.Add("UPDATE " + formdbname + "_history SET x = " + dbname);

						ds.Add("ALTER TABLE " + formdbname + " DROP " + dbname);
						if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history DROP " + dbname);
						ds.Add("ALTER TABLE " + formdbname + " ALTER x TO " + dbname);
						if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history ALTER x TO " + dbname);
					}
					break;
			}
			if (index) DbColumn.CreateIndex(id, dbname, form, formdbname, indexcolumns, conn.Driver, ds);

			//update validation
			ds.Add("UPDATE scolumns SET maxlength = " + newlength + " WHERE id = " + id);
			length = newlength;
		}

		/// <summary>
		/// Convert DbColumn of type 'type' to another type.
		/// </summary>
		/// <param name="id">DbColumn id</param>
		/// <param name="dbname">DbColumn name</param>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname">Form database name</param>
		/// <param name="type">DbColumn type</param>
		/// <param name="validation">DbColumn validation</param>
		/// <param name="index">DbColumn index</param>
		/// <param name="indexcolumns">DbColumn index columns</param>
		/// <param name="maxlength">Current DbColumn length (it is set to new length on success, if type is same as type2 maxlength must be current)</param>
		/// <param name="validation2">New DbColumn validation</param>
		/// <param name="MaxDataLengthError">Error message displayed when some of data does not fit into new column</param>
		/// <param name="conn"></param>
		public static void Convert(int id, string dbname, int form, string formdbname, string type, string validation, bool index, string indexcolumns, int maxlength, string validation2, string MaxDataLengthError, DbConnection conn)
		{
			MultipleDataSaver ds = new MultipleDataSaver();
			bool alter = false;
			// True only when the old and new validations map to different column types. Only then
			// are the rows read and rewritten, and only then is a Firebird temporary column used.
			bool changeColumn = DbType.GetType(type, validation) != DbType.GetType(type, validation2);

			if (validation == "String" && validation2 == "Time")
			{
				Resize(id, dbname, form, formdbname, type, validation, index, indexcolumns, ref maxlength, 6, MaxDataLengthError, conn, ds);
				// On SQL Server the statements queued by Resize are discarded; the later ALTER
				// COLUMN with the new type performs the change instead. Only maxlength, passed by
				// ref, keeps the resized value of 6.
				if (conn.Driver == DbDriver.SqlServer) ds.Clear(); //SqlServer hack
				alter = true;
			}
			else if (validation == "Time" && validation2 == "String")
			{
				alter = true;
			}

			//read all data
			DataTable dt = null, dtHistory = null;
			if (changeColumn)
			{
				dt = Data.Get("SELECT id, " + dbname + " FROM " + formdbname, conn);
				dtHistory = Data.Get("SELECT id, " + dbname + " FROM " + formdbname + "_history", conn);
			}

			//create new column
			DbCommand cmd = new DbCommand(conn);
			cmd.Transaction = conn.BeginTransaction();
			// Any failure rolls back only the current transaction. On Firebird the columns already
			// committed before it stay in the tables.
			try
			{
				if (alter || changeColumn)
				{
					string name = dbname;
					string type2 = DbType.Get(type, validation2, 50, conn.Driver);
					bool restorable = true;
					// Firebird gets a temporary column "x" that is committed on its own so later
					// statements can use it. Values are then copied or converted into "x" before
					// the old column is replaced.
					if (changeColumn && conn.Driver == DbDriver.Firebird) //Firebird 2.0 does not allow restoring blob to varchar
					{
						name = "x";
						cmd.CommandText = "ALTER TABLE " + formdbname + " ADD " + Definition(name, type2, null, conn);
						cmd.ExecuteNonQuery();
						cmd.CommandText = "ALTER TABLE " + formdbname + "_history ADD " + Definition(name, type2, null, conn);
						cmd.ExecuteNonQuery();
						cmd.Transaction.Commit();
						cmd.Transaction = conn.BeginTransaction();
					}

					// Empty strings become NULL. Every other value goes through Parser.ToInt32, so
					// the result depends entirely on that parser.
					if (validation == "String" && validation2 == "Integer")
					{
						foreach (DataRow dr in dt.Rows)
						{
							DataSaver svr = new DataSaver(formdbname, (int)dr["id"], cmd);
							string value = dr[dbname].ToString();
							if (value.Length == 0) svr.Add(name, DBNull.Value);
							else svr.Add(name, Parser.ToInt32(value));
							svr.Execute();
						}
						foreach (DataRow dr in dtHistory.Rows)
						{
							DataSaver svr = new DataSaver(formdbname + "_history", (int)dr["id"], cmd);
							string value = dr[dbname].ToString();
							if (value.Length == 0) svr.Add(name, DBNull.Value);
							else svr.Add(name, Parser.ToInt32(value));
							svr.Execute();
						}
						// Once the values have been converted by hand, the plain column copy for
						// Firebird must be skipped, or it would overwrite them with the raw text.
						restorable = false;
					}
					else if (validation == "String" && (validation2 == "Double" || validation2 == "Currency"))
					{
						foreach (DataRow dr in dt.Rows)
						{
							DataSaver svr = new DataSaver(formdbname, (int)dr["id"], cmd);
							string value = dr[dbname].ToString();
							if (value.Length == 0) svr.Add(name, DBNull.Value);
							else svr.Add(name, Parser.ToDouble(value));
							svr.Execute();
						}
						foreach (DataRow dr in dtHistory.Rows)
						{
							DataSaver svr = new DataSaver(formdbname + "_history", (int)dr["id"], cmd);
							string value = dr[dbname].ToString();
							if (value.Length == 0) svr.Add(name, DBNull.Value);
							else svr.Add(name, Parser.ToDouble(value));
							svr.Execute();
						}
						restorable = false;
					}
					else if (validation == "String" && validation2 == "Date")
					{
						System.Globalization.CultureInfo c = new System.Globalization.CultureInfo("cs-CZ");
						foreach (DataRow dr in dt.Rows)
						{
							DataSaver svr = new DataSaver(formdbname, (int)dr["id"], cmd);
							// The current culture is tried first, then the fixed culture c. A
							// value that neither can parse becomes NULL.
							try { svr.Add(name, DateTime.Parse(dr[dbname].ToString())); }
							catch { try { svr.Add(name, DateTime.Parse(dr[dbname].ToString(), c)); } catch { svr.Add(name, DBNull.Value); } }
							svr.Execute();
						}
						foreach (DataRow dr in dtHistory.Rows)
						{
							DataSaver svr = new DataSaver(formdbname + "_history", (int)dr["id"], cmd);
							try { svr.Add(name, DateTime.Parse(dr[dbname].ToString())); }
							catch { try { svr.Add(name, DateTime.Parse(dr[dbname].ToString(), c)); } catch { svr.Add(name, DBNull.Value); } }
							svr.Execute();
						}
						restorable = false;
					}
					else if (validation == "String" && validation2 == "Time")
					{
						// maxlength here has already been set to 6 by the Resize call above.
						ds.Add("UPDATE scolumns SET maxlength = " + maxlength + " WHERE id = " + id);
					}
					else if (validation == "Time" && validation2 == "String")
					{
						// Time values are widened back to a string column of length 6, not the 50
						// used for other conversions.
						type2 = DbType.Get(type, validation2, 6, conn.Driver);
						ds.Add("UPDATE scolumns SET maxlength = 6 WHERE id = " + id);
					}
					else if (validation == "Time" && validation2 == "Integer")
					{
						foreach (DataRow dr in dt.Rows)
						{
							DataSaver svr = new DataSaver(formdbname, (int)dr["id"], cmd);
							string value = dr[dbname].ToString();
							if (value.Length == 0) svr.Add(name, DBNull.Value);
							else svr.Add(name, Parser.Time2Int(value));
							svr.Execute();
						}
						foreach (DataRow dr in dtHistory.Rows)
						{
							DataSaver svr = new DataSaver(formdbname + "_history", (int)dr["id"], cmd);
							string value = dr[dbname].ToString();
							if (value.Length == 0) svr.Add(name, DBNull.Value);
							else svr.Add(name, Parser.Time2Int(value));
							svr.Execute();
						}
						restorable = false;
					}

					//change column
					if (conn.Driver != DbDriver.Firebird)
					{
						if (index)  DbColumn.DeleteIndex(id, dbname, form, formdbname, conn.Driver, ds);
						ds.Add("ALTER TABLE " + formdbname + " ALTER COLUMN " + dbname + " " + type2);
						ds.Add("ALTER TABLE " + formdbname + "_history ALTER COLUMN " + dbname + " " + type2);
						if (index)  DbColumn.CreateIndex(id, dbname, form, formdbname, indexcolumns, conn.Driver, ds);
						// This executes the queued statements early, so the converted column
						// exists before the Date-to-String rows below are written. The later
						// Execute at the end runs ds again.
						ds.Execute(cmd);
					}
					if (validation == "Integer" || validation == "Double" || validation == "Currency" || validation == "Date")
					{
						if (validation2 == "String")
						{
							if (validation == "Date")
							{
								foreach (DataRow dr in dt.Rows)
								{
									DataSaver svr = new DataSaver(formdbname, (int)dr["id"], cmd);
									// Dates are written as "dd.MM.yyyy HH:mm" with a midnight time
									// removed, so 5 March 2020 00:00 becomes "05.03.2020". Values
									// that cannot be parsed become an empty string.
									try { svr.Add(name, DateTime.Parse(dr[dbname].ToString()).ToString("dd.MM.yyyy HH:mm").Replace(" 00:00", "")); }
									catch { svr.Add(name, ""); }
									svr.Execute();
								}
								foreach (DataRow dr in dtHistory.Rows)
								{
									DataSaver svr = new DataSaver(formdbname + "_history", (int)dr["id"], cmd);
									try { svr.Add(name, DateTime.Parse(dr[dbname].ToString()).ToString("dd.MM.yyyy HH:mm").Replace(" 00:00", "")); }
									catch { svr.Add(name, ""); }
									svr.Execute();
								}
								restorable = false;
							}
							ds.Add("UPDATE scolumns SET maxlength = 50 WHERE id = " + id);
						}
					}
					if (changeColumn)
					{
						if (conn.Driver == DbDriver.Firebird)
						{
							if (restorable)
							{
								// Only conversions that were not rewritten row by row copy the
								// values straight across.
								ds.Add("UPDATE " + formdbname + " SET " + name + " = " + dbname);
								ds.Add("UPDATE " + formdbname + "_history SET " + name + " = " + dbname);
							}
							if (index) DeleteIndex(id, dbname, form, formdbname, conn.Driver, ds);
							ds.Add("ALTER TABLE " + formdbname + " DROP " + dbname);
							ds.Add("ALTER TABLE " + formdbname + "_history DROP " + dbname);
							ds.Add("ALTER TABLE " + formdbname + " ALTER " + name + " TO " + dbname);
							ds.Add("ALTER TABLE " + formdbname + "_history ALTER " + name + " TO " + dbname);
							if (index) DbColumn.CreateIndex(id, dbname, form, formdbname, indexcolumns, conn.Driver, ds);
						}
						// Saved selections for this column are cleared, because values in the old
						// format may no longer match the new type.
						ds.Add("UPDATE susers_vfc SET selectedvalue = '', selectedvalue_mobile = '' WHERE columnid = " + id);
					}
				}
				
				//update validation
				ds.Add("UPDATE scolumns SET validation = '" + validation2 + "' WHERE id = " + id);
				ds.Execute(cmd);
				cmd.Transaction.Commit();
			}
			catch (Exception ex)
			{
				cmd.Transaction.Rollback();
				cmd.Dispose();
				throw ex;
			}
			cmd.Dispose();
			if (dt != null)
			{
				dt.Dispose();
				dt = null;
			}
			if (dtHistory != null)
			{
				dtHistory.Dispose();
				dtHistory = null;
			}
		}

		/// <summary>
		/// Convert DbColumn of type 'type' to another type.
		/// </summary>
		/// <param name="id">DbColumn id</param>
		/// <param name="dbname">DbColumn name</param>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname">Form database name</param>
		/// <param name="type">DbColumn type</param>
		/// <param name="type2">New DbColumn type</param>
		/// <param name="conn"></param>
		public static void Convert(int id, string dbname, int form, string formdbname, string type, string type2, DbConnection conn)
		{
			// Only TextArea, RichTextBox and MultiListBox to TextBox is handled. Any other pair
			// returns without changes.
			if ((type != "TextArea" && type != "RichTextBox" && type != "MultiListBox") || type2 != "TextBox") return;
			MultipleDataSaver ds = new MultipleDataSaver();

			//read data
			DataTable dt = Data.Get("SELECT id, " + dbname + " FROM " + formdbname, conn);
			DataTable dtHistory;
			if (form != 0) dtHistory = Data.Get("SELECT id, " + dbname + " FROM " + formdbname + "_history", conn);
			else dtHistory = null;

			DbCommand cmd = new DbCommand(conn);
			cmd.Transaction = conn.BeginTransaction();
			try
			{
				//add new column with 250 chars
				int length = 250;
				string name = "x";
				string validation = "String";
				string type3 = DbType.Get(type2, validation, length, conn.Driver);
				cmd.CommandText = "ALTER TABLE " + formdbname + " ADD " + DbColumn.Definition(name, type3, null, conn);
				cmd.ExecuteNonQuery();
				if (dtHistory != null)
				{
					cmd.CommandText = "ALTER TABLE " + formdbname + "_history ADD " + DbColumn.Definition(name, type3, null, conn);
					cmd.ExecuteNonQuery();
				}
				// The new column is committed before rows are written into it, as in the Firebird
				// path above.
				cmd.Transaction.Commit();
				cmd.Transaction = conn.BeginTransaction();

				//convert MultiListBox ascii-9 separator to ;
				foreach (DataRow dr in dt.Rows)
				{
					string value = dr[dbname].ToString();
					// Character 9 (tab) separates MultiListBox items; in the single-line text it
					// becomes ";".
					if (type == "MultiListBox") value = value.Replace(System.Convert.ToChar(9), ';');

					DataSaver svr = new DataSaver(formdbname, (int)dr["id"], cmd);
					svr.Add(name, Parser.Substring(value, length));
					svr.Execute();
				}
				if (dtHistory != null)
				{
					foreach (DataRow dr in dtHistory.Rows)
					{
						string value = dr[dbname].ToString();
						if (type == "MultiListBox") value = value.Replace(System.Convert.ToChar(9), ';');

						DataSaver svr = new DataSaver(formdbname + "_history", (int)dr["id"], cmd);
						svr.Add(name, Parser.Substring(value, length));
						svr.Execute();
					}
				}

				//delete, rename old column
				Delete(id, dbname, form, formdbname, false, conn.Driver, ds);
				Rename(name, dbname, form, formdbname, false, conn.Driver, ds);

				// The metadata update is skipped for id 0, which has no scolumns row.
				if (id != 0) ds.Add("UPDATE scolumns SET type = '" + type2 + "', validation = '" + validation + "', maxlength = " + length + ", indexcolumn = 'False', indexcolumns = '' WHERE id = " + id);
				ds.Execute(cmd);
				cmd.Transaction.Commit();
			}
			catch (Exception ex)
			{
				cmd.Transaction.Rollback();
				cmd.Dispose();
				throw ex;
			}
			cmd.Dispose();
			if (dt != null)
			{
				dt.Dispose();
				dt = null;
			}
			if (dtHistory != null)
			{
				dtHistory.Dispose();
				dtHistory = null;
			}
		}

		/// <summary>
		/// Delete DbColumn index.
		/// </summary>
		/// <param name="id">DbColumn id</param>
		/// <param name="dbname">DbColumn name</param>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname">Form database name</param>
		/// <param name="ds">DataSaver to save delete to</param>
		public static void DeleteIndex(int id, string dbname, int form, string formdbname, DbDriver driver, MultipleDataSaver ds)
		{
			switch (driver)
			{
				case DbDriver.SqlServer:
					// The DROP INDEX form "table.index" relies on the index being named after the
					// column.
					ds.Add("DROP INDEX " + formdbname + "." + dbname);
					break;
				case DbDriver.Firebird:
					ds.Add("DROP INDEX F" + form + "_" + id);
					break;
			}
		}
		/// <summary>
		/// Delete DbColumn from DbTable.
		/// </summary>
		/// <param name="id">DbColumn id</param>
		/// <param name="dbname">DbColumn name</param>
		/// <param name="form">Id of form</param>
		/// <param name="formdbname">Form database name</param>
		/// <param name="index">If true then delete also index</param>
		/// <param name="ds">DataSaver to save delete to</param>
		public static void Delete(int id, string dbname, int form, string formdbname, bool index, DbDriver driver, MultipleDataSaver ds)
		{
			// The index is dropped only when id, form and index are all set, since otherwise its
			// name cannot be built.
			if (id != 0 && form != 0 && index) DeleteIndex(id, dbname, form, formdbname, driver, ds);

			switch (driver)
			{
				default:
					ds.Add("ALTER TABLE " + formdbname + " DROP COLUMN " + dbname);
					if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history DROP COLUMN " + dbname);
					break;
				case DbDriver.Firebird:
					ds.Add("ALTER TABLE " + formdbname + " DROP " + dbname);
					if (form != 0) ds.Add("ALTER TABLE " + formdbname + "_history DROP " + dbname);
					break;
			}
		}
	}
}
