/*
 * Caches DataSaverSynchro objects for one connection, so a form's settings are read from the
 * database only once. A saved record asked for again is returned as the same object.
 */
using System;
using System.Collections;

namespace DravaTor
{
	public class DataSaverSynchroCollection
	{
		DbConnection conn;
		ArrayList values = new ArrayList();

		public DataSaverSynchroCollection(DbConnection conn)
		{
			if (conn == null)
				throw new NullReferenceException("DbConnection has null value.");

			this.conn = conn;
		}

		public DataSaverSynchro this[string formdbname, int id]
		{
			get {
				DataSaverSynchro dss;
				// An id of 0 always creates and caches a new blank record and never reuses one. If
				// the form is already cached, its table schema is cloned instead of being queried
				// again.
				if (id == 0) {
					foreach(DataSaverSynchro dss2 in values) {
						if (dss2.formdbname == formdbname) {
							dss = new DataSaverSynchro(dss2.form, dss2.denyHistory, dss2.formdbname, dss2.s, conn);
							// Clone copies the schema without rows. The blank row added next
							// matches what Load adds when no record is found.
							dss.history = dss2.history.Clone();
							dss.history.Rows.Add(dss.history.NewRow());
							dss.history.Rows[0]["id2"] = dss.history.Rows[0]["pid2"] = 0;
							dss.newdata = dss.history.Copy();
							dss.history.Rows[0]["id"] = dss.newdata.Rows[0]["id"] = 0;
							values.Add(dss);
							return dss;
						}
					}
					dss = new DataSaverSynchro(formdbname, 0, conn);
					values.Add(dss);
					return dss;
				} else {
					foreach(DataSaverSynchro dss2 in values) {
						// The match uses the record's current ID, so a new record becomes findable
						// by its id once Save has written that id back.
						if (dss2.formdbname == formdbname && dss2.ID == id) {
							return dss2;
						}
					}
					foreach(DataSaverSynchro dss2 in values) {
						if (dss2.formdbname == formdbname) {
							// A record not yet cached, from a form that is, reuses that form's
							// settings and loads only the row.
							dss = new DataSaverSynchro(dss2.form, dss2.denyHistory, dss2.formdbname, dss2.s, conn);
							dss.Load(id);
							values.Add(dss);
							return dss;
						}
					}
					dss = new DataSaverSynchro(formdbname, id, conn);
					values.Add(dss);
					return dss;
				}
			}
		}

		public int Count {
			get {
				return values.Count;
			}
		}

		public DataSaverSynchro this[int index] {
			get {
				return (DataSaverSynchro)values[index];
			}
		}
	}
}
