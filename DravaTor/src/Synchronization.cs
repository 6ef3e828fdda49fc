/*
 * Records changes to a record for one synchronization link, described by the given link row. The
 * constructor loads the link's column mappings from slinkedcolumns joined to scolumns, and the
 * index accessors each read one mapping. WriteSaveDataSet packs the changed values, their control
 * types and any referenced files into a zip and inserts an ssynchronization row for it.
 * WriteDeleteDataSet inserts a row marking a deletion.
 */
using System;
using System.Data;

namespace DravaTor
{

	internal class Synchronization
	{
		DataRow row;
		DataTable lcolumns;
		bool synchronizeUsers;

		public Synchronization (DataRow row, DbConnection conn)
		{
			this.row = row;

			lcolumns = Data.Get(
				"SELECT slinkedcolumns.linkedcolumn_dbname, scolumns.* " +
				"FROM slinkedcolumns INNER JOIN scolumns ON slinkedcolumns.columnid = scolumns.id " +
				"WHERE slinkedcolumns.link = " + row["id"],
				conn);

			// True when some link on the same lserver has a form whose table is susers;
			// WriteSaveDataSet then records the record's userid as owner.
			synchronizeUsers = Data.ExecuteScalar2(
				"SELECT COUNT(*) FROM slinks INNER JOIN stables ON slinks.form = stables.id " +
				"WHERE slinks.lserver = " + Parser.ToInt32(row["lserver"]) + " AND stables.dbname = 'susers'",
				conn) != 0;

		}

		public string LinkedColumn_DbName (int i)
		{
			return lcolumns.Rows[i]["linkedcolumn_dbname"].ToString();
		}

		public int Column (int i)
		{
			return Parser.ToInt32(lcolumns.Rows[i]["id"]);
		}

		public string Column_DbName (int i)
		{
			return lcolumns.Rows[i]["dbname"].ToString();
		}

		public string Column_Type (int i)
		{
			return lcolumns.Rows[i]["type"].ToString();
		}

		public void SaveGroup (int dataset, int group, DbCommand cmd)
		{
			DataSaver ds = new DataSaver("ssynchronization", dataset, cmd);
			ds.Add("groupid", group);
			ds.Execute();
		}

		/// <summary>
		/// Returns the new ssynchronization id, or 0 when neither the parent id nor any linked
		/// column changed and nothing is written.
		/// </summary>
		public int WriteSaveDataSet (int nBeforeID, int id, int pform, int pid,
			DataTable history, DataTable newdata, DravaTorUser user, DbCommand cmd, DbConnection conn2, string rootPath)
		{
			// Krijoj tabelen informuese per llojet
			DataTable types = new DataTable("stypes");
			types.Columns.Add("id");
			DataRowCollection drcs = types.Rows;
			drcs.Add(new object[] { NgType.TextBox });

			// Krijo tabelen e regjistrit
			DataTable dt = new DataTable(row["lformdbname"].ToString());
			dt.Columns.Add("id", typeof(int));
			DataRowCollection drc = dt.Rows;
			drc.Add(new object[] {id});

			// shto te dhenat e regjistrit
			DataRow newrow = newdata.Rows[0];
			DataRow history1 = history.Rows[0];
			bool changed = false;
			// A different parent id counts as a change even when no column changed.
			if (pid != Parser.ToInt32(history1["pid"]))
				changed = true;		// Move File

			// Konverto kolonat e tabeles se ruajtjes ne kolonat e tabeles se synchronizimit
			// njekohesisht gjej file ID
			System.Text.StringBuilder sb_file = new System.Text.StringBuilder();
			for (int i = 0; i < lcolumns.Rows.Count; i++)
			{
				string type = Column_Type(i);
				string dbname = Column_DbName(i);
				string lDbName = LinkedColumn_DbName(i);

				// History.Change reports a change when exactly one of the two values is DBNull or
				// their string forms differ. Mappings whose column id parses to 0 are skipped.
				// Each changed column adds a column under its linked name to both types and dt.
				if (Column(i) != 0 && DravaTor.History.Change(history, newdata, dbname))
				{
					changed = true;

					types.Columns.Add(lDbName);
					types.Rows[0][lDbName] = type;

					dt.Columns.Add(lDbName, newdata.Columns[dbname].DataType);
					dt.Rows[0][lDbName] = newrow[dbname];

					if (type == NgType.RichTextBox) {
						DravaTor.Controls.RichTextBox.GetFiles(newrow[dbname].ToString(), sb_file);
					}
					else if (type == NgType.File || type == NgType.Image) {
						int file_id = Parser.ToInt32(newrow[dbname]);
						if (file_id != 0) {
							if (sb_file.Length != 0)
								sb_file.Append(",");
							sb_file.Append(file_id);
						}
					}

				}
			}

			int ssynchro_id = 0;
			if (changed)
			{
				// Krijo nje dataset
				DataSet ds = new DataSet();
				ds.Tables.Add(types);
				ds.Tables.Add(dt);

				// Merre file-at
				DataTable dtFile = Data.Get(
				"SELECT * FROM sfiles WHERE id" + (sb_file.Length == 0 ? " = 0" : " IN (" + sb_file.ToString() + ")"),
				conn2);
				dtFile.TableName = "sfiles";
				ds.Tables.Add(dtFile);

				// Ruaj tabelen e sinkonizimit apo te dhena te tjera ne nje file xml
				System.Collections.ArrayList alsFiles = new System.Collections.ArrayList();
				// GetTempFileName creates an empty file whose name is the base. Index 0 is that
				// file, index 1 is the XML, and from index 2 on there is one copy per attachment,
				// which is why the copy below writes to index i+2.
				alsFiles.Add(System.IO.Path.GetTempFileName());
				alsFiles.Add(alsFiles[0] + ".xml");
				ds.WriteXml(alsFiles[1].ToString(), XmlWriteMode.WriteSchema);


				// Ruaj file-at ne temp
				for (int i=0; i<dtFile.Rows.Count; i++)
				{
					int file = Parser.ToInt32(dtFile.Rows[i]["id"]);
					alsFiles.Add(alsFiles[0] + "." + file);
					System.IO.File.Copy(Attachment.FilePath(file, rootPath, dtFile.Rows[i]["filename"].ToString()),
						alsFiles[i+2].ToString(), true);
				}
				string sFileZip = Zip.ZipFiles(alsFiles, true);	// zip ne Temp


				// Ruaj dhanat tjera
				DataSaver dsSynchro = new DataSaver("ssynchronization", 0, cmd);
				dsSynchro.Add("link", (int)row["id"]);
				dsSynchro.Add("beforeid", nBeforeID);
				dsSynchro.Add("currentid", id);
				dsSynchro.Add("finalid", Parser.ToInt32(history1["id"]));
				dsSynchro.Add("currentpform", pform);
				dsSynchro.Add("currentpid", pid);
				dsSynchro.Add("owner", synchronizeUsers ? Parser.ToInt32(newrow["userid"]) : 0);
				dsSynchro.Add("userid", user.ID);
				dsSynchro.Add("loginname", user.LoginName);
				dsSynchro.Add("id2", newrow["id2"]);
				dsSynchro.Add("pid2", newrow["pid2"]);
				dsSynchro.Add("size", Files.Size(sFileZip));

				ssynchro_id = dsSynchro.Execute();

				// Ruaj file e Zip-it ne Users
				try
				{
					// The zip is named after the id just inserted. If the copy under rootPath
					// fails, it is retried under Config.RootPath when that path differs. The temp
					// files are then removed, and the error is rethrown only if neither copy
					// worked.
					System.IO.File.Copy(sFileZip, rootPath + "Synchro\\" + ssynchro_id + ".zip", true);
				}
				catch(Exception err) {
					// try rootpath; the sync goes on when the copy there succeeds
					bool copied = false;
					try
					{
						string rootPath2 = Config.RootPath;
						if (rootPath2.ToLower() != rootPath.ToLower())		// Check if Users
						{
							if (!System.IO.Directory.Exists(rootPath2 += "Synchro\\"))
								System.IO.Directory.CreateDirectory(rootPath2);
							System.IO.File.Copy(sFileZip, rootPath2 + ssynchro_id + ".zip", true);
							copied = true;
						}
					}
					catch {}

					// delete 
					System.IO.File.Delete(sFileZip);
					foreach (string exfile in alsFiles)
					{
						System.IO.File.Delete(exfile);
					}
					if (!copied) throw err;
				}

				// Delete
				System.IO.File.Delete(sFileZip);
				// After a successful fallback copy these files are already gone. File.Delete does
				// not throw for a missing file, so this second pass is harmless.
				foreach (string exfile in alsFiles)
				{
					System.IO.File.Delete(exfile);
				}

				dtFile.Dispose();
				dtFile = null;

				// Dispose
				foreach (DataTable dt2 in ds.Tables)
				{
					dt2.Dispose();
				}
				ds.Dispose();
				ds = null;
			}

			types.Dispose();
			types = null;

			dt.Dispose();
			dt = null;

			return ssynchro_id;
		}

		public int WriteDeleteDataSet (int id, int user, DbCommand cmd)
		{
			DataSaver dsSynchro = new DataSaver("ssynchronization", 0, cmd);
			dsSynchro.Add("link", (int)row["id"]);
			dsSynchro.Add("currentid", id);
			// A finalid of -1 marks the record as deleted; no zip or file data is written.
			dsSynchro.Add("finalid", -1);
			dsSynchro.Add("userid", user);

			return dsSynchro.Execute();
		}
	}
}
