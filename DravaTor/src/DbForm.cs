/*
 * Describes a form's table by id, name, index number, pid-index mode and columns, and builds the
 * DDL to create, drop, rename or extend it on Firebird or SQL Server. The first Create runs
 * statements directly on a command for a single table. The second Create only queues statements
 * into a MultipleDataSaver for a main table and a _history table with fixed bookkeeping columns,
 * and the column statements go after the table statements. Firebird tables have no identity
 * column, so each gets a generator seeded to a maximum id. Rename uses sp_rename on SQL Server. On
 * Firebird it reads the data, drops and recreates the tables under the new name, and queues every
 * row for reinsertion.
 */
namespace DravaTor
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Text;

    public class DbForm
    {
        public int Id;
        /// <summary>
        /// Builds the column prefix passed to DbColumn.Create, for example 3 gives "A3_".
        /// </summary>
        public int Index;
        /// <summary>
        /// 0 means no pid index, 1 an index on pid, and 2 an index on (pform, pid). See
        /// CreateIndex_PID.
        /// </summary>
        public int IndexPID;
        public string Name;
        public DbColumn[] Columns;
        private DbConnection conn;
        /// <summary>
        /// Loaded by the instance Exists on its first success and reused afterwards. CreateColumns
        /// reads it to find existing columns.
        /// </summary>
        private DbRow row;

        public DbForm(int id, string name, int index, DbColumn[] columns, DbConnection conn)
        {
            this.Id = id;
            this.Name = name;
            this.Index = index;
            this.IndexPID = 0;
            this.Columns = columns;
            this.conn = conn;
        }

        public DbForm(int id, string name, ArrayList columns, int indexpid, DbConnection conn)
        {
            this.Id = id;
            this.Name = name;
            this.Index = 0;
            this.IndexPID = indexpid;
            // A null list leaves Columns null, and both Create methods and CreateColumns then add
            // no extra columns.
            if (columns != null)
            {
                this.Columns = new DbColumn[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    this.Columns[i] = (DbColumn) columns[i];
                }
            }
            this.conn = conn;
        }

        /// <summary>
        /// Column definitions are built first so their text can follow the id column inside CREATE
        /// TABLE. Anything a column queues into ds runs only after the table exists.
        /// </summary>
        public void Create(int maxgen, DbCommand cmd)
        {
            MultipleDataSaver ds = new MultipleDataSaver();
            StringBuilder builder = new StringBuilder();
            if (this.Columns != null)
            {
                foreach (DbColumn column in this.Columns)
                {
                    builder.Append(column.Create(0, this.Name, "A" + this.Index + "_", ds));
                }
            }
            switch (this.conn.Driver)
            {
                case DbDriver.Firebird:
                    cmd.CommandText = "CREATE GENERATOR " + this.Name + "_GEN";
                    cmd.ExecuteNonQuery();
                    // Seeding the generator with maxgen lets new ids continue after the highest
                    // existing one.
                    cmd.CommandText = "SET GENERATOR " + this.Name + "_GEN TO " + maxgen;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE TABLE " + this.Name + " (id int NOT NULL PRIMARY KEY" + builder.ToString() + ")";
                    cmd.ExecuteNonQuery();
                    break;

                default:
                    cmd.CommandText = "CREATE TABLE " + this.Name + " (id int NOT NULL IDENTITY (1, 1) PRIMARY KEY NONCLUSTERED" + builder.ToString() + ") ON [PRIMARY]";
                    cmd.ExecuteNonQuery();
                    break;
            }
            ds.Execute(cmd);
        }

        /// <summary>
        /// Executes nothing: the caller runs the returned saver. It holds generators, tables and
        /// indexes first, then the column statements from ds2.
        /// </summary>
        public MultipleDataSaver Create(int maxgen, int maxgen2)
        {
            MultipleDataSaver ds = new MultipleDataSaver();
            MultipleDataSaver ds2 = new MultipleDataSaver();
            StringBuilder builder = new StringBuilder();
            if (this.Columns != null)
            {
                foreach (DbColumn column in this.Columns)
                {
                    builder.Append(column.Create(this.Id, this.Name, null, ds2));
                }
            }
            switch (this.conn.Driver)
            {
                case DbDriver.Firebird:
                    ds.Add("CREATE GENERATOR " + this.Name + "_GEN");
                    ds.Add("SET GENERATOR " + this.Name + "_GEN TO " + maxgen);
                    ds.Add("CREATE TABLE " + this.Name + " (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL" + builder.ToString() + ")");
                    ds.Add("CREATE GENERATOR " + this.Name + "_history_GEN");
                    ds.Add("SET GENERATOR " + this.Name + "_history_GEN TO " + maxgen2);
                    // Only the history userid column goes through DbColumn.Definition. The SQL
                    // Server branch writes it inline as nvarchar(50).
                    ds.Add("CREATE TABLE " + this.Name + "_history (id int NOT NULL PRIMARY KEY, date timestamp, " + DbColumn.Definition("userid", "varchar(50)", "", this.conn) + ", changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL" + builder.ToString() + ")");
                    CreateIndex_PID(this.Id, this.Name, this.IndexPID, this.conn.Driver, ds);
                    // Firebird index names are unique per database, so they embed the form id
                    // (form 5 gives H5_chid). SQL Server scopes names per table, so "pid" and
                    // "changedid" repeat across tables.
                    ds.Add("CREATE INDEX H" + this.Id + "_chid ON " + this.Name + "_history (changedid)");
                    break;

                default:
                    ds.Add("CREATE TABLE " + this.Name + " (id int NOT NULL IDENTITY (1, 1) PRIMARY KEY NONCLUSTERED, system varchar(10) NULL, pform int NULL, pid int NULL, userid int NULL, id2 int NULL, pid2 int NULL" + builder.ToString() + ") ON [PRIMARY]");
                    ds.Add("CREATE TABLE " + this.Name + "_history (id int NOT NULL IDENTITY (1, 1) PRIMARY KEY NONCLUSTERED, date datetime, userid nvarchar(50) NULL, changedid int NULL, pform int NULL, pid int NULL, userid2 int NULL, created varchar(1) NULL, deleted varchar(1) NULL" + builder.ToString() + ") ON [PRIMARY]");
                    CreateIndex_PID(this.Id, this.Name, this.IndexPID, this.conn.Driver, ds);
                    ds.Add("CREATE INDEX changedid ON " + this.Name + "_history (changedid)");
                    break;
            }
            // Appended after the table statements so column-level statements run once both tables
            // exist.
            ds2.CopyTo(ds);
            return ds;
        }

        /// <summary>
        /// Runs only when Exists loads the table. Columns already in the loaded row are skipped and
        /// only new ones are added, each with the given prefix plus Index. A missing table or null
        /// Columns does nothing.
        /// </summary>
        public void CreateColumns(string prefix, DbCommand cmd)
        {
            if ((this.Columns != null) && this.Exists(cmd))
            {
                MultipleDataSaver ds = new MultipleDataSaver();
                foreach (DbColumn column in this.Columns)
                {
                    if (!this.row.Contains(column.Name))
                    {
                        column.Create(0, this.Name, prefix + this.Index + "_", cmd, ds);
                    }
                }
                ds.Execute(cmd);
            }
        }

        public static void CreateIndex_PID(int id, string dbname, int indexpid, DbDriver driver, MultipleDataSaver ds)
        {
            switch (driver)
            {
                case DbDriver.Firebird:
                    if (indexpid == 1)
                    {
                        ds.Add("CREATE INDEX F" + id + "_pid ON " + dbname + " (pid)");
                    }
                    else if (indexpid == 2)
                    {
                        ds.Add("CREATE INDEX F" + id + "_pid ON " + dbname + " (pform, pid)");
                    }
                    break;

                default:
                    if (indexpid == 1)
                    {
                        ds.Add("CREATE INDEX pid ON " + dbname + " (pid)");
                    }
                    else if (indexpid == 2)
                    {
                        ds.Add("CREATE INDEX pid ON " + dbname + " (pform, pid)");
                    }
                    break;
            }
        }

        public static void Delete(int id, string dbname, int indexpid, bool renametableprocess, DbDriver driver, MultipleDataSaver ds)
        {
            if (driver == DbDriver.Firebird)
            {
                // On Firebird the pid index and the history changedid index are dropped explicitly
                // only during a rename. The pid index also needs a nonzero indexpid.
                if (renametableprocess && (indexpid != 0))
                {
                    DeleteIndex_PID(id, dbname, driver, ds);
                }
                ds.Add("DROP GENERATOR " + dbname + "_GEN");
            }
            ds.Add("DROP TABLE " + dbname);
            if (driver == DbDriver.Firebird)
            {
                if (renametableprocess)
                {
                    ds.Add("DROP INDEX H" + id + "_chid");
                }
                ds.Add("DROP GENERATOR " + dbname + "_history_GEN");
            }
            ds.Add("DROP TABLE " + dbname + "_history");
        }

        public static void DeleteIndex_PID(int id, string dbname, DbDriver driver, MultipleDataSaver ds)
        {
            switch (driver)
            {
                case DbDriver.Firebird:
                    ds.Add("DROP INDEX F" + id + "_pid");
                    break;

                default:
                    ds.Add("DROP INDEX " + dbname + ".pid");
                    break;
            }
        }

        /// <summary>
        /// Once row is loaded, later calls return true without querying. A failed load leaves row
        /// null, so the next call tries again.
        /// </summary>
        public bool Exists(DbCommand cmd)
        {
            try
            {
                if (this.row == null)
                {
                    this.row = new DbRow("SELECT * FROM " + this.Name, cmd.Connection);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool Exists(string dbname, DbCommand cmd)
        {
            try
            {
                // WHERE 0=1 returns no rows, so only whether the statement runs matters. Any
                // exception, including a connection error, reads as the table not existing.
                cmd.CommandText = "SELECT '' FROM " + dbname + " WHERE 0=1";
                DbDataReader reader = cmd.ExecuteReader();
                reader.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: if "orders" exists, "orders0", "orders1" and so on are tried in turn. The
        /// suffix is added after truncation.
        /// </summary>
        public static string UniqueName(string name, bool isdbname, DbCommand cmd)
        {
            name = DbName.Truncate_Form(isdbname ? name : DbName.Create(name, true), cmd.Driver);
            string uniqueName = name;
            int suffix = 0;
            while (Exists(uniqueName, cmd))
            {
                uniqueName = name + suffix;
                suffix++;
            }
            return uniqueName;
        }

        /// <summary>
        /// A null or empty table gives 0. Each row's id must be a boxed int, or the cast throws.
        /// </summary>
        public static int MaxGen(DataTable data)
        {
            int max = 0;
            if (data != null)
            {
                foreach (DataRow row in data.Rows)
                {
                    int id = (int) row["id"];
                    if (id > max)
                    {
                        max = id;
                    }
                }
            }
            return max;
        }

        /// <summary>
        /// Does nothing when id is 0 or the names match. Otherwise, after queueing, the caller's
        /// dbname is set to dbname2 on both drivers.
        /// </summary>
        public static void Rename(int id, ref string dbname, string dbname2, int indexpid, DbConnection conn, MultipleDataSaver ds)
        {
            if ((id != 0) && (dbname != dbname2))
            {
                switch (conn.Driver)
                {
                    case DbDriver.Firebird:
                    {
                        ArrayList columns = new ArrayList();
                        // The three reads run now, while the drops, creates and inserts are only
                        // queued in ds for later.
                        DataTable table = Data.Get("SELECT * FROM " + dbname + " ORDER BY id", conn);
                        DataTable table2 = Data.Get("SELECT * FROM " + dbname + "_history ORDER BY id", conn);
                        DataTable table3 = Data.Get("SELECT scolumns.id AS id, scolumns.dbname AS dbname, scolumns.type AS type, scolumns.validation AS validation, scolumns.maxlength AS maxlength, scolumns.indexcolumn AS indexcolumn, scolumns.indexcolumns AS indexcolumns, stables.dbname AS formdbname FROM scolumns INNER JOIN stables ON scolumns.form = stables.id WHERE scolumns.form = " + id, conn);
                        foreach (DataRow row in table3.Rows)
                        {
                            // Columns whose type maps to an empty string are neither recreated nor
                            // have their index dropped.
                            string dbtype = DbType.Get(row["type"].ToString(), row["validation"].ToString(), Parser.ToInt32(row["maxlength"]), conn.Driver);
                            if (dbtype.Length != 0)
                            {
                                bool indexColumn = Parser.ToBool(row["indexcolumn"]);
                                if (indexColumn)
                                {
                                    // Column indexes are queued for dropping before the tables
                                    // they belong to.
                                    DbColumn.DeleteIndex((int) row["id"], row["dbname"].ToString(), id, row["formdbname"].ToString(), conn.Driver, ds);
                                }
                                columns.Add(new DbColumn((int) row["id"], row["dbname"].ToString(), dbtype, indexColumn, row["indexcolumns"].ToString(), null, conn));
                            }
                        }
                        Delete(id, dbname, indexpid, true, conn.Driver, ds);
                        // Both generators are seeded from the old tables' highest ids, so new rows
                        // continue after the copied ones.
                        new DbForm(id, dbname2, columns, indexpid, conn).Create(MaxGen(table), MaxGen(table2)).CopyTo(ds);
                        // The queued commit separates the schema statements from the row inserts
                        // that follow.
                        ds.Add(new DbCommit());
                        foreach (DataRow row2 in table.Rows)
                        {
                            DataSaver ds2 = new DataSaver(dbname2, 0, null);
                            // The id is set explicitly so each copied row keeps its old id under
                            // the new table.
                            ds2.Add("id", row2["id"]);
                            ds2.Add(row2);
                            ds.Add(ds2);
                        }
                        foreach (DataRow row3 in table2.Rows)
                        {
                            DataSaver ds3 = new DataSaver(dbname2 + "_history", 0, null);
                            ds3.Add("id", row3["id"]);
                            ds3.Add(row3);
                            ds.Add(ds3);
                        }
                        table.Dispose();
                        table = null;
                        table2.Dispose();
                        table2 = null;
                        table3.Dispose();
                        table3 = null;
                        break;
                    }

                    default:
                        // sp_rename renames in place, so the data and identity values stay as they
                        // are.
                        ds.Add("sp_rename '" + dbname + "', '" + dbname2 + "'");
                        ds.Add("sp_rename '" + dbname + "_history', '" + dbname2 + "_history'");
                        break;
                }
                dbname = dbname2;
            }
        }

        public static void Rename(string dbname, string dbname2, int indexpid, DbConnection conn)
        {
            DbCommand cmd = new DbCommand(conn);
            try
            {
                if (Exists(dbname, cmd))
                {
                    // A form id of 0 means no stables entry matches, and nothing is changed.
                    int formId = Data.FormId(dbname, conn);
                    if (formId != 0)
                    {
                        // The stables entry is updated immediately on cmd, outside the saver that
                        // later runs the queued rename.
                        cmd.CommandText = "UPDATE stables SET dbname = " + ParserSql.ToString(dbname2) + " WHERE id = " + formId;
                        cmd.ExecuteNonQuery();
                        MultipleDataSaver ds = new MultipleDataSaver();
                        Rename(formId, ref dbname, dbname2, indexpid, conn, ds);
                        // The queued DbCommit needs the transaction that Execute(conn) opens.
                        ds.Execute(conn);
                    }
                }
            }
            finally
            {
                cmd.Dispose();
            }
        }
    }
}
