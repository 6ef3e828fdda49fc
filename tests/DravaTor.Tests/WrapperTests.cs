/*
 * Runs the wrapper executable as a separate process, then checks its exit code, its standard
 * output and the rows it leaves in ng_todo and ng_todo_history. An exit code of 1 with empty
 * output means the change was saved. An exit code of 0 comes with a reason on output, for rejected
 * arguments or a failing table.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using DravaTor;
using Xunit;

namespace DravaTor.Tests
{
	public class WrapperTests
	{
		/// <summary>
		/// Starts DravaTorWrapper.exe as its user does, with its own config file.
		/// </summary>
		static int Run(out string output, params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravaTorWrapper.exe");
			// Each argument is wrapped in double quotes, so a value with spaces, such as the state
			// text, reaches the program as one argument.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			// MONO_IOMAP=all lets Mono resolve file paths regardless of case and separator.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(start)) {
				// Output is read to the end before waiting, so a full pipe cannot stall the child
				// while the test waits on it.
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void SavesFieldsAndWritesOneHistoryRow()
		{
			string state = "state " + Guid.NewGuid().ToString("N").Substring(0, 8);
			DbConnection conn = Db.Open();
			// The history count is taken first, so the test holds however many rows earlier runs
			// added.
			int before = Data.ExecuteScalar2("SELECT COUNT(*) FROM ng_todo_history WHERE changedid = 15959", conn);

			string output;
			// The user name given here is expected back in ng_modifiedby.
			Assert.Equal(1, Run(out output, "ng_todo", "15959", "tester", "ng_state", state));
			Assert.Equal("", output);

			DataTable row = Data.Get("SELECT ng_state, ng_modifiedby FROM ng_todo WHERE id = 15959", conn);
			Assert.Equal(state, row.Rows[0]["ng_state"]);
			Assert.Equal("tester", row.Rows[0]["ng_modifiedby"]);
			DataTable history = Data.Get("SELECT ng_state, ng_title FROM ng_todo_history WHERE changedid = 15959 ORDER BY id DESC", conn);
			Assert.Equal(before + 1, history.Rows.Count);
			Assert.Equal(state, history.Rows[0]["ng_state"]);
			// Only the changed columns are written to the history row.
			Assert.Equal(DBNull.Value, history.Rows[0]["ng_title"]);
			conn.Close();
		}

		[Theory]
		[InlineData("In use just for testing Todo and testing Bug.", "ng_todo", "15958", "tester", "ng_state")]
		[InlineData("Invalid number of arguments", "ng_todo", "15959", "tester")]
		[InlineData("Unable to parse id (second argument)", "ng_todo", "x", "tester", "ng_state")]
		public void RejectsInputWithReason(string reason, params string[] args)
		{
			string output;
			Assert.Equal(0, Run(out output, args));
			Assert.Equal(reason, output);
		}

		[Fact]
		public void ReportsDatabaseError()
		{
			string output;
			// A table that does not exist makes the wrapper print the database error, which names
			// the table.
			Assert.Equal(0, Run(out output, "ng_missing", "6991", "tester", "ng_state", "x"));
			Assert.Contains("ng_missing", output);
		}
	}
}
