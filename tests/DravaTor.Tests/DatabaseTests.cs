/*
 * Exercises the data layer against the live Firebird database that Db opens, relying on rows
 * already in it: ng_todo is form 1 and holds records 6991 and 15959, user 1 is Administrator in
 * group Administrators, and user 2 is Anonymous. Table names, group names and form numbers are
 * made per run with Db.Unique and random numbers from 1000 up to 100000, so each run works on its
 * own tables and leaves them behind. CreateForm registers a form in stables and scolumns and
 * builds its table, and the AutoSum, column and synchro tests build on it. Some tests open a new
 * connection after a batch or a conversion and carry on with that one.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.IO;
using DravaTor;
using Xunit;

namespace DravaTor.Tests
{
	public class DatabaseTests
	{
		[Fact]
		public void ConnectQueryAndLog()
		{
			// The "log=true" option and EnableLogging2 make the connection write its commands to
			// the day's log, which the end of the test reads back.
			DbConnection conn = new DbConnection(Db.ConnectionString + ";log=true");
			conn.EnableLogging2 = true;
			conn.Open();
			string title = Db.Unique("title ");
			DbCommand cmd = new DbCommand("UPDATE ng_todo SET ng_title = @title WHERE id = 6991", conn);
			cmd.AddParameter("@title", title);
			// ExecuteNonQuery gives the affected row count, so 1 proves that seeded record 6991 is
			// there.
			Assert.Equal(1, cmd.ExecuteNonQuery());
			cmd.Dispose();

			DbDataReader reader = new DbCommand("SELECT id, ng_title FROM ng_todo ORDER BY id", conn).ExecuteReader();
			Assert.True(reader.Read());
			// Ordered by id, 6991 is the first of the table's two rows.
			Assert.Equal(6991, reader["id"]);
			Assert.Equal(title, reader["ng_title"]);
			reader.Close();
			Assert.Equal(title, Data.ExecuteScalar("SELECT ng_title FROM ng_todo WHERE id = 6991", conn));
			Assert.Equal(2, Data.ExecuteScalar2("SELECT COUNT(*) FROM ng_todo", conn));
			// With 1 and 1 the call returns a one-row window past the first row, which for ids
			// 6991 and 15959 is 15959.
			DataTable page = Data.Get("SELECT id FROM ng_todo ORDER BY id", "ng_todo", 1, 1, conn);
			Assert.Equal(15959, page.Rows[0]["id"]);
			Assert.Equal(1, page.Rows.Count);
			Assert.True(new DbRow("SELECT * FROM ng_todo WHERE id = 6991", conn).Contains("ng_title"));
			// The history table that belongs to ng_todo is listed among the tables.
			Assert.Contains(conn.Tables(false).Rows.Cast<DataRow>(), r => (string)r["name"] == "ng_todo_history");
			Assert.Equal("{0:yyyy-MM-dd HH:mm}", conn.DateFormat()[1]);

			string log = Config.RootPath + "Logs\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
			Assert.Contains("UPDATE ng_todo SET ng_title = @title WHERE id = 6991", File.ReadAllText(log));
			conn.Close();
			conn.Dispose();
		}

		[Fact]
		public void DataSaverInsertTakesGeneratorIdAndUpdateKeepsIt()
		{
			DbConnection conn = Db.Open();
			DbCommand cmd = new DbCommand(conn);
			string name = Db.Unique("group ");
			DataSaver ds = new DataSaver("susergroups", 0, cmd, "name", name);
			// Id 0 inserts a row, and Execute returns the id the new row got, expected to be above
			// 100.
			int id = ds.Execute();
			Assert.True(id > 100);
			// Report lists the table and the id, then one "* column: value" line for each saved
			// column.
			Assert.Equal("TABLE susergroups RECORD ID " + id + "\r\n* name: " + name, ds.Report());
			// A nonzero id updates that row and returns the same id.
			Assert.Equal(id, new DataSaver("susergroups", id, cmd, "name", name + "!").Execute());
			Assert.Equal(name + "!", Data.ExecuteScalar("SELECT name FROM susergroups WHERE id = " + id, conn));

			// createIfNotExists inserts the given id first.
			int newId = id + 1000;
			new DataSaver("susergroups", newId, true, cmd, "name", name).Execute();
			Assert.Equal(name, Data.ExecuteScalar("SELECT name FROM susergroups WHERE id = " + newId, conn));
			conn.Close();
		}

		[Fact]
		public void SaveWritesChangedColumnsAndDeleteTheWholeRow()
		{
			DbConnection conn = Db.Open();
			string root = Db.NgRootPath();
			DravaTorUser user = new DravaTorUser(1, conn);
			DataSaverSynchro ds = new DataSaverSynchro("ng_todo", 0, conn);
			ds["ng_title"] = "new";
			ds["ng_state"] = "open";
			// The first Save on id 0 inserts and stores the new id in ID; the second Save updates
			// that row.
			int id = ds.Save(user, root);
			Assert.Equal(id, ds.ID);
			ds["ng_state"] = "done";
			ds.Save(user, root);

			DataTable history = Data.Get("SELECT * FROM ng_todo_history WHERE changedid = " + id + " ORDER BY id", conn);
			// One history row per Save: the first marks the insert with created = "x" and records
			// the user by login name, and the second holds only the changed ng_state, so its
			// ng_title is null.
			Assert.Equal(2, history.Rows.Count);
			Assert.Equal("x", history.Rows[0]["created"]);
			Assert.Equal("Administrator", history.Rows[0]["userid"]);
			Assert.Equal(DBNull.Value, history.Rows[1]["ng_title"]);
			Assert.Equal("done", history.Rows[1]["ng_state"]);

			DataSaverSynchro loaded = new DataSaverSynchroCollection(conn)["ng_todo", id];
			Assert.True(loaded.IsOwner(user));
			Assert.False(loaded.IsOwner(new DravaTorUser(2, conn)));
			// Delete removes the row and writes a history row marked deleted = "x" that holds the
			// full last state of the record.
			loaded.Delete(user, root);
			Assert.Equal(0, Data.ExecuteScalar2("SELECT COUNT(*) FROM ng_todo WHERE id = " + id, conn));
			DataRow deleted = Data.Get("SELECT * FROM ng_todo_history WHERE changedid = " + id + " AND deleted = 'x'", conn).Rows[0];
			Assert.Equal("new", deleted["ng_title"]);
			Assert.Equal("done", deleted["ng_state"]);

			// The constructor rejects a table that is not a registered form.
			Exception missing = Assert.Throws<Exception>(() => new DataSaverSynchro("ng_none", 1, conn));
			Assert.Equal("Form 'ng_none' does not exist in the database or is not a valid NET Genium form.", missing.Message);
			conn.Close();
		}

		[Fact]
		public void MultipleDataSaverRollsBackAndIgnoreErrorsGoesOn()
		{
			DbConnection conn = Db.Open();
			string name = Db.Unique("batch ");
			MultipleDataSaver ms = new MultipleDataSaver();
			ms.Add("INSERT INTO susergroups (id, name) VALUES (GEN_ID(susergroups_GEN, 1), '" + name + "')");
			ms.Add("INSERT INTO no_such_table (id) VALUES (1)");
			// The second command fails, so Execute throws and the first insert is undone with it,
			// as the count of 0 shows.
			Assert.ThrowsAny<Exception>(() => ms.Execute(conn));
			// The test carries on with a fresh connection after the failed batch.
			conn = Db.Open();
			Assert.Equal(0, Data.ExecuteScalar2("SELECT COUNT(*) FROM susergroups WHERE name = '" + name + "'", conn));

			string file = Path.GetTempFileName();
			ms.AddFileToDelete(file);
			// The same batch runs again: the insert is kept despite the failing statement, and the
			// file registered for deletion is removed.
			ms.Execute_IgnoreErrors(conn);
			Assert.Equal(1, Data.ExecuteScalar2("SELECT COUNT(*) FROM susergroups WHERE name = '" + name + "'", conn));
			Assert.False(File.Exists(file));
			DbTransaction tr = conn.BeginTransaction();
			Assert.Equal(IsolationLevel.ReadCommitted, tr.IsolationLevel);
			tr.Rollback();
			tr = conn.BeginTransaction(IsolationLevel.Serializable);
			Assert.Equal(IsolationLevel.Serializable, tr.IsolationLevel);
			tr.Rollback();
			conn.Close();
		}

		[Fact]
		public void SchemaCreateRenameAndDelete()
		{
			DbConnection conn = Db.Open();
			DbCommand cmd = new DbCommand(conn);
			string name = Db.Unique("ng_t");
			int form = new Random().Next(1000, 100000);
			ArrayList columns = new ArrayList();
			columns.Add(new DbColumn(0, "ng_name", "varchar(50)", false, null, null, conn));
			columns.Add(new DbColumn(0, "value", "int", false, null, null, conn));
			// Create(0, 0) returns a batch that builds the table and, as the Exists check on name
			// + "_history" shows, its history table too.
			new DbForm(form, name, columns, 1, conn).Create(0, 0).Execute(conn);
			new DataSaver("stables", form, true, cmd, "dbname", name).Execute();
			new DataSaver("scolumns", 0, cmd, "form", form, "dbname", "ng_name", "type", "TextBox", "validation", "String", "maxlength", 50).Execute();
			new DataSaver("scolumns", 0, cmd, "form", form, "dbname", "value", "type", "TextBox", "validation", "Integer").Execute();
			Assert.True(DbForm.Exists(name, cmd));
			Assert.True(DbForm.Exists(name + "_history", cmd));
			Assert.True(DbColumn.Exists("value", name, cmd));
			Assert.Equal(50, DbColumn.Length("ng_name", name, DbType.String, conn));
			// The name is taken, so UniqueName appends "0".
			Assert.Equal(name + "0", DbForm.UniqueName(name, true, cmd));

			int id = new DataSaver(name, 0, cmd, "ng_name", "a", "value", 5).Execute();
			Assert.Equal(1, id);
			string value;
			Assert.Equal(1, DbColumn.MaxDataLength("ng_name", name, out value, conn));
			// The connection that changed a row renames the table.
			new DataSaver(name, id, cmd, "value", 6).Execute();
			// This command changed the row; it is disposed before the rename, and a new one is
			// made after it.
			cmd.Dispose();
			string renamed = name + "r";
			DbForm.Rename(name, renamed, 1, conn);
			cmd = new DbCommand(conn);
			Assert.False(DbForm.Exists(name, cmd));
			Assert.Equal(6, Data.ExecuteScalar2("SELECT value FROM " + renamed + " WHERE id = 1", conn));

			MultipleDataSaver drop = new MultipleDataSaver();
			// Delete only queues the drop into the batch; nothing is removed until the batch is
			// executed.
			DbForm.Delete(form, renamed, 1, false, conn.Driver, drop);
			drop.Execute(conn);
			Assert.False(DbForm.Exists(renamed, cmd));

			DbStructure structure = new DbStructure(DbStructure.A(), conn);
			DbForm colors = structure.Form("scolorpicker");
			// scolorpicker is created only when absent, so the test also passes on a database that
			// already has it.
			if (!colors.Exists(cmd)) colors.Create(0, cmd);
			Assert.True(DbColumn.Exists("color", "scolorpicker", cmd));
			// A TextBox with String validation and length 0 maps to varchar(250) on Firebird.
			Assert.Equal("varchar(250)", DravaTor.DbType.Get("TextBox", "String", 0, DbDriver.Firebird));
			conn.Close();
		}

		[Fact]
		public void FormLockWaitsAndReportsTheHolder()
		{
			DbConnection conn = Db.Open();
			DravaTorUser user = new DravaTorUser(1, conn);
			int form = new Random().Next(1000, 100000);
			DbLock first = new DbLock(form, user, conn);
			// The first DbLock on a free form takes the lock, so IsLocked is false for it.
			Assert.False(first.IsLocked());
			DbLock second = new DbLock(form, user, conn);
			Assert.True(second.IsLocked());
			// While the form is held, WaitForReady(1) gives up, and the message names the holder
			// in bold.
			Exception busy = Assert.ThrowsAny<Exception>(() => second.WaitForReady(1));
			Assert.Contains("<b>Administrator</b>", busy.Message);
			first.Unlock();
			second.WaitForReady(1);
			second.Unlock();

			// Of three users who open the free form at once, one takes the lock.
			for (int round = 0; round < 10; round++) {
				// Each round starts by unlocking through first; the threads only close their
				// connections.
				first.Unlock();
				int taken = 0;
				// The barrier releases all three threads together so that their IsLocked calls
				// race.
				System.Threading.Barrier start = new System.Threading.Barrier(3);
				System.Threading.Thread[] users = new System.Threading.Thread[3];
				for (int i = 0; i < users.Length; i++) {
					DbConnection own = Db.Open();
					// Because own and mine are declared inside the loop, each thread's closure
					// gets fresh ones, and so each thread uses its own connection.
					DbLock mine = new DbLock(form, user, own);
					(users[i] = new System.Threading.Thread(() => {
						start.SignalAndWait();
						// Interlocked, since the three threads may increment at the same moment.
						if (!mine.IsLocked()) System.Threading.Interlocked.Increment(ref taken);
						own.Close();
					})).Start();
				}
				foreach (System.Threading.Thread thread in users) thread.Join();
				Assert.Equal(1, taken);
			}
			conn.Close();
		}

		[Fact]
		public void UserLoadsGroupsAndRights()
		{
			DbConnection conn = Db.Open();
			DravaTorUser admin = new DravaTorUser(1, conn);
			Assert.Equal("Administrator", admin.LoginName);
			Assert.True(admin.AdministratorRights);
			Assert.Equal("Administrators", admin.GroupName);
			DravaTorUser anonymous = new DravaTorUser(0, conn);
			// Id 0 loads the anonymous user, whose id is 2.
			Assert.Equal(2, anonymous.ID);
			Assert.False(anonymous.AdministratorRights);
			
			conn.Close();
		}

		[Fact]
		public void LookupsByNameAndSynchro()
		{
			DbConnection conn = Db.Open();
			Assert.Equal(1, Data.FormId("ng_todo", conn));
			// UsersInGroup gives the user ids of a group named by its name; UsersInGroup2 gives
			// the login names for a group id.
			Assert.Equal(new ArrayList { 1 }, Data.UsersInGroup("Administrators", conn));
			Assert.Equal(new ArrayList { "Administrator" }, Data.UsersInGroup2(1, conn));
			// With no mapping stored, an id comes back unchanged.
			Assert.Equal(77, Data.IdAfterSynchro(77, 1, conn));
			new DataSaver("ssynchronization_ids", 0, new DbCommand(conn), "form", 1, "fromid", 78, "toid", 99).Execute();
			// The new ssynchronization_ids row maps 78 to 99 for form 1.
			Assert.Equal(99, Data.IdAfterSynchro(78, 1, conn));
			Assert.Equal("FIRST 5", Data.TOP(5, DbDriver.Firebird).Trim());

			DataTable table = Data.Get("SELECT id, loginname FROM susers WHERE id IN (1, 2) ORDER BY id", conn);
			// Hashtable keys the rows by their id value, so key 2 finds the Anonymous row.
			Assert.Equal("Anonymous", ((DataRow)Data.Hashtable(table, "id")[2])["loginname"]);
			Assert.Equal(2, Data.ArrayList(table).Count);
			conn.Close();
		}

		[Fact]
		public void WorkDaysSkipWeekendsAndHolidays()
		{
			DbConnection conn = Db.Open();
			DateTime day = new DateTime(2031, 5, 1);
			// The holiday falls on Thursday 1 May 2031.
			new DataSaver("sholiday", 0, new DbCommand(conn), "name", "May Day", "date_", day).Execute();
			Holidays holidays = new Holidays(conn);
			Assert.True(holidays.Contains(day));
			Assert.Equal("May Day", holidays.Name(day));
			Assert.False(holidays.PartDay(day));
			// Wednesday 30 April + 1 work day skips the holiday on Thursday: Friday 2 May.
			Assert.Equal(new DateTime(2031, 5, 2), holidays.AddWorkDays(new DateTime(2031, 4, 30), 1));
			// Friday 2 May plus one work day skips the weekend to Monday 5 May.
			Assert.Equal(new DateTime(2031, 5, 5), holidays.AddWorkDays(new DateTime(2031, 5, 2), 1));
			// From Wednesday 30 April to Saturday 3 May only the Wednesday and the Friday count:
			// Thursday is the holiday and Saturday is a weekend day.
			Assert.Equal(2, holidays.MeasureWorkDays(new DateTime(2031, 4, 30), new DateTime(2031, 5, 3)));
			conn.Close();
		}

		[Fact]
		public void ScriptProcessingFlags()
		{
			DbConnection conn = Db.Open();
			int form = new Random().Next(1000, 100000);
			// The flag is kept per form and the number 3, and a new pair starts out false.
			Assert.False(Script.GetProcessing(form, 3, conn));
			Script.SetProcessing(form, 3, true, conn);
			Assert.True(Script.GetProcessing(form, 3, conn));
			Script.SetProcessing(form, 3, false, conn);
			Assert.False(Script.GetProcessing(form, 3, conn));
			conn.Close();
		}

		/// <summary>
		/// A new form table registered in stables and scolumns; returns the column ids.
		/// </summary>
		static int[] CreateForm(DbConnection conn, string name, int form, params string[] columns)
		{
			ArrayList list = new ArrayList();
			// Columns come as triples of dbname, type and validation, so 12 strings make 4
			// columns.
			int[] ids = new int[columns.Length / 3];
			DbCommand cmd = new DbCommand(conn);
			// The form is registered under its own number with createIfNotExists, and with history
			// allowed.
			new DataSaver("stables", form, true, cmd, "dbname", name, "denyhistory", "False").Execute();
			for (int i = 0; i < ids.Length; i++) {
				string dbname = columns[3 * i], type = columns[3 * i + 1], validation = columns[3 * i + 2];
				// The SQL type comes from DbType.Get for the same type and validation that the
				// scolumns row stores.
				list.Add(new DbColumn(0, dbname, DravaTor.DbType.Get(type, validation, 0, conn.Driver), false, null, null, conn));
				ids[i] = new DataSaver("scolumns", 0, cmd, "form", form, "dbname", dbname, "type", type, "validation", validation).Execute();
			}
			new DbForm(form, name, list, 0, conn).Create(0, 0).Execute(conn);
			return ids;
		}

		[Fact]
		public void ColumnsCreateResizeConvertRenameAndDelete()
		{
			DbConnection conn = Db.Open();
			DbCommand cmd = new DbCommand(conn);
			int form = new Random().Next(1000, 100000);
			string name = Db.Unique("ng_k");
			CreateForm(conn, name, form, "ng_note", "TextBox", "String");
			int id = new DataSaver("scolumns", 0, cmd, "form", form, "dbname", "ng_code", "type", "TextBox", "validation", "String", "maxlength", 20).Execute();
			MultipleDataSaver ds = new MultipleDataSaver();
			// Adding the column through DbColumn also adds it to the history table.
			new DbColumn(id, "ng_code", "varchar(20)", false, null, null, conn).Create(form, name, null, cmd, ds);
			Assert.True(DbColumn.Exists("ng_code", name + "_history", cmd));
			// ng_code is taken, so the name derived from "Code" gets "0" appended.
			Assert.Equal("ng_code0", DbColumn.UniqueName("Code", name, true, cmd));
			new DataSaver(name, 0, cmd, "ng_code", "12345678").Execute();

			int length = 20;
			// Resizing from 20 to 40 queues the change into ds; length is passed by reference.
			DbColumn.Resize(id, "ng_code", form, name, "TextBox", "String", false, null, ref length, 40, "{0} {1}", conn, ds);
			ds.Execute(conn);
			conn = Db.Open();
			Assert.Equal(40, DbColumn.Length("ng_code", name, DbType.String, conn));
			// Shrinking to 5 fails while "12345678" is stored, and the message fills "{0} {1}"
			// with its length, 8, and the value.
			Assert.Equal("8 12345678", Assert.ThrowsAny<Exception>(() => DbColumn.Resize(id, "ng_code", form, name, "TextBox", "String", false, null, ref length, 5, "{0} {1}", conn, ds)).Message);

			// Converting to Integer turns the stored "12345678" into the number 12345678.
			DbColumn.Convert(id, "ng_code", form, name, "TextBox", "String", false, null, 40, "Integer", "{0} {1}", conn);
			conn = Db.Open();
			Assert.Equal(12345678, Data.Get("SELECT ng_code FROM " + name, conn).Rows[0][0]);

			ds = new MultipleDataSaver();
			DbColumn.Rename("ng_code", "ng_number", form, name, false, conn.Driver, ds);
			DbColumn.Delete(0, "ng_note", form, name, false, conn.Driver, ds);
			ds.Execute(conn);
			conn = Db.Open();
			cmd = new DbCommand(conn);
			Assert.True(DbColumn.Exists("ng_number", name, cmd));
			Assert.False(DbColumn.Exists("ng_note", name + "_history", cmd));
			// Firebird's reserved column names get "__" in commands.
			Assert.Equal("SELECT type__, value__ FROM t WHERE type__=@type__", new DbCommand("SELECT type, value FROM t WHERE type=@type", conn).CommandText);

			// A table of form 0 has no history table to resize.
			string plain = Db.Unique("ng_f");
			cmd.CommandText = "CREATE TABLE " + plain + " (id int NOT NULL PRIMARY KEY, ng_code varchar(20))";
			cmd.ExecuteNonQuery();
			// The row is inserted at id 1 because createIfNotExists is set.
			new DataSaver(plain, 1, true, cmd, "ng_code", "abc").Execute();
			id = new DataSaver("scolumns", 0, cmd, "form", 0, "dbname", "ng_code", "type", "TextBox", "validation", "String", "maxlength", 20).Execute();
			length = 20;
			ds = new MultipleDataSaver();
			DbColumn.Resize(id, "ng_code", 0, plain, "TextBox", "String", false, null, ref length, 5, "{0} {1}", conn, ds);
			ds.Execute(conn);
			conn = Db.Open();
			Assert.Equal(5, DbColumn.Length("ng_code", plain, DbType.String, conn));
			// The value "abc" fits within 5 characters, so the shrink keeps it.
			Assert.Equal("abc", Data.ExecuteScalar("SELECT ng_code FROM " + plain, conn));
			conn.Close();
		}

		[Fact]
		public void AutoSumAddsUpMatchingChildRows()
		{
			DbConnection conn = Db.Open();
			DbCommand cmd = new DbCommand(conn);
			string root = Db.NgRootPath();
			DravaTorUser user = new DravaTorUser(1, conn);
			int form = new Random().Next(1000, 100000);
			string parent = Db.Unique("ng_p"), child = Db.Unique("ng_c");
			// Four AutoSum columns go on the parent, and three plain columns on the child form,
			// numbered form + 1.
			int[] parentColumns = CreateForm(conn, parent, form, "ng_total", "AutoSum", "", "ng_count", "AutoSum", "", "ng_notred", "AutoSum", "", "ng_over3", "AutoSum", "");
			int[] childColumns = CreateForm(conn, child, form + 1, "ng_amount", "TextBox", "Double", "ng_state", "TextBox", "String", "ng_tags", "MultiListBox", "");
			// ng_total sums, ng_count counts the amounts of this record's children whose state is "done".
			new DataSaver("scolumns", parentColumns[0], cmd, "def", childColumns[0], "texttype", 3, "rnd", 0, "readonly", "True").Execute();
			for (int i = 1; i < 4; i++)
				new DataSaver("scolumns", parentColumns[i], cmd, "def", childColumns[0], "texttype", 2, "rnd", 0, "readonly", "True").Execute();
			// Operator 1 with "done" on ng_state limits ng_total and ng_count to the done
			// children.
			for (int i = 0; i < 2; i++)
				new DataSaver("scolumns_conditions", 0, cmd, "conditioncolumn", parentColumns[i], "columnid", childColumns[1], "operator", 1, "value", "done").Execute();
			// ng_notred counts the children whose tags lack "red"; ng_over3 has a complete condition on the tags column.
			new DataSaver("scolumns_conditions", 0, cmd, "conditioncolumn", parentColumns[2], "columnid", childColumns[2], "operator", 2, "value", "red").Execute();
			// This condition value starts with "OK" and a line break, then gives the whole
			// condition ng_amount > 3.
			new DataSaver("scolumns_conditions", 0, cmd, "conditioncolumn", parentColumns[3], "columnid", childColumns[2], "operator", 1, "value", "OK\r\nng_amount > 3").Execute();

			DataSaverSynchro order = new DataSaverSynchro(parent, 0, conn);
			int id = order.Save(user, root);
			foreach (object[] item in new object[][] { new object[] { 2.5, "done", "red" }, new object[] { 4.0, "done", "blue" }, new object[] { 100.0, "won't do", "red; green" } }) {
				DataSaverSynchro row = new DataSaverSynchro(child, 0, conn);
				row.PForm = form;
				// PForm and PID tie each child to the parent record just saved.
				row.PID = id;
				row["ng_amount"] = item[0];
				row["ng_state"] = item[1];
				row["ng_tags"] = item[2];
				row.Save(user, root);
			}
			// The done amounts are 2.5 and 4.0, giving 6.5 and a count of 2; only the blue row
			// lacks red, giving 1; the amounts above 3 are 4.0 and 100, giving 2.
			Data.UpdateAutoSum(id, form, user, root, null, conn);
			DataRow saved = Data.Get("SELECT * FROM " + parent + " WHERE id = " + id, conn).Rows[0];
			Assert.Equal(6.5, saved["ng_total"]);
			Assert.Equal(2.0, saved["ng_count"]);
			Assert.Equal(1.0, saved["ng_notred"]);
			Assert.Equal(2.0, saved["ng_over3"]);

			// A record's value in sql() goes to the query as a parameter.
			DataTable record = new DataTable();
			record.Columns.Add("ng_state");
			record.Rows.Add("won't do");
			string count = "sql(\"SELECT COUNT(*) FROM " + child + " WHERE ng_state = '#ng_state#'\")";
			StringAnalyzer.Eval(ref count, record, user, conn);
			// Only the third child has the state "won't do", whose apostrophe would break a quoted
			// literal.
			Assert.Equal("1", count);
			conn.Close();
		}

		[Fact]
		public void SynchroWritesDataSetAndZip()
		{
			DbConnection conn = Db.Open();
			DbCommand cmd = new DbCommand(conn);
			string root = Db.NgRootPath();
			int form = new Random().Next(1000, 100000);
			string name = Db.Unique("ng_s");
			int[] columns = CreateForm(conn, name, form, "ng_title", "TextBox", "String");
			// A linked server, a link from this form to a remote form and a column mapping give
			// the save something to synchronise.
			int server = new DataSaver("slinkedservers", 0, cmd, "name", "branch", "url", "http://127.0.0.1/").Execute();
			int link = new DataSaver("slinks", 0, cmd, "lserver", server, "form", form, "lform", 7, "lformdbname", "ng_remote").Execute();
			new DataSaver("slinkedcolumns", 0, cmd, "link", link, "columnid", columns[0], "linkedcolumn_dbname", "ng_remotetitle").Execute();
			// Synchronisation is switched on for company 1 only within the try, and the finally
			// switches it back off.
			cmd.CommandText = "UPDATE scompanies SET synchro = 'True' WHERE id = 1";
			cmd.ExecuteNonQuery();
			try {
				DataSaverSynchro ds = new DataSaverSynchro(name, 0, conn);
				ds["ng_title"] = "synchronised";
				int id = ds.Save(new DravaTorUser(1, conn), root);
				DataRow row = Data.Get("SELECT * FROM ssynchronization WHERE link = " + link, conn).Rows[0];
				Assert.Equal(id, row["currentid"]);
				Assert.Equal("Administrator", row["loginname"]);
				// Each ssynchronization row has a zip in root's Synchro folder named by its id,
				// holding an XML file.
				string zip = root + "Synchro/" + row["id"] + ".zip";
				using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
					Assert.Contains(archive.Entries, e => e.Name.EndsWith(".xml"));
				ds.Delete(new DravaTorUser(1, conn), root);
				// ORDER BY id DESC puts the newest row first, the one Delete wrote, with finalid
				// -1.
				Assert.Equal(-1, Data.ExecuteScalar2("SELECT finalid FROM ssynchronization WHERE link = " + link + " AND currentid = " + id + " ORDER BY id DESC", conn));
			} finally {
				cmd.CommandText = "UPDATE scompanies SET synchro = 'False' WHERE id = 1";
				cmd.ExecuteNonQuery();
			}
			conn.Close();
		}
	}
}
