/*
 * Opens a SqlClient or Firebird data reader from a DbCommand and forwards reads and field access
 * to the backend that the command's driver selects. The constructor executes the command and
 * records the start time. Read counts the rows it advances to. Close uses that count and the
 * elapsed time: it stores the duration on the connection and, when a log path is set, logs the
 * command text, the duration and the row count. For Firebird, names are adapted in both
 * directions: the string indexer maps the name through DbName.FbName, and GetName strips a
 * trailing double underscore.
 */
namespace DravaTor
{
    using System;

    public class DbDataReader
    {
        /// <summary>
        /// Raised only when Read returns true, so a query that returns no rows is logged with 0.
        /// </summary>
        private int n;
        private DbCommand cmd;
        private System.Data.SqlClient.SqlDataReader dr;
        private FirebirdSql.Data.FirebirdClient.FbDataReader dr3;
        /// <summary>
        /// Taken before ExecuteReader, so the stored duration covers executing the command as well
        /// as reading.
        /// </summary>
        private DateTime t0;

        public DbDataReader(DbCommand cmd)
        {
            this.n = 0;
            this.cmd = cmd;
            this.t0 = DateTime.Now;
            // Any driver that is not Firebird uses SqlClient, which matches the default branch in
            // DbDataAdapter.
            if (cmd.Driver != DbDriver.Firebird)
            {
                this.dr = cmd.SqlCommand.ExecuteReader();
            }
            else
            {
                this.dr3 = cmd.FbCommand.ExecuteReader();
            }
        }

        public void Close()
        {
            if (this.cmd.Driver != DbDriver.Firebird)
            {
                this.dr.Close();
            }
            else
            {
                this.dr3.Close();
            }
            // Measured from construction to Close, so time the caller spends between reads is
            // included.
            this.cmd.Connection.lastQueryDuration = DateTime.Now - this.t0;
            if (this.cmd.Connection.logPath != null)
            {
                this.cmd.Connection.Log(this.cmd.CommandText, this.cmd.Connection.lastQueryDuration, this.n);
            }
        }

        public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            if (this.cmd.Driver != DbDriver.Firebird)
            {
                return this.dr.GetBytes(i, dataIndex, buffer, bufferIndex, length);
            }
            return this.dr3.GetBytes(i, dataIndex, buffer, bufferIndex, length);
        }

        public int GetValues(object[] values)
        {
            if (this.cmd.Driver != DbDriver.Firebird)
            {
                return this.dr.GetValues(values);
            }
            return this.dr3.GetValues(values);
        }

        public bool Read()
        {
            if (this.cmd.Driver != DbDriver.Firebird)
            {
                bool read = this.dr.Read();
                if (read)
                {
                    this.n++;
                }
                return read;
            }
            bool read3 = this.dr3.Read();
            if (read3)
            {
                this.n++;
            }
            return read3;
        }

        public int FieldCount
        {
            get
            {
                if (this.cmd.Driver != DbDriver.Firebird)
                {
                    return this.dr.FieldCount;
                }
                return this.dr3.FieldCount;
            }
        }

        public object this[int i]
        {
            get
            {
                if (this.cmd.Driver != DbDriver.Firebird)
                {
                    return this.dr[i];
                }
                return this.dr3[i];
            }
        }

        /// <summary>
        /// Gives code in the same assembly the raw Firebird reader. It is null when the command's
        /// driver is not Firebird.
        /// </summary>
        internal FirebirdSql.Data.FirebirdClient.FbDataReader FbDataReader
        {
            get
            {
                return this.dr3;
            }
        }

        public object this[string name]
        {
            get
            {
                if (this.cmd.Driver != DbDriver.Firebird)
                {
                    return this.dr[name];
                }
                // The name goes through DbName.FbName before the lookup, so the caller passes the
                // same plain name on both drivers.
                return this.dr3[DbName.FbName(name)];
            }
        }

        public string GetName(int i)
        {
            if (this.cmd.Driver != DbDriver.Firebird)
            {
                return this.dr.GetName(i);
            }
            // Unlike DbDataAdapter, case is kept here: "NAME__" comes back as "NAME". Only one
            // trailing "__" is removed.
            string name = this.dr3.GetName(i);
            if (name.EndsWith("__"))
            {
                name = name.Substring(0, name.Length - "__".Length);
            }
            return name;
        }

        public Type GetFieldType(int i)
        {
            if (this.cmd.Driver != DbDriver.Firebird)
            {
                return this.dr.GetFieldType(i);
            }
            return this.dr3.GetFieldType(i);
        }

        /// <summary>
        /// Null when the command's driver is Firebird.
        /// </summary>
        internal System.Data.SqlClient.SqlDataReader SqlDataReader
        {
            get
            {
                return this.dr;
            }
        }
    }
}
