/*
 * Queues SQL strings, DataSaver objects and DbCommit markers, then runs them in order on one
 * DbCommand, and clears out the listed files and directories afterwards. commands and trycatch are
 * parallel lists: each Add appends to both, and trycatch[i] says whether a failure of command i is
 * only logged. BeginTransaction and RollbackTransaction give an in-memory savepoint over the four
 * lists, and every error is appended to the text ErrorLog returns.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace DravaTor
{
	public class MultipleDataSaver
	{
		internal ArrayList commands = new ArrayList();
		internal ArrayList trycatch = new ArrayList();
		internal ArrayList files = new ArrayList();		// Files to Delete
		internal ArrayList dirs = new ArrayList();      // Dirs to Delete

		StringBuilder sb = new StringBuilder();

		int[] t = new int[4];

		public string ErrorLog
		{
			get
			{
				return sb.Length == 0 ? null : sb.ToString();
			}
		}

		public System.Collections.ArrayList Commands
		{
			get
			{
				return commands;
			}
		}

		public void BeginTransaction()
		{
			t[0] = commands.Count;
			t[1] = trycatch.Count;
			t[2] = files.Count;
			t[3] = dirs.Count;
		}

		/// <summary>
		/// Trims each list back to the count saved in t and does not touch the database. Only one
		/// mark exists, so a second BeginTransaction replaces the first; a list that has shrunk
		/// below its mark is left as it is.
		/// </summary>
		public void RollbackTransaction()
		{
			int count = commands.Count - t[0];
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
					commands.RemoveAt(commands.Count - 1);
			}

			count = trycatch.Count - t[1];
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
					trycatch.RemoveAt(trycatch.Count - 1);
			}

			count = files.Count - t[2];
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
					files.RemoveAt(files.Count - 1);
			}

			count = dirs.Count - t[3];
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
					dirs.RemoveAt(dirs.Count - 1);
			}
		}

		public void Add (string query)
		{
			commands.Add(query);
			trycatch.Add(false);
		}

		public void Add (string query, bool catcherrors)
		{
			commands.Add(query);
			trycatch.Add(catcherrors);
		}

		public void Add (DataSaver ds)
		{
			commands.Add(ds);
			trycatch.Add(false);
		}

		public void Add (DbCommit commit)
		{
			commands.Add(commit);
			trycatch.Add(false);
		}

		public void AddFileToDelete (string path)
		{
			files.Add(path);
		}

		public void AddDirectoryToDelete (string path)
		{
			dirs.Add(path);
		}

		/// <summary>
		/// Appends only the commands and their flags; the target's files and dirs stay unchanged.
		/// </summary>
		public void CopyTo (MultipleDataSaver ds)
		{
			for (int i=0; i<commands.Count; i++)
			{
				ds.commands.Add(commands[i]);
				ds.trycatch.Add(trycatch[i]);
			}
		}

		/// <summary>
		/// files and dirs are kept, so they remain queued for a later DeleteFiles.
		/// </summary>
		public void Clear()
		{
			commands.Clear();
			trycatch.Clear();
		}

		/// <summary>
		/// A DbCommit entry commits the open transaction and starts a new one on the same
		/// connection. Work queued before it therefore stays saved even if a later command leads to
		/// a rollback.
		/// </summary>
		private static void Execute (object value, DbCommand cmd)
		{
			if (value is DataSaver)
			{
				DataSaver ds = value as DataSaver;
				ds.DbCommand = cmd;
				ds.Execute();
			}
			else if (value is DbCommit)
			{
				// Commit
				cmd.Transaction.Commit();

				// Open a new one
				cmd.Transaction = cmd.Connection.BeginTransaction();
			}
			else
			{
				cmd.CommandText = value.ToString();
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// When a failure is rethrown it leaves the loop before Clear, so the whole queue stays in
		/// place, including commands that already ran.
		/// </summary>
		public void Execute (DbCommand cmd)
		{
			for (int i=0; i<commands.Count; i++)
			{
				try
				{
					Execute(commands[i], cmd);
				}
				catch(Exception error)
				{	// ErrorLog
					if (sb.Length != 0)
						sb.Append("\r\n");
					sb.Append(commands[i]);
					sb.Append("\r\n");
					sb.Append(error.Message);


					// Throw Error
					if (!((bool)trycatch[i]))
						throw error;
				}
			}

			Clear();	// Remove all the commands
		}

		public void Execute (DbConnection conn)
		{
			if (commands.Count == 0)
				return;

			DbCommand cmd = new DbCommand(conn);
			cmd.CommandTimeout = 0;		// No Timeout
			
			// Execute in transaction
			cmd.Transaction = conn.BeginTransaction();

			try
			{
				Execute(cmd);
				cmd.Transaction.Commit();


				// Delete files
				DeleteFiles();
			}
			catch (Exception ex)
			{
				// The inner loop has usually logged this message already, so it is appended only
				// when the log does not end with it.
				if (!sb.ToString().EndsWith(ex.Message))
				{
					if (sb.Length != 0)
						sb.Append("\r\n");
					sb.Append(ex.Message);
				}

				cmd.Transaction.Rollback();
				cmd.ThrowException (ex, conn);
			}

			cmd.Dispose();
		}

		/// <summary>
		/// Continues past every failure and deletes the queued files whether or not the commands
		/// succeeded.
		/// </summary>
		public void Execute_IgnoreErrors (DbCommand cmd)
		{
			for (int i=0; i<commands.Count; i++)
			{
				try
				{
					Execute(commands[i], cmd);
				}
				catch(Exception error)
				{	// ErrorLog
					if (sb.Length != 0)
						sb.Append("\r\n");
					sb.Append(commands[i]);
					sb.Append("\r\n");
					sb.Append(error.Message);
				}
			}

			// Delete files
			DeleteFiles();

			Clear();	// Remove all the commands
		}

		public void Execute_IgnoreErrors (DbConnection conn)
		{
			if (commands.Count == 0)
				return;

			DbCommand cmd = new DbCommand(conn);
			cmd.CommandTimeout = 0;		// No Timeout

			Execute_IgnoreErrors(cmd);

			cmd.Dispose();
		}

		/// <summary>
		/// Missing paths are skipped, and each failure is logged without stopping the rest. For a
		/// directory, only the files directly inside it are deleted.
		/// </summary>
		public void DeleteFiles()
		{
			foreach (string file in files)
			{
				if (File.Exists(file))
				{
					try
					{
						File.Delete(file);
					}
					catch (Exception err)
					{	// ErrorLog
						if (sb.Length != 0)
							sb.Append("\r\n");
						sb.Append("DELETE FILE ");
						sb.Append(file);
						sb.Append("\r\n");
						sb.Append(err.Message);
					}
				}
			}

			foreach (string dir in dirs)
			{
				if (Directory.Exists(dir))
				{
					try
					{
						foreach (string file in Directory.GetFiles(dir))
						{
							try
							{
								File.Delete(file);
							}
							catch (Exception err)
							{	// ErrorLog
								if (sb.Length != 0)
									sb.Append("\r\n");
								sb.Append("DELETE FILE ");
								sb.Append(file);
								sb.Append("\r\n");
								sb.Append(err.Message);
							}
						}
					}
					catch (Exception err)
					{	// ErrorLog
						if (sb.Length != 0)
							sb.Append("\r\n");
						sb.Append("GET FILES IN ");
						sb.Append(dir);
						sb.Append("\r\n");
						sb.Append(err.Message);
					}
				}
			}
		}
	}
}
