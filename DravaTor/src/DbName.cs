/*
 * Provides the naming, row-reading, schema-parsing and transaction helpers of a data layer that
 * runs on SQL Server or Firebird. DbName turns display names into lowercase ASCII identifiers,
 * strips diacritics, caps name lengths and rewrites SQL text for Firebird by adding generated ids
 * and suffixing reserved column words. DbRow runs a command once and keeps the first row's values,
 * with a case-insensitive map from column name to ordinal. DbStructure parses a delimited schema
 * string, such as the ones A and B build, into DbForm and DbColumn arrays. DbTransaction opens a
 * transaction on the connection's driver and routes Commit and Rollback to it.
 */
using System;
using System.Data;
using System.Text;
using System.Net.Mail;
using System.Collections;
using System.Xml.Serialization;

namespace DravaTor
{
	/// <summary>
	/// Static helpers whose shared state is the lazily built diacritics map and the rolling suffix
	/// counter of Truncate_Form.
	/// </summary>
	public class DbName
	{
		/// <summary>
		/// Suffix that FbName, FbName_Parameter and FbCommand append to a reserved word.
		/// </summary>
		internal const string FbExtension = "__";
		/// <summary>
		/// The four arrays are parallel: entry j of A1 renames to entry j of A2, and entry j of B1
		/// to entry j of B2, so any word added must go at the same position in all four.
		/// </summary>
		internal static string[] FbSystemColumnsA1 = { "action", "active", "count", "date", "exception", "filter", "page", "password", "rows", "size", "time", "type", "value" },
			FbSystemColumnsA2 = { "action" + FbExtension, "active" + FbExtension, "count" + FbExtension, "date" + FbExtension, "exception" + FbExtension, "filter" + FbExtension, "page" + FbExtension, "password" + FbExtension, "rows" + FbExtension, "size" + FbExtension, "time" + FbExtension, "type" + FbExtension, "value" + FbExtension },
			FbSystemColumnsB1 = { "@action", "@active", "@count", "@date", "@exception", "@filter", "@page", "@password", "@rows", "@size", "@time", "@type", "@value" },
			FbSystemColumnsB2 = { "@action" + FbExtension, "@active" + FbExtension, "@count" + FbExtension, "@date" + FbExtension, "@exception" + FbExtension, "@filter" + FbExtension, "@page" + FbExtension, "@password" + FbExtension, "@rows" + FbExtension, "@size" + FbExtension, "@time" + FbExtension, "@type" + FbExtension, "@value" + FbExtension };
		/// <summary>
		/// Stays null until the first RemoveDiacritics call fills it.
		/// </summary>
		static Hashtable map = null;
		/// <summary>
		/// Counter shared by every Truncate_Form call; it cycles through 0 to 9.
		/// </summary>
		static int _truncateIndex = 0;

		// <systemname>

		public static bool System(string dbname)
		{
			// Lowercasing first makes the prefix test case-insensitive. It is a prefix test, so
			// "ID", "Pid2" and "identity" all return true.
			dbname = dbname.ToLower();
			return dbname.StartsWith("id") || dbname.StartsWith("system") || dbname.StartsWith("pform") || dbname.StartsWith("pid") || dbname.StartsWith("userid") || dbname.StartsWith("synchro");
		}

		/// <summary>
		/// Keeps only digits and a–z after diacritics removal and lowercasing. Example: "Číslo
		/// faktury" becomes "cislo faktury", then "cislofaktury", or "ng_cislofaktury" when ng_ is
		/// true. Spaces, underscores and any letter missing from the diacritics map are dropped, so
		/// input with none of the kept characters gives "" or "ng_".
		/// </summary>
		public static string Create(string name, bool ng_)
		{
			name = RemoveDiacritics(name);
			name = name.ToLower();
			StringBuilder tn = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				// Codes 48–57 are '0'–'9' and 97–122 are 'a'–'z'. Uppercase is already lowered by
				// this point.
				if ((name[i] > 47 && name[i] < 58) || (name[i] > 96 && name[i] < 123))
					tn.Append(name[i]);
			}
			return (ng_ ? "ng_" : "") + tn.ToString();
		}

		/// <summary>
		/// Exact, case-sensitive match, so "type" becomes "type__" but "Type" is returned
		/// unchanged. Any unlisted name is returned as given.
		/// </summary>
		internal static string FbName(string dbname)
		{
			for (int j = 0; j < FbSystemColumnsA1.Length; j++)
			{
				if (dbname == FbSystemColumnsA1[j])
					return FbSystemColumnsA2[j];
			}
			return dbname;
		}

		internal static string FbName_Parameter(string dbname)
		{
			for (int j = 0; j < FbSystemColumnsB1.Length; j++)
			{
				if (dbname == FbSystemColumnsB1[j])
					return FbSystemColumnsB2[j];
			}
			return dbname;
		}

		/// <summary>
		/// Runs two rewrites in order: an INSERT without "(id" gets an id column fed from a
		/// generator, then every reserved word in A1 that stands alone gets FbExtension added.
		/// </summary>
		internal static string FbCommand(string value)
		{
			// GENERATORS

			if (value.StartsWith("INSERT INTO") && value.IndexOf("(id") == -1)
			{
				// Reads the table name from index 12, just past "INSERT INTO ", up to the next
				// space. Example: "INSERT INTO orders (name) VALUES (@name)" gives f = "orders"
				// and ends as "INSERT INTO orders (id, name) VALUES (GEN_ID(orders_GEN, 1),
				// @name)". The text needs a space after the table name and a "VALUES (" part.
				int p = value.IndexOf(" ", 12);
				string f = value.Substring(12, p - 12);
				p = value.IndexOf("(");
				// The first '(' is taken as the start of the column list.
				value = value.Substring(0, p) + "(id, " + value.Substring(p + 1);
				p = value.IndexOf("VALUES (") + 8;
				// 8 is the length of "VALUES (", so the generator call goes in as the first value,
				// matching the id added as the first column.
				value = value.Substring(0, p) + "GEN_ID(" + f + "_GEN, 1), " + value.Substring(p);
			}

			// Each reserved word is renamed only where it stands alone. It must be preceded by
			// ',', '.', ' ', '(', '@', '=', '<' or '>' and followed by ',', ' ', ')', '=', '<', '>'
			// or '!', so "datetime" or "mytype" stay unchanged. Example: "SELECT type, value FROM t
			// WHERE type=@type" becomes "SELECT type__, value__ FROM t WHERE type__=@type__".
			foreach (string tn in FbSystemColumnsA1)
			{
				int pos = 0;
				char left_char;
				char right_char;
				// The pos < value.Length guard keeps IndexOf from starting past the end once pos
				// has moved beyond the last match.
				while (pos < value.Length && (pos = value.IndexOf(tn, pos)) != -1)
				{
					// The start and the end of the text count as spaces, so a word at either end
					// can still qualify.
					left_char = pos > 0 ? value[pos - 1] : ' ';
					right_char = (pos + tn.Length < value.Length) ? value[pos + tn.Length] : ' ';

					switch (left_char)
					{
						case ',':
						case '.':
						case ' ':
						case '(':
						case '@':
						case '=':
						case '<':
						case '>':
							if (right_char == ',' || right_char == ' ' || right_char == ')' || right_char == '=' || right_char == '<' || right_char == '>' || right_char == '!')
								value = value.Substring(0, pos) + tn + FbExtension + value.Substring(pos + tn.Length);
							break;
					}

					// After a rename the next search begins one character later and finds the same
					// word again, but its right neighbour is now '_', which is not in the allowed
					// list, so it is not suffixed a second time. Text already holding "type__" is
					// left as it is for the same reason.
					pos++;
				}
			}

			return value;
		}

		/// <summary>
		/// For Firebird, a name longer than 16 characters is cut to 16 and given one counter digit,
		/// so "customerinvoicelines" becomes "customerinvoicel3" when the counter is 3. The digit
		/// depends on earlier calls, so the same input can give different results. Every driver
		/// then gets a 40-character cap.
		/// </summary>
		public static string Truncate_Form(string value, DbDriver driver)
		{
			if ((driver == DbDriver.Firebird) && (value.Length > 16))
			{
				value = value.Substring(0, 16) + _truncateIndex;
				_truncateIndex++;
				if (_truncateIndex == 10)
					_truncateIndex = 0;
			}

			if (value.Length > 40)
				value = value.Substring(0, 40);

			return value;
		}

		/// <summary>
		/// Cuts to 30 characters whatever the driver.
		/// </summary>
		public static string Truncate_Column(string value, DbDriver driver)
		{
			if (value.Length > 30)
				value = value.Substring(0, 30);

			return value;
		}

		// </systemname>

		// <diacritics>

		public static string RemoveDiacritics(string value)
		{
			// The map is built once on the first call; later calls only read it.
			if (map == null)
			{
				// The map is filled under a local name and published when full, so another thread
				// never reads it half filled.
				Hashtable map = new Hashtable();
				lock (map)
				{
					// lt
					map.Add('á', 'a');
					map.Add('ä', 'a');
					// Entries built from numeric codes are mapped the same way as the literal
					// ones. Hashtable.Add throws on a duplicate key, so each character may be
					// listed once only.
					map.Add(Convert.ToChar(224), 'a');
					map.Add(Convert.ToChar(226), 'a');
					map.Add(Convert.ToChar(229), 'a');
					map.Add('č', 'c');
					map.Add(Convert.ToChar(231), 'c');
					map.Add('ď', 'd');
					map.Add('é', 'e');
					map.Add('ě', 'e');
					map.Add(Convert.ToChar(232), 'e');
					map.Add(Convert.ToChar(234), 'e');
					map.Add('í', 'i');
					map.Add(Convert.ToChar(238), 'i');
					map.Add('ň', 'n');
					map.Add('ó', 'o');
					map.Add('ö', 'o');
					map.Add(Convert.ToChar(244), 'o');
					map.Add('ř', 'r');
					map.Add('š', 's');
					map.Add('ť', 't');
					map.Add('ů', 'u');
					map.Add('ú', 'u');
					map.Add('ü', 'u');
					map.Add(Convert.ToChar(251), 'u');
					map.Add('ý', 'y');
					map.Add('ž', 'z');

					// UP
					map.Add('Á', 'A');
					map.Add('Ä', 'A');
					map.Add(Convert.ToChar(192), 'A');
					map.Add(Convert.ToChar(194), 'A');
					map.Add(Convert.ToChar(197), 'A');
					map.Add('Č', 'C');
					map.Add(Convert.ToChar(199), 'C');
					map.Add('Ď', 'D');
					map.Add('É', 'E');
					map.Add('Ě', 'E');
					map.Add(Convert.ToChar(200), 'E');
					map.Add(Convert.ToChar(202), 'E');
					map.Add('Í', 'I');
					map.Add(Convert.ToChar(206), 'I');
					map.Add('Ň', 'N');
					map.Add('Ó', 'O');
					map.Add('Ö', 'O');
					map.Add(Convert.ToChar(212), 'O');
					map.Add('Ř', 'R');
					map.Add('Š', 'S');
					map.Add('Ť', 'T');
					map.Add('Ů', 'U');
					map.Add('Ú', 'U');
					map.Add('Ü', 'U');
					map.Add(Convert.ToChar(219), 'U');
					map.Add('Ý', 'Y');
					map.Add('Ž', 'Z');
				}
				DbName.map = map;
			}

			StringBuilder r = new StringBuilder();
			char c;
			// A null value throws here, because foreach needs a string.
			foreach (char ch in value)
			{
				c = ch;
				// Characters without an entry pass through unchanged, so "Žluťoučký" gives
				// "Zlutoucky" while unlisted letters stay as they are.
				r.Append(map.Contains(c) ? map[c] : c);
			}

			return r.ToString();
		}

		/// <summary>
		/// Optionally strips diacritics, then removes the nine characters / \ : * ? " &lt; &gt; |.
		/// Example: "a/b: c?.txt" becomes "ab c.txt".
		/// </summary>
		public static string FileName(string value, bool removeDiaritics)
		{
			if (removeDiaritics)
				value = RemoveDiacritics(value);

			return value
				.Replace("/", "").Replace("\\", "").Replace(":", "")
				.Replace("*", "").Replace("?", "").Replace("\"", "")
				.Replace("<", "").Replace(">", "").Replace("|", "");
		}

		/// <summary>
		/// Strips diacritics by default.
		/// </summary>
		public static string FileName(string value)
		{
			return FileName(value, true);
		}
		// </diacritics>
	}

	/// <summary>
	/// Holds at most one result row: _fields maps each lowercased column name to its ordinal,
	/// _values holds that row, and _result records whether a row was read.
	/// </summary>
	public class DbRow
	{
		private Hashtable _fields;
		private object[] _values;
		private bool _result;

		/// <summary>
		/// An empty row: FieldCount is 0 and both indexers return DBNull.Value until Read(cmd, ...)
		/// is called.
		/// </summary>
		public DbRow()
		{
			_result = false;
		}

		/// <summary>
		/// Executes the command at once.
		/// </summary>
		public DbRow(DbCommand cmd, bool clearParametersAfterExecution)
		{
			_result = Read(cmd, clearParametersAfterExecution);
		}

		/// <summary>
		/// Creates and disposes its own command but leaves the connection to the caller.
		/// </summary>
		public DbRow(string cmdText, DbConnection connection)
		{
			DbCommand cmd = new DbCommand(cmdText, connection);
			_result = Read(cmd, false);
			cmd.Dispose();
		}

		/// <summary>
		/// Reports the outcome of the last execution without querying again.
		/// </summary>
		public bool Read()
		{
			return _result;
		}

		/// <summary>
		/// Can be called again on the same instance; the name map is rebuilt for the new result
		/// each time.
		/// </summary>
		public bool Read(DbCommand cmd, bool clearParametersAfterExecution)
		{
			if (_fields == null)
				_fields = new Hashtable();
			else if (_fields.Count != 0)
				_fields.Clear();

			DbDataReader r = cmd.ExecuteReader();

			int i;
			string name;

			for (i = 0; i < r.FieldCount; i++)
			{
				name = r.GetName(i).ToLower();
				// Duplicate names, after lowercasing, get underscores added: a second "id" is
				// stored as "id_" and a third as "id__".
				while (_fields.Contains(name))
					name = name + "_";
				_fields.Add(name, i);
			}

			_values = new object[r.FieldCount];
			// The assignment is deliberate. Only the first row is taken, and Close discards the
			// rest. With no row every value is set to DBNull.Value, so lookups still work.
			if (_result = r.Read())
				r.GetValues(_values);
			else
			{
				for (i = 0; i < _values.Length; i++)
					_values[i] = DBNull.Value;
			}

			r.Close();

			// Parameters are cleared only after the reader is closed, which leaves the command
			// ready to be reused.
			if (clearParametersAfterExecution)
				cmd.ClearParameters();

			return _result;
		}

		public int FieldCount
		{
			get
			{
				return (_fields != null) ? _fields.Count : 0;
			}
		}

		/// <summary>
		/// Linear scan of the map. It returns the stored name, including any underscore suffix, or
		/// null for an unknown ordinal. It throws before the first Read(cmd, ...) because _fields
		/// is still null.
		/// </summary>
		public string GetName(int i)
		{
			IDictionaryEnumerator ide = _fields.GetEnumerator();
			while (ide.MoveNext())
				if ((int)ide.Value == i)
					return ide.Key.ToString();
			return null;
		}

		public object GetValue(int i)
		{
			return _values[i];
		}

		/// <summary>
		/// Case-insensitive, as the stored names are lowercase.
		/// </summary>
		public bool Contains(string columnName)
		{
			return (_fields != null) && _fields.Contains(columnName.ToLower());
		}

		public object this[string columnName]
		{
			get
			{
				// An unknown column name makes the Hashtable return null, and unboxing that to int
				// throws, so callers check Contains first. A duplicate name resolves to its first
				// column.
				return ((_fields != null) && (_values != null)) ? (_values[(int)_fields[columnName.ToLower()]]) : DBNull.Value;
			}
			set
			{
				if ((_fields != null) && (_values != null))
					_values[(int)_fields[columnName.ToLower()]] = value;
			}
		}

		public object this[int columnIndex]
		{
			get
			{
				// Before any read this returns DBNull.Value, and after a read an out-of-range
				// index throws.
				return ((_values != null) ? _values[columnIndex] : DBNull.Value);
			}
			set
			{
				if (_values != null)
					_values[columnIndex] = value;
			}
		}

		/// <summary>
		/// Builds lines of the form "* name: value" joined by CRLF with no trailing break, for
		/// example "* id: 5\r\n* name: Ann". DBNull values print as empty text. It needs a prior
		/// Read(cmd, ...), since it loops over _values.
		/// </summary>
		public string Report()
		{
			StringBuilder report = new StringBuilder();

			bool addBreakLine = false;
			for (int c = 0; c < _values.Length; c++)
			{
				if (addBreakLine)
					report.Append("\r\n");

				report.Append("* ");
				report.Append(GetName(c));
				report.Append(": ");
				report.Append(GetValue(c));
				addBreakLine = true;
			}

			return report.ToString();
		}
	}

	/// <summary>
	/// Parsed schema: one DbForm per table, each with its DbColumn array.
	/// </summary>
	public class DbStructure
	{
		/// <summary>
		/// Kept in the order the tables appear in the source string, and each form is given that
		/// position.
		/// </summary>
		public DbForm[] Forms;

		/// <summary>
		/// Tables are separated by tabs and written "table:col;col;..". Each column is "name type"
		/// with optional flags: "I", optionally followed by one or more comma-separated column
		/// names such as "Iuserid,type", and "FK" followed by a table name such as "FKsappgroups".
		/// Types must contain no spaces, because the parser splits columns on spaces.
		/// </summary>
		public static string A()
		{
			StringBuilder structure = new StringBuilder();
			structure.Append("sversion:version float;exportinfo varchar(50)");
			structure.Append("\t");
			structure.Append("scompanies:sortid int;name nvarchar(250);catalog nvarchar(250);url nvarchar(250);restartpassword nvarchar(250);templatespassword nvarchar(250);synchro varchar(5);synchropassword nvarchar(250);navigator int;elearning int;enablestat varchar(5);autoreporting varchar(5);email nvarchar(250);smtp nvarchar(250);smtpauthentication varchar(5);smtpauthenticationtype int;smtpaccount nvarchar(250);smtppassword nvarchar(250);active varchar(5);lastrestart datetime");
			structure.Append("\t");
			structure.Append("susers_rights:userid int I;groupid int I");
			structure.Append("\t");
			structure.Append("susergroups_rights:userid int I;groupid int I");
			structure.Append("\t");
			structure.Append("suseradministrators_rights:userid int I;groupid int I");
			structure.Append("\t");
			structure.Append("sappgroups:system varchar(5);company int;sortid int;name nvarchar(250);image int");
			structure.Append("\t");
			structure.Append("sappgroups_rights:appgroupid int FKsappgroups;groupid int I;userid int I");
			structure.Append("\t");
			structure.Append("sapps:system varchar(5);sortid int;appgroup int;type int;name nvarchar(250);style int;height int");
			structure.Append("\t");
			structure.Append("sapps_rights:appid int FKsapps;groupid int I;userid int I");
			structure.Append("\t");
			structure.Append("stables:system varchar(5);sortid int;app int I;name nvarchar(250);dbname nvarchar(50);indexpid int;denyhistory varchar(5);javascript nvarchar(50);javascript_back nvarchar(50);newrecord varchar(5);nrtype int;nrtext nvarchar(250);saveonly varchar(5);hidesave varchar(5);hidedelete varchar(5);hideback varchar(5);useview varchar(5);allowdelete varchar(5);denyonafterload varchar(5);denyonbeforesave varchar(5);denyonaftersave varchar(5);denyonbeforeopen varchar(5);denyonbeforedelete varchar(5);denyonafterdelete varchar(5);disablejavascript varchar(5);javascript_delete nvarchar(250)");
			structure.Append("\t");
			structure.Append("stables_lock:form int I;lock varchar(5);date datetime;loginname nvarchar(250)");
			structure.Append("\t");
			structure.Append("stables_rights_modify:form int I;groupid int I;userid int I");
			structure.Append("\t");
			structure.Append("slinkedservers:name nvarchar(250);url nvarchar(250);intraneturl nvarchar(250);password nvarchar(250);language varchar(10)");
			structure.Append("\t");
			structure.Append("slinks:lserver int FKslinkedservers;sortid int;form int FKstables;lform int;lformdbname nvarchar(250)");
			structure.Append("\t");
			structure.Append("scolumns:system varchar(5);sortid int;form int I;name nvarchar(250);name2 nvarchar(250);dbname nvarchar(50);type nvarchar(50);validation nvarchar(50);symbol nvarchar(50);alignment int;indexcolumn varchar(5);indexcolumns varchar(250);values_type nvarchar(50);val ntext;valuesquery int;default_type nvarchar(50);def nvarchar(250);default_useever varchar(5);query int;extendedmax1 int;minindex nvarchar(250);checked varchar(5);snaptoprevious varchar(5);width int;width2 int;width3 int;height int;maxlength int;rows int;rnd int;visible varchar(5);hidden varchar(5);requiredfield varchar(5);readonly varchar(5);comment varchar(5);hidefooter varchar(5);colorpicker varchar(5);time varchar(5);buttonnow varchar(5);dayprefix varchar(5);onblur nvarchar(250);onchange nvarchar(250);onclick nvarchar(250);onfocus nvarchar(250);help_type varchar(10);help_text ntext;helpquery int;button_title nvarchar(50);button_onclick nvarchar(250);button_width int;showfilter varchar(5);filterquery int;multipleassignment varchar(5);allowchanges varchar(5);filterrpp int;filtergroup int;printtemplate nvarchar(250);editmode varchar(5);pickertooltip nvarchar(250);pickerrpp int;pickernr varchar(5);pickerer varchar(5);pickeraddvalue varchar(5);texttype int;deactivatesearch varchar(5);gotoviewpage int;alternatecolor varchar(5);byvalues varchar(5);copyrows varchar(5);sheet int;sheets varchar(5);excelimport varchar(5);runscript varchar(5);pdf varchar(5);showfilters varchar(5);usefilteratonce varchar(5);showgrid varchar(5);showdetails varchar(5);showtooltip varchar(5);showuppertoolbar varchar(5);showfooter varchar(5)");
			structure.Append("\t");
			structure.Append("scolumns_rights:columnid int FKscolumns;groupid int I;userid int I");
			structure.Append("\t");
			structure.Append("slinkedcolumns:link int Icolumnid FKslinks;columnid int I;linkedcolumn int;linkedcolumn_dbname nvarchar(250)");
			structure.Append("\t");
			structure.Append("sviewpages:system varchar(5);sortid int;app int I;category int I;name nvarchar(250);type int;gotourl nvarchar(250);form int;backviewpage int;openfirstrecord varchar(5);refreshinterval int;onlyforportlet varchar(5);hideportletifempty varchar(5)");
			structure.Append("\t");
			structure.Append("sviewpages_rights:viewpageid int FKsviewpages;groupid int I;userid int I");
			structure.Append("\t");
			structure.Append("sviewfields:system varchar(5);viewpage int FKsviewpages;sortid int;type nvarchar(50);name nvarchar(250);symbol nvarchar(50);width int;height int;onclick nvarchar(250);palette nvarchar(250);printtemplate nvarchar(250);query int;query1 int;query2 int;query3 int;form int;default_type nvarchar(50);def ntext;texttype int;portlet varchar(5);newrecord varchar(5);multicalendar varchar(5);alternatecolor varchar(5);byvalues varchar(5);copyrows varchar(5);sheet int;sheets varchar(5);runscript varchar(5);pdf varchar(5);gotoviewpage int;excelimport varchar(5);enable3d varchar(5);rightangleaxes varchar(5);xauto varchar(5);font nvarchar(50);size int;alignment int;multipleassignment varchar(5);showfilters varchar(5);usefilteratonce varchar(5);showgrid varchar(5);showdetails varchar(5);showtooltip varchar(5);showuppertoolbar varchar(5);showfooter varchar(5)");
			structure.Append("\t");
			structure.Append("sviewfields_rights:viewfieldid int FKsviewfields;groupid int I;userid int I");
			structure.Append("\t");
			structure.Append("schat:type int;user1 int;user2 int Iuser1;session varchar(128) Itype;date datetime;loginname nvarchar(250);fullname nvarchar(250);value ntext");
			structure.Append("\t");
			structure.Append("susers_vf:userid int;dataset int Iuserid;query int Iuserid;history int Iuserid;currentpageindex int;mobilepageindex int;lastdetail int;lastdetail_ int;lastdetailform int;lastdetailform_ int;recordsperpage int;search nvarchar(250);fromdate datetime;todate datetime;sortcolumn int;sortdirection varchar(4);showfilters varchar(5);showdetails varchar(5);showtooltip varchar(5);titlecolumn int;usefilteratonce varchar(5);showgrid varchar(5);showuppertoolbar varchar(5);showfooter varchar(5);showdatasource varchar(5);nodata varchar(5);filter varchar(5)");
			structure.Append("\t");
			structure.Append("susers_vfc:userid int Iquery;query int Iuserid,type;history int Iuserid,type;sortid int;type int;columnid int FKscolumns;selectedvalue varchar(250);selectedvalue_mobile varchar(250);search varchar(5);selectedpage int;selectedfrom int;selectedrank int");
			structure.Append("\t");
			structure.Append("sassignments:columnid int I;query int;c1 int;c2 int;search varchar(5);hide varchar(5)");
			structure.Append("\t");
			structure.Append("sfiles:filename nvarchar(250);type nvarchar(100)");
			structure.Append("\t");
			structure.Append("sfiles_lock:fid int I;date datetime;loginname nvarchar(250)");
			structure.Append("\t");
			structure.Append("ssynchronization:groupid int I;link int I;form int;beforeid int;currentid int;finalid int;currentpform int;currentpid int;owner int;userid int;loginname nvarchar(250);id2 int;pid2 int;saved varchar(5);size float;emails ntext;comment nvarchar(250);temp int");
			structure.Append("\t");
			structure.Append("susers_viewpages:userid int Iviewpage;viewpage int;scrollx int;scrolly int;tab int");
			structure.Append("\t");
			structure.Append("squerybuilder:form int;form2 int;columnid int;sortcolumn int;sortdirection varchar(4);colorcolumn int;colortext varchar(5);distinct2 varchar(5);datecolumn int;defaultdate varchar(10);defaultdate2 varchar(10);dayrandom_lastdate datetime;dayrandom int;saveto varchar(5);stat varchar(5);jointype varchar(5);jointype2 int;joincolumn int;joincolumn2 int");
			structure.Append("\t");
			structure.Append("squerybuilder_conditions:query int Iconditioncolumn;conditioncolumn int;brackets_a int;columnid int I;operator int;comparecolumn int;value nvarchar(250);inquery int;brackets_b int;andor int");
			structure.Append("\t");
			structure.Append("sdefaultcolumns:query int I;sortid int;type int Iquery;columnid int FKscolumns");
			structure.Append("\t");
			structure.Append("sngscript:form int Iaction;action int;sortid int;type int;var1 int;col1 int;value1 nvarchar(250);operator1 int;var2 int;col2 int;value2 nvarchar(250);var3 int;col3 int;value3 nvarchar(250);operator2 int;var4 int;col4 int;value4 nvarchar(250);var5 int;col5 int;value5 nvarchar(250);query int;exception ntext;validation varchar(50);line int;email int;comment ntext;vc int");
			structure.Append("\t");
			structure.Append("sngscript_processing:form int Iaction;action int;processing varchar(5)");
			structure.Append("\t");
			structure.Append("susers_tables:userid int Iform;form int;scrollx int;scrolly int;tab int");
			structure.Append("\t");
			structure.Append("semailbuilder:var1 int;col1 int;value1 nvarchar(250);var2 int;col2 int;value2 nvarchar(250);var3 int;col3 int;value3 nvarchar(250);var4 int;col4 int;value4 nvarchar(250);header ntext;footer ntext;link varchar(5);priority int");
			structure.Append("\t");
			structure.Append("semails:emailbuilder int;emailfrom ntext;emailto ntext;cc ntext;bcc ntext;subject ntext;header ntext;footer ntext;link varchar(5);dbname nvarchar(250);row int;appgroup int;viewpage int;form int;status varchar(250);priority int");
			structure.Append("\t");
			structure.Append("semailcolumns:email int I;sortid int;columnid int FKscolumns");
			structure.Append("\t");
			structure.Append("scategories:system varchar(5);sortid int;app int I;name nvarchar(250)");
			structure.Append("\t");
			structure.Append("scategories_rights:categoryid int FKscategories;groupid int I;userid int I");
			structure.Append("\t");
			structure.Append("smultiselect:userid int Iquery,type;query int;type int;brackets_a int;columnid int;operator int;comparecolumn int;value nvarchar(250);brackets_b int;andor int");
			structure.Append("\t");
			structure.Append("squerybuilder_columns:query int I;name nvarchar(250);type int;columnid int I;alignment int");
			structure.Append("\t");
			structure.Append("ssynchronization_temp:date datetime");
			structure.Append("\t");
			structure.Append("sexpressionbuilder:line int I;brackets_a int;var1 int;col1 int;operator int;var2 int;col2 int;value2 nvarchar(250);brackets_b int;andor int");
			structure.Append("\t");
			structure.Append("sfavorites:userid int Icompany;company int;sortid int;viewpage int I;name nvarchar(250)");
			structure.Append("\t");
			structure.Append("sexpressionbuilder_links:link int Icolumnid;columnid int;brackets_a int;var1 int;col1 int;operator int;var2 int;col2 int;value2 nvarchar(250);brackets_b int;andor int");
			structure.Append("\t");
			structure.Append("sportlets:userid int Icompany;company int;columnid int;sortid int;viewfield int;name nvarchar(250)");
			structure.Append("\t");
			structure.Append("susers_portlet:userid int I;query int;currentpageindex int;recordsperpage int;sortcolumn int;sortdirection varchar(4);showtooltip varchar(5)");
			structure.Append("\t");
			structure.Append("susers_portletcolumns:userid int I;query int;sortid int;type int;columnid int FKscolumns");
			structure.Append("\t");
			structure.Append("srelations:viewfield int I;datagrid int FKsviewfields");
			structure.Append("\t");
			structure.Append("susers_relations:userid int;viewfield int Iuserid;datagrid int");
			structure.Append("\t");
			structure.Append("snewrecord:line int I;form int;columnid int;var1 int;var2 int;col1 int;col2 int;operator int;col3 int;col4 int;value1 nvarchar(250);value2 nvarchar(250)");
			structure.Append("\t");
			structure.Append("sportlets_settings:userid int I;refreshinterval int;showimage varchar(5)");
			structure.Append("\t");
			structure.Append("stemp:date datetime;path nvarchar(250);dir varchar(5)");
			structure.Append("\t");
			structure.Append("scolumns_conditions:conditioncolumn int FKscolumns;brackets_a int;columnid int;operator int;comparecolumn int;value nvarchar(250);inquery int;brackets_b int;andor int");
			structure.Append("\t");
			structure.Append("squerybuilder_headers:query int I;header ntext");
			structure.Append("\t");
			structure.Append("squerybuilder_colors:query int I;color varchar(11)");
			structure.Append("\t");
			structure.Append("sselect:line int I;form int;var int;col int;col1 int;operator int;col2 int;col3 int;value nvarchar(250)");
			structure.Append("\t");
			structure.Append("ssynchronization_ids:form int Ifromid;fromid int;toid int");
			structure.Append("\t");
			structure.Append("sexport:name nvarchar(250);form int I;driver int;cs nvarchar(250);dbname nvarchar(250)");
			structure.Append("\t");
			structure.Append("sexportcolumns:export int I;dbname nvarchar(250);dbtype varchar(7);columnid int FKscolumns;value nvarchar(250)");
			structure.Append("\t");
			structure.Append("ssynchronization_ids2:form int Ifinalid;finalid int;id2 int");
			structure.Append("\t");
			structure.Append("squerybuilder_joins:query int I;type varchar(5);form int I;f1 int;c1 int;c1value nvarchar(250);c2 int;andor int;f1_2 int;c1_2 int;c1_2value nvarchar(250);c2_2 int");
			structure.Append("\t");
			structure.Append("scolorpicker:color varchar(11)");
			structure.Append("\t");
			structure.Append("sclearcache:name varchar(50);date datetime");
			structure.Append("\t");
			structure.Append("sonlineusers:session varchar(50);id2 int;loginname nvarchar(250);ip varchar(50);login datetime;activity datetime;local varchar(5);internal_license varchar(5);external_license varchar(5)");
			return structure.ToString();
		}

		// pro upgrade
		public static string B()
		{
			// Same format as A, holding a single table and no tab.
			StringBuilder structure = new StringBuilder();
			structure.Append("susers:synchro varchar(5)");
			return structure.ToString();
		}

		/// <summary>
		/// Example: "sapps_rights:appid int FKsapps;groupid int I" gives a form named sapps_rights
		/// whose appid column has fkform "sapps", and whose groupid column has ui true and uicol
		/// "". A table segment without ':' or a column with fewer than two tokens throws
		/// IndexOutOfRangeException.
		/// </summary>
		public DbStructure(string structure, DbConnection conn)
		{
			string[] forms = structure.Split('\t'), cols, str;
			int i, j;
			bool ui;
			string uicol, fkform;
			Forms = new DbForm[forms.Length];
			for (i = 0; i < forms.Length; i++)
			{
				cols = forms[i].Split(':');
				// Passes the table name and its position i in the string.
				Forms[i] = new DbForm(0, cols[0], i, null, conn);
				cols = cols[1].Split(';');
				Forms[i].Columns = new DbColumn[cols.Length];
				for (j = 0; j < cols.Length; j++)
				{
					str = cols[j].Split(' ');
					ui = false;
					uicol = null;
					fkform = null;
					// Flags start at the third token. "I" is tested before "FK", a later "I" token
					// overwrites uicol, and tokens with any other prefix are ignored.
					for (int k = 2; k < str.Length; k++)
					{
						if (str[k].StartsWith("I"))
						{
							ui = true;
							uicol = str[k].Substring(1);
						}
						else if (str[k].StartsWith("FK"))
							fkform = str[k].Substring(2);
					}
					Forms[i].Columns[j] = new DbColumn(0, str[0], str[1], ui, uicol, fkform, conn);
				}
			}
		}

		/// <summary>
		/// Linear, case-sensitive search that returns the first match, or null when no form has the
		/// name.
		/// </summary>
		public DbForm Form(string name)
		{
			foreach (DbForm f in Forms)
				if (f.Name == name)
					return f;
			return null;
		}

		/// <summary>
		/// Same match rule as Form, without returning the form.
		/// </summary>
		public bool Contains(string name)
		{
			foreach (DbForm f in Forms)
				if (f.Name == name)
					return true;
			return false;
		}
	}

	/// <summary>
	/// Only one of the two provider transactions is set, chosen by the connection's driver; every
	/// member switches on that driver.
	/// </summary>
	public class DbTransaction
	{
		private DbDriver driver;
		private System.Data.SqlClient.SqlTransaction trans;
		private FirebirdSql.Data.FirebirdClient.FbTransaction trans3;
		private IsolationLevel iso;

		/// <summary>
		/// The transaction begins inside the constructor.
		/// </summary>
		public DbTransaction(DbConnection conn, IsolationLevel iso)
		{
			driver = conn.Driver;
			this.iso = iso;
			switch (driver)
			{
				default:
					// Every driver other than Firebird goes through the SqlClient connection.
					trans = conn.SqlConnection.BeginTransaction(iso);
					break;
				// Isolation mapping: Serializable becomes Consistency, RepeatableRead or Snapshot
				// becomes Concurrency, and every other level becomes ReadCommitted with
				// RecVersion.
				case DbDriver.Firebird:
					// Waits for locks, as SqlClient does: the provider's own transactions do not,
					// and fail DDL with "object ... is in use" on a table whose rows a connection
					// of the pool has changed.
					trans3 = conn.FbConnection.BeginTransaction(new FirebirdSql.Data.FirebirdClient.FbTransactionOptions { TransactionBehavior = FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.Wait | (iso == IsolationLevel.Serializable ? FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.Consistency : iso == IsolationLevel.RepeatableRead || iso == IsolationLevel.Snapshot ? FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.Concurrency : FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.ReadCommitted | FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.RecVersion) });
					break;
			}
		}

		public IsolationLevel IsolationLevel
		{
			get
			{
				switch (driver)
				{
					default:
						return trans.IsolationLevel;
					case DbDriver.Firebird:
						// A transaction begun from options does not know its level.
						return iso;
				}
			}
		}

		/// <summary>
		/// Passes the call straight to the provider transaction; this class keeps no finished state
		/// of its own.
		/// </summary>
		public void Commit()
		{
			switch (driver)
			{
				default:
					trans.Commit();
					break;
				case DbDriver.Firebird:
					trans3.Commit();
					break;
			}
		}

		public void Rollback()
		{
			switch (driver)
			{
				default:
					trans.Rollback();
					break;
				case DbDriver.Firebird:
					trans3.Rollback();
					break;
			}
		}

		/// <summary>
		/// Null when the connection used Firebird; FbTransaction is null in the other case.
		/// </summary>
		internal System.Data.SqlClient.SqlTransaction SqlTransaction
		{
			get { return trans; }
		}

		internal FirebirdSql.Data.FirebirdClient.FbTransaction FbTransaction
		{
			get { return trans3; }
		}
	}
}
