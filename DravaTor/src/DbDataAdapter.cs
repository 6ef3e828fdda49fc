/*
 * Wraps either a SQL Server or a Firebird data adapter behind one type, picking the backend from
 * the driver of the connection or command it is built from. Only one of the two inner adapters is
 * ever created, and every later call switches on the stored driver to reach it. After each
 * Firebird fill, a renaming pass lowers column names and strips one trailing double underscore, so
 * filled tables come out named the same way on both drivers.
 */
namespace DravaTor
{
    using System;
    using System.Data;

    public class DbDataAdapter
    {
        /// <summary>
        /// Fixed at construction and decides which of da and da3 is set. Every driver value other
        /// than Firebird goes to the SqlClient adapter.
        /// </summary>
        private DbDriver driver;
        private System.Data.SqlClient.SqlDataAdapter da;
        private FirebirdSql.Data.FirebirdClient.FbDataAdapter da3;

        public DbDataAdapter(string selectCommandText, DbConnection selectConnection)
        {
            this.driver = selectConnection.Driver;
            switch (this.driver)
            {
                case DbDriver.Firebird:
                    // On Firebird the text passes through DbName.FbCommand first, while the SQL
                    // Server path uses it unchanged.
                    this.da3 = new FirebirdSql.Data.FirebirdClient.FbDataAdapter(DbName.FbCommand(selectCommandText), selectConnection.FbConnection);
                    break;

                default:
                    this.da = new System.Data.SqlClient.SqlDataAdapter(selectCommandText, selectConnection.SqlConnection);
                    break;
            }
        }

        public DbDataAdapter(DbCommand cmd)
        {
            this.driver = cmd.Driver;
            switch (this.driver)
            {
                case DbDriver.Firebird:
                    this.da3 = new FirebirdSql.Data.FirebirdClient.FbDataAdapter(cmd.FbCommand);
                    break;

                default:
                    this.da = new System.Data.SqlClient.SqlDataAdapter(cmd.SqlCommand);
                    break;
            }
        }

        /// <summary>
        /// Write-only. On Firebird setting it does nothing, and on SQL Server it applies only to
        /// the select command.
        /// </summary>
        public int CommandTimeout
        {
            set
            {
                switch (this.driver)
                {
                    case DbDriver.Firebird:
                        break;

                    default:
                        this.da.SelectCommand.CommandTimeout = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Releases the adapter that matches the driver and nulls the field, so the instance is not
        /// usable after this call.
        /// </summary>
        public void Dispose()
        {
            switch (this.driver)
            {
                case DbDriver.Firebird:
                    this.da3.Dispose();
                    this.da3 = null;
                    break;

                default:
                    this.da.Dispose();
                    this.da = null;
                    break;
            }
        }

        public int Fill(DataSet dataSet)
        {
            switch (this.driver)
            {
                case DbDriver.Firebird:
                {
                    // The row count is taken before the renaming pass, which does not change it.
                    int rows = this.da3.Fill(dataSet);
                    // Every table in the set is renamed, including tables that were already there
                    // before this fill.
                    foreach (DataTable table in dataSet.Tables)
                    {
                        FbDataTable(table);
                    }
                    return rows;
                }
            }
            // The switch has no default branch, so every driver other than Firebird falls through
            // to here.
            return this.da.Fill(dataSet);
        }

        public int Fill(DataTable dataTable)
        {
            switch (this.driver)
            {
                case DbDriver.Firebird:
                {
                    int rows = this.da3.Fill(dataTable);
                    FbDataTable(dataTable);
                    return rows;
                }
            }
            return this.da.Fill(dataTable);
        }

        public int Fill(DataSet dataSet, string srcTable)
        {
            switch (this.driver)
            {
                case DbDriver.Firebird:
                {
                    int rows = this.da3.Fill(dataSet, srcTable);
                    foreach (DataTable table in dataSet.Tables)
                    {
                        FbDataTable(table);
                    }
                    return rows;
                }
            }
            return this.da.Fill(dataSet, srcTable);
        }

        public int Fill(DataSet dataSet, int startRecord, int maxRecords, string srcTable)
        {
            switch (this.driver)
            {
                case DbDriver.Firebird:
                {
                    // startRecord and maxRecords go straight to the Firebird adapter, and renaming
                    // still covers every table in the set.
                    int rows = this.da3.Fill(dataSet, startRecord, maxRecords, srcTable);
                    foreach (DataTable table in dataSet.Tables)
                    {
                        FbDataTable(table);
                    }
                    return rows;
                }
            }
            return this.da.Fill(dataSet, startRecord, maxRecords, srcTable);
        }

        /// <summary>
        /// Worked examples: "NAME__" becomes "name", "ORDER_ID" becomes "order_id", and "A____"
        /// loses only one suffix, giving "a__".
        /// </summary>
        internal static void FbDataTable(DataTable value)
        {
            foreach (DataColumn column in value.Columns)
            {
                if (column.ColumnName.EndsWith("__"))
                {
                    column.ColumnName = column.ColumnName.Substring(0, column.ColumnName.Length - "__".Length).ToLower();
                }
                else
                {
                    column.ColumnName = column.ColumnName.ToLower();
                }
            }
        }
    }
}
