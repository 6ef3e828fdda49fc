using System;
using System.Threading;

namespace DravaTor.Web
{
	/// <summary>
	/// Records one page visit: bumps the visit counter row for pid and inserts a detail row, both
	/// in tables suffixed by the configured table index.
	/// </summary>
	internal class LogVisit
	{
		int pid;
		string language;
		string ip;
		string page;
		string email;
		
		public LogVisit(int pid, string language, string ip, string page, string email)
		{
			this.pid = pid;
			this.language = language;
			this.ip = ip;
			this.page = page;
			this.email = email;  
		}

		public void Execute()
		{
			// The insert runs on its own thread so the request does not wait on the database; an
			// exception there only loses the log entry.
			Thread thr = new Thread(new ThreadStart(this.Execute2));
			thr.Start();
		}

		private void Execute2()
		{
			DbConnection dbcon = new DbConnection();
			DbCommand dbcom = null;
			try
			{
				dbcon.Open();
				string dtindex = System.Config.Web_DatabaseTableIndex;
				dbcom = new DbCommand(dbcon);
				dbcom.CommandText = "UPDATE ng_navsteva" + dtindex + " SET ng_navstiveno = ng_navstiveno + 1 WHERE id = " + pid;
				dbcom.ExecuteNonQuery();

				DataSaver ds = new DataSaver("ng_navststranka" + dtindex, 0, dbcom);
				ds.Add("pid", pid);
				ds.Add("ng_jazyk", language);
				ds.Add("ng_datum", DateTime.Now);
				ds.Add("ng_ip", ip);
				ds.Add("ng_webovastranka", page);
				ds.Add("ng_email", email);
				ds.Execute();
			}
			catch
			{
				// An exception left on this thread would end the whole process.
			}
			finally
			{
				if (dbcom != null) dbcom.Dispose();
				dbcon.Close();
				dbcon.Dispose();
			}
		}
	}
}
