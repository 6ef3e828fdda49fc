/*
 * Reads and writes a true/false processing flag kept per form and action in the
 * sngscript_processing table. For form 0, action numbers of -10 or more first go through Vf2N, so
 * the read and both writes agree on the stored action.
 */
namespace DravaTor
{
	public class Script
	{
		/// <summary>
		/// Maps v to -(v + 10); for example 3 gives -13 and -10 gives 0.
		/// </summary>
		public static int Vf2N (int viewfield)
		{
			return -(viewfield + 10);
		}

		public static bool GetProcessing (int form, int n, DbConnection conn)
		{
			if (form == 0 && n >= -10)
				n = Vf2N (n);
			return Parser.ToBool (Data.ExecuteScalar (
				"SELECT processing FROM sngscript_processing WHERE form = " + form + " AND action = " + n, 
				conn
			));
		}

		public static int SetProcessing (int form, int n, bool value, DbConnection conn)
		{
			if (form == 0 && n >= -10)
				n = Vf2N (n);

			DbCommand cmd = new DbCommand (conn);

			int id = Data.ExecuteScalar2 (
				"SELECT id FROM sngscript_processing WHERE form = " + form + " AND action = " + n, 
				conn
			);

			// An id of 0 means there is no row yet, so one is inserted; the id returned is either
			// the new row's or the existing one's.
			if (id == 0) {
				DataSaver ds = new DataSaver ("sngscript_processing", 0, cmd);
				ds.Add ("form", form);
				ds.Add ("action", n);
				ds.Add ("processing", value.ToString ());
				id = ds.Execute ();
			}
			else {
				cmd.CommandText = "UPDATE sngscript_processing SET processing = '" + value.ToString () + "' WHERE id = " + id;
				cmd.ExecuteNonQuery ();
			}

			cmd.Dispose ();

			return id;
		}

		public static void SetProcessing (int id, bool value, DbConnection conn)
		{
			DbCommand cmd = new DbCommand (
				"UPDATE sngscript_processing SET processing = '" + value.ToString () + "' WHERE id = " + id, 
				conn
			);
			cmd.ExecuteNonQuery ();
			cmd.Dispose ();
		}
	}
}
