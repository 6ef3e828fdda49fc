/*
 * Holds one record of a form table as two single-row DataTables: history, the row as last loaded
 * or saved, and newdata, the row being edited through the indexer. Save passes newdata to a
 * DataSaver, then, unless disabled, writes the form's history and gives the old and new rows to
 * each Synchronization linked to the form. It then copies newdata into history, so a later save
 * compares against what was just written. Delete removes the row and records history and
 * synchronization in the same way. When no command is passed, Save and Delete open their own
 * connection and transaction and commit, roll back and dispose them; with a caller's command they
 * do neither.
 */
using System;
using System.Data;
using System.Text;

namespace DravaTor
{
	public class DataSaverSynchro
	{
		DbConnection conn;

		/// <summary>
		/// The form's id as returned by Data.GetForm; the public constructor treats 0 as "form not
		/// found".
		/// </summary>
		internal int form = 0;
		internal bool denyHistory;
		internal string formdbname;
		internal DataTable history;
		internal DataTable newdata;
		/// <summary>
		/// Stays null when company-wide synchronization is off. Otherwise it holds one entry per
		/// slinks row for this form, which may be none.
		/// </summary>
		internal Synchronization[] s = null;

		/// <summary>
		/// Takes form settings from an instance that is already set up and does not query the
		/// database. The caller must then fill history and newdata itself, for example through
		/// Load, as DataSaverSynchroCollection does.
		/// </summary>
		internal DataSaverSynchro(int form, bool denyHistory, string formdbname, Synchronization[] s, DbConnection conn)
		{
			this.conn = conn;
			this.form = form;
			this.denyHistory = denyHistory;
			this.formdbname = formdbname;
			this.s = s;
		}

		public DataSaverSynchro(string formdbname, int id, DbConnection conn)
		{
			if (conn == null)
				throw new NullReferenceException("DbConnection has null value.");

			this.conn = conn;

			Data.GetForm(formdbname, out form, out denyHistory, conn);
			if (form == 0)
				throw new Exception("Form '" + formdbname + "' does not exist in the database or is not a valid NET Genium form.");

			this.formdbname = formdbname;

			bool synchro = Parser.ToBool(Data.ExecuteScalar("SELECT synchro FROM scompanies WHERE id = 1", conn));
			if (synchro) {
				DataTable tmp = Data.Get("SELECT slinkedservers.url AS url, slinkedservers.intraneturl AS intraneturl, slinkedservers.password AS password, slinkedservers.language AS language, slinks.* FROM slinks INNER JOIN slinkedservers ON slinks.lserver = slinkedservers.id WHERE slinks.form = " + form, conn);
				s = new Synchronization[tmp.Rows.Count];
				for(int i = 0; i < s.Length; i++) {
					s[i] = new Synchronization(tmp.Rows[i], conn);
				}
			}

			Load(id);
		}

		internal void Load(int id)
		{
			// If no row matches, id falls back to 0 and a blank row with id2 and pid2 set to 0 is
			// added, so Save will insert. For example, Load(42) on a missing record leaves id 0 in
			// both tables.
			history = Data.Get("SELECT * FROM " + formdbname + " WHERE id = " + id, conn);

			if (history.Rows.Count == 0) {
				id = 0;
				history.Rows.Add(history.NewRow());
				history.Rows[0]["id2"] = history.Rows[0]["pid2"] = 0;
			}

			newdata = history.Copy();
			history.Rows[0]["id"] = newdata.Rows[0]["id"] = id;
		}

		internal bool Contains(ColumnInfo ci)
		{
			// True for columns of this form, and for ColumnInfo ids 1, -1, -2, -3 and -4 whatever
			// their form.
			return (form == ci.Form || ci.ID == 1 || ci.ID == -1 || ci.ID == -2 || ci.ID == -3 || ci.ID == -4);
		}

		public object this[string dbname]
		{
			get
			{
				// Reads and writes only newdata; history keeps the loaded values until Save copies
				// them over. An unknown column name makes the DataRow indexer throw.
				return newdata.Rows[0][dbname];
			}

			set
			{
				newdata.Rows[0][dbname] = value;
			}
		}

		public bool Contains(string dbname)
		{
			return newdata.Columns.Contains(dbname);
		}

		public void Add(string dbname, object value)
		{
			this[dbname] = value;
		}

		public void Add(DataRow row)
		{
			// Like DataSaver.Add(DataRow), this skips the first column.
			for(int i = 1; i < row.Table.Columns.Count; i++) {
				Add(row.Table.Columns[i].ColumnName, row[i]);
			}
		}

		public int Form {
			get {
				return form;
			}
		}

		public bool System {
			get {
				return Parser.ToBool(this["system"]);
			}
		}

		public int ID {
			get {
				return Parser.ToInt32(this["id"]);
			}
		}

		public int PForm {
			get {
				return Parser.ToInt32(this["pform"]);
			}

			set {
				this["pform"] = value;
			}
		}

		public int PID {
			get {
				return Parser.ToInt32(this["pid"]);
			}

			set {
				this["pid"] = value;
			}
		}

		public int Owner {
			get {
				return Parser.ToInt32(this["userid"]);
			}

			set {
				this["userid"] = value;
			}
		}

		public bool IsOwner(DravaTorUser user)
		{
			// Owners and administrators pass at once. Anyone else passes only if stables grants
			// this form modify rights to the user directly or through one of the user's groups.
			if (user.ID == Owner || user.AdministratorRights) {
				return true;
			}

			DbCommand cmd = new DbCommand("SELECT * FROM stables WHERE id = " + form + " AND (id IN (SELECT form FROM stables_rights_modify WHERE userid = " + user.ID + ") OR id IN (SELECT form FROM stables_rights_modify WHERE groupid IN (SELECT groupid FROM susers_rights WHERE userid = " + user.ID + ")))", conn);
			DbDataReader r = cmd.ExecuteReader();
			bool ret = r.Read();
			r.Close();
			cmd.Dispose();
			return ret;
		}

		/// <summary>
		/// Whether Save and Delete write the form's _history table; starts from the form's own
		/// denyhistory setting.
		/// </summary>
		public bool UpdateHistory {
			get {
				return !denyHistory;
			}

			set {
				denyHistory = !value;
			}
		}

		public int Save(DbCommand cmd)
		{
			// Uses a new DravaTorUser and goes through the overload that requires the NgRootPath
			// setting.
			return Save(new DravaTorUser(), cmd);
		}

		public int Save(DravaTorUser user, string ngRootPath)
		{
			return Save(user, ngRootPath, null);
		}

		public int Save(DravaTorUser user)
		{
			if (Config.AppSettings("NgRootPath") == null) {
				throw new NullReferenceException("ConfigurationSettings.AppSettings[\"NgRootPath\"]");
			}
			return Save(user, Config.Web_NgRootPath, null);
		}

		public int Save(DravaTorUser user, DbCommand cmd)
		{
			if (Config.AppSettings("NgRootPath") == null) {
				throw new NullReferenceException("ConfigurationSettings.AppSettings[\"NgRootPath\"]");
			}
			return Save(user, Config.Web_NgRootPath, cmd);
		}

		public int Save(DravaTorUser user, string ngRootPath, DbCommand cmd)
		{
			// The trailing backslash lets "Config\DenySynchro.txt" be appended. That file, when
			// present, turns off synchronization but not history.
			if (!ngRootPath.EndsWith("\\")) {
				ngRootPath += "\\";
			}

			bool denySynchro = global::System.IO.File.Exists(ngRootPath + "Config\\DenySynchro.txt");
            int id = 0;

			DbConnection cm = null;
			if (cmd == null) {
				cm = new DbConnection(conn.ConnectionString);
                cm.Open();
				cmd = new DbCommand(cm);
				cmd.Transaction = cm.BeginTransaction();
			}

			try {
				// ID is 0 for a record that was never saved, which makes DataSaver insert. Because
				// Add(DataRow) skips the first column, the id reaches DataSaver only through this
				// constructor argument.
				DataSaver ds = new DataSaver(this.formdbname, this.ID, cmd);
				ds.Add(newdata.Rows[0]);
				id = ds.Execute();

				if (!denyHistory)
					History.WriteSaveHistory(this.formdbname, id, this.history, this.newdata, user.LoginName, (int)this["id"] == 0, cmd);

				if (s != null) {
                    if (!denySynchro) {
						// po keeps the first nonzero result, and each nonzero result is grouped
						// with it. For results 0, 7, 9 the calls are SaveGroup(7, 7) and
						// SaveGroup(9, 7).
						int po = 0;
						for(int i = 0; i < s.Length; i++) {
							int po2 = s[i].WriteSaveDataSet(this.ID, id, this.PForm, this.PID, history, newdata, user, cmd, conn, ngRootPath);
							if (po2 != 0) {
								if (po == 0) {
									po = po2;
								}
								s[i].SaveGroup(po2, po, cmd);
							}
						}
					}
				}

				// Writing the id and copying newdata into history makes the next Save update this
				// row and compare its changes against what was just saved.
				this["id"] = id;
				foreach(DataColumn dc in newdata.Columns) {
					this.history.Rows[0][dc.ColumnName] = this[dc.ColumnName];
				}

				if (cm != null) {
					cmd.Transaction.Commit();
				}
			} catch(Exception err) {
				// Adds Report's column dump to a truncation message so that the values being
				// written show in the error.
				if (err.Message.StartsWith("String or binary data would be truncated."))
					err = new Exception(err.Message + "\r\n\r\n" + Report() + "\r\n");
				if (cm != null) {
					cmd.Transaction.Rollback();
					cmd.ThrowException(err, cm);
				} else {
					throw err;
				}
			}

			if (cm != null) {
				cmd.Dispose();
				cm.Close();
				cm.Dispose();
			}

			return id;
		}

		public void Delete(DravaTorUser user, string ngRootPath)
		{
			Delete(user, ngRootPath, null);
		}

		public void Delete(DravaTorUser user)
		{
			if (Config.AppSettings("NgRootPath") == null) {
				throw new NullReferenceException("ConfigurationSettings.AppSettings[\"NgRootPath\"]");
			}
			Delete(user, Config.Web_NgRootPath, null);
		}

		public void Delete(DravaTorUser user, DbCommand cmd)
		{
			if (Config.AppSettings("NgRootPath") == null) {
				throw new NullReferenceException("ConfigurationSettings.AppSettings[\"NgRootPath\"]");
			}
			Delete(user, Config.Web_NgRootPath, cmd);
		}

		public void Delete(DravaTorUser user, string ngRootPath, DbCommand cmd)
		{
			// A record that was never saved is left alone. System records are refused before any
			// connection is opened.
			if (this.ID == 0)
				return;

			if (this.System) {
				throw new Exception("The current record cannot be deleted due to its system status.");
			}

			if (!ngRootPath.EndsWith("\\")) {
				ngRootPath += "\\";
			}

			bool denySynchro = global::System.IO.File.Exists(ngRootPath + "Config\\DenySynchro.txt");

			DbConnection cm = null;
			if (cmd == null) {
				cm = new DbConnection(conn.ConnectionString);
                cm.Open();
				cmd = new DbCommand(cm);
				cmd.Transaction = cm.BeginTransaction();
			}

			try {
				cmd.CommandText = "DELETE FROM " + formdbname + " WHERE id = " + ID;
				cmd.ExecuteNonQuery();

				if (!denyHistory) {
					// Uses history, the row as last loaded or saved, not unsaved edits in newdata.
					History.WriteDeleteHistory(this.formdbname, this.ID, this.history, user.LoginName, cmd);				
				}

				if (s != null) {
					if (!denySynchro) {
						int po = 0;
						for(int i = 0; i < s.Length; i++) {
							int po2 = s[i].WriteDeleteDataSet(this.ID, user.ID, cmd);
							// Unlike Save, zero results are grouped too: for results 0, 5 the
							// calls are SaveGroup(0, 0) and SaveGroup(5, 5).
							if (po == 0) {
								po = po2;
							}
							s[i].SaveGroup(po2, po, cmd);
						}
					}
				}

				if (cm != null) {
					cmd.Transaction.Commit();
				}
			} catch(Exception err) {
				if (cm != null) {
					cmd.Transaction.Rollback();
					cmd.ThrowException(err, cm);
				} else {
					throw err;
				}
			}

			if (cm != null) {
				cmd.Dispose();
				cm.Close();
				cm.Dispose();
			}
		}

		/// <summary>
		/// Lists the current values in newdata, including edits not yet saved.
		/// </summary>
		public string Report()
		{
			StringBuilder s = new StringBuilder();

			s.Append("TABLE ");
			s.Append(this.formdbname);
			s.Append(" RECORD ID ");
			s.Append(this.ID);
			s.Append("\r\n");

			bool first = false;
			foreach(DataColumn c in newdata.Columns) {
				if (first) {
					s.Append("\r\n");
				}
				s.Append("* ");
				s.Append(c.ColumnName);
				s.Append(": ");
				s.Append(newdata.Rows[0][c]);
				first = true;
			}

			return s.ToString();
		}
	}

}
