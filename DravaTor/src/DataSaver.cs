/*
 * Collects column name/value pairs in two parallel lists and writes them to one table as a single
 * parameterized INSERT when id is 0, or as an UPDATE of the row with that id, and returns the
 * row's id. Execute is the entry point: it picks INSERT or UPDATE to build the command text, binds
 * each value as a parameter named "@" plus its column name, and runs the command. On non-Firebird
 * drivers the new id comes back through an @identity output parameter. On Firebird, INSERT draws
 * the id from a generator named after the table before it builds the statement. With
 * createIfNotExists and a nonzero id, a row holding only that id is inserted first so that the
 * UPDATE has a target.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;

namespace DravaTor
{
	public class DataSaver
	{
		string formdbname;
		/// <summary>
		/// Zero makes Execute insert; any other value makes it update the row with this id. After
		/// an insert it holds the new id, which Execute returns.
		/// </summary>
		int id;
		DbCommand cmd;
		bool createIfNotExists = false;
		/// <summary>
		/// dbnames and values are parallel, so index i of one belongs to index i of the other; Add
		/// and Clear keep them in step.
		/// </summary>
		ArrayList dbnames = new ArrayList();
		ArrayList values = new ArrayList();

		public DataSaver(string formdbname, int id, DbCommand cmd)
		{
			this.formdbname = formdbname;
			this.id = id;
			this.cmd = cmd;
		}

		public DataSaver(string formdbname, int id, bool createIfNotExists, DbCommand cmd)
		{
			this.formdbname = formdbname;
			this.id = id;
			this.cmd = cmd;
			this.createIfNotExists = createIfNotExists;
		}

		public DataSaver(string formdbname, int id, DbCommand cmd, params object[] parameters)
		{
			this.formdbname = formdbname;
			this.id = id;
			this.cmd = cmd;
			AddParameters(parameters);
		}

		public DataSaver(string formdbname, int id, bool createIfNotExists, DbCommand cmd, params object[] parameters)
		{
			this.formdbname = formdbname;
			this.id = id;
			this.cmd = cmd;
			this.createIfNotExists = createIfNotExists;
			AddParameters(parameters);
		}

		/// <summary>
		/// Reads the array as alternating name, value pairs: ("a", 1, "b", 2) adds columns a=1 and
		/// b=2. An array of odd length adds nothing.
		/// </summary>
		private void AddParameters(params object[] parameters)
		{
			if (parameters.Length > 0) {
				if (parameters.Length % 2 == 0) {
					for (int i = 0; i < parameters.Length; i += 2) {
						this.Add(parameters[i].ToString(), parameters[i + 1]);
					}
				}
			}
		}

		public DbCommand DbCommand
		{
			get
			{
				return cmd;
			}

			set
			{
				cmd = value;
			}
		}

		public string DbName(int index)
		{
			return dbnames[index].ToString();
		}

		public object Value(int index)
		{
			return values[index];
		}

		public int Count
		{
			get
			{
				return values.Count;
			}
		}

		public bool Empty
		{
			get
			{
				return (values.Count == 0);
			}
		}

		public void Add(string dbname, object value)
		{
			dbnames.Add(dbname);
			values.Add(value);
		}

		public void Add(DataRow row)
		{
			// Starts at index 1, so the row's first column is never added; every other column is
			// added under its column name.
			for(int i = 1; i < row.Table.Columns.Count; i++) {
				Add(row.Table.Columns[i].ColumnName, row[i]);
			}
		}

		public void Clear()
		{
			dbnames.Clear();
			values.Clear();
		}

		/// <summary>
		/// Only builds cmd.CommandText; Execute binds the parameters and runs it. On Firebird,
		/// unless the caller supplied an "id" column, the id comes from the table's generator and
		/// is written as a literal first column.
		/// </summary>
		private void INSERT()
		{
			bool getNewID = (cmd.Driver == DbDriver.Firebird);

			if (getNewID)
				foreach (string str in dbnames) {
					if (str == "id") {
						getNewID = false;
						break;
					}
			}

			if (getNewID) {
				cmd.CommandText = "SELECT GEN_ID(" + formdbname + "_GEN, 1) FROM RDB$DATABASE";
				id = cmd.ExecuteScalar2();
				// A generator result of 0 is stored as 1, so the row never gets id 0.
				if (id == 0) {
					id = 1;
				}
			}

			StringBuilder s = new StringBuilder();

			s.Append("INSERT INTO ");
			s.Append(formdbname);
			s.Append(" (");

			// n counts the columns already written, so a comma goes before every column except the
			// first, whether or not the generated id leads the list.
			int n = 0;

			if (getNewID) {
				s.Append("id");
				n++;
			}

			for(int i = 0; i < dbnames.Count; i++) {
				if (n > 0) {
					s.Append(", ");
				}
				s.Append(dbnames[i]);
				n++;
			}

			s.Append(") VALUES (");

			n = 0;

			if (getNewID) {
				s.Append(id);
				n++;
			}

			for(int i = 0; i < dbnames.Count; i++) {
				if (n > 0) {
					s.Append(", ");
				}
				DbDriver d = cmd.Driver;
				if (d == DbDriver.Firebird) {
					s.Append("@");
				} else {
					s.Append("@");
				}
				s.Append(dbnames[i]);
				n++;
			}

			s.Append(")");

			DbDriver dd = cmd.Driver;
			if (dd != DbDriver.Firebird) {
				// Appended to the same batch so that the identity of this insert, not of one made by a
				// trigger, is read straight after it on the same command.
				s.Append(" SET @identity = SCOPE_IDENTITY()");
			}

			cmd.CommandText = s.ToString();
		}

		/// <summary>
		/// Sets every collected column from its same-named parameter, for the single row whose id
		/// is held in the id field.
		/// </summary>
		private void UPDATE()
		{
			StringBuilder s = new StringBuilder();

			for(int i = 0; i < dbnames.Count; i++) {
				if (i > 0) {
					s.Append(", ");
				}
				s.Append(dbnames[i]);
				s.Append(" = ");
				DbDriver d = cmd.Driver;
				if (d == DbDriver.Firebird) {
					s.Append("@");
				} else {
					s.Append("@");
				}
				s.Append(dbnames[i]);
			}

			cmd.CommandText = "UPDATE " + formdbname + " SET " + s.ToString() + " WHERE id = " + id;
		}

		public int Execute()
		{
			if (id != 0) {
				// Inserts a row holding only the id, so the UPDATE below has a row to change. A
				// failure is swallowed only when the row already exists.
				if (createIfNotExists) {
					// The identity setting is turned on for the explicit-id insert and back off
					// afterwards, even when the insert fails, because the exception is captured
					// here rather than allowed to escape. The COUNT check then rethrows only if
					// the row is still missing.
					cmd.SetIdentity(formdbname, true);
					Exception error = null;
					try {
						cmd.CommandText = "INSERT INTO " + formdbname + " (id) VALUES (" + id + ")";
						cmd.ExecuteNonQuery();
					} catch (Exception ex) { error = ex; }
					cmd.SetIdentity(formdbname, false);
					if (error != null) {
						cmd.CommandText = "SELECT COUNT(*) FROM " + formdbname + " WHERE id = " + id;
						if (cmd.ExecuteScalar2() == 0) throw error;
					}
				}
			}

			// Clearing the parameters here drops any left on the caller's command; the same clear
			// after the write leaves the command empty for the next user.
			cmd.ClearParameters();

			DbDriver d = cmd.Driver;
			if (d != DbDriver.Firebird) {
				if (id == 0) {
					INSERT();
					// The output parameter is added after INSERT builds its text and before the
					// values are bound. It receives the value set by the SET @identity clause.
					cmd.SqlCommand.Parameters.Add("@identity", System.Data.SqlDbType.Int).Direction = ParameterDirection.Output;
				} else {
					UPDATE();
				}

				// With no values the command never runs, so on this branch a new record is not
				// inserted and Execute returns 0.
				if (values.Count > 0) {
					cmd.CommandTimeout = 0;
					for(int i = 0; i < values.Count; i++) {
						cmd.AddParameter("@" + dbnames[i], values[i]);
					}
					cmd.ExecuteNonQuery();
					if (id == 0) {
						id = (int)cmd.SqlCommand.Parameters["@identity"].Value;
					}
				}
			} else {
				// This branch adds no output parameter; if INSERT drew an id from the generator,
				// it has already stored it in the id field.
				if (id == 0) {
					INSERT();
				} else {
					UPDATE();
				}

				if (values.Count > 0) {
					cmd.CommandTimeout = 0;
					for(int i = 0; i < values.Count; i++) {
						cmd.AddParameter("@" + dbnames[i], values[i]);
					}
					cmd.ExecuteNonQuery();
				}
			}

			cmd.ClearParameters();
			
			return id;
		}

		/// <summary>
		/// Gives a header line with the table and id, then one "* name: value" line per pair. Lines
		/// are joined by CRLF, with no separator before the first pair and none after the last.
		/// </summary>
		public string Report()
		{
			StringBuilder s = new StringBuilder();

			s.Append("TABLE ");
			s.Append(formdbname);
			s.Append(" RECORD ID ");
			s.Append(id);
			s.Append("\r\n");

			bool first = false;
			for(int i = 0; i < dbnames.Count; i++) {
				if (first) {
					s.Append("\r\n");
				}
				s.Append("* ");
				s.Append(dbnames[i]);
				s.Append(": ");
				s.Append(values[i]);
				first = true;
			}

			return s.ToString();
		}
	}
}
