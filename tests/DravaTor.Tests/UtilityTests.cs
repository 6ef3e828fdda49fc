/*
 * Unit tests for the stand-alone helpers: formula evaluation, translations, per-language
 * formatting of a DravaTorUser, HTML and text conversion, search conditions, encryption and
 * signatures, files, dBase files, VAT rates and language codes. Most tests call the helpers
 * directly. A few start a TestRequest for helpers that read the browser or write to the response,
 * then set HttpContext.Current back to null, and a few open the database through Db.Open.
 * MakeCertificates is internal so ShopTests can reuse its openssl-made key pairs.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web;
using DravaTor;
using Xunit;

namespace DravaTor.Tests
{
	public class UtilityTests
	{
		[Fact]
		public void FormulasFollowPrecedenceAndFunctions()
		{
			LexicalAnalyzer la = new LexicalAnalyzer("en");
			// Multiplication binds tighter, so 3 × 4 is taken first: 2 + 12 = 14.
			Assert.Equal(14, la.ToDouble("2+3*4"));
			Assert.Equal(20, la.ToDouble("(2+3)*4"));
			Assert.Equal(1, la.ToDouble("abs(cos(0))"));
			Assert.Equal(-1, la.ToDouble("-3+2"));
			// 7/2 = 3.5 comes out as 3 from ToInt32.
			Assert.Equal(3, la.ToInt32("7/2"));
			Assert.Equal(1.3, MathExt.Round(1.25, 1));
			// Halves round away from zero (-2.5 to -3), unlike Math.Round's default of rounding to
			// even, which gives -2.
			Assert.Equal(-3, MathExt.Round(-2.5));
		}

		[Theory]
		[InlineData("1/0", "Division by zero (1/0)")]
		[InlineData("(1+2", "Right parenthesis expected ((1+2)")]
		[InlineData("cos 1", "Left parenthesis expected (cos 1)")]
		[InlineData("foo(1)", "Unknown function 'foo'")]
		[InlineData("*2", "Syntax error (*2)")]
		public void FormulaErrorsNameTheProblem(string formula, string message)
		{
			LexicalAnalyzer la = new LexicalAnalyzer("en");
			// Each message names the problem and, except for an unknown function, quotes the
			// formula in parentheses.
			Assert.Equal(message, Assert.ThrowsAny<Exception>(() => la.ToDouble(formula)).Message);
			// The _NoError variant returns 0 instead of throwing.
			Assert.Equal(0, la.ToDouble_NoError(formula));
		}

		[Fact]
		public void DictionaryTranslatesLanguageTags()
		{
			NETGeniumDictionary dictionary = new NETGeniumDictionary("cs");
			Assert.Equal("and", dictionary["And"]);
			// Translate picks the text after "#<language>:"; text without tags comes back
			// unchanged for any language.
			Assert.Equal("Ahoj", NETGeniumDictionary.Translate("#cs:Ahoj#en:Hello", "cs"));
			Assert.Equal("Hello", NETGeniumDictionary.Translate("#cs:Ahoj#en:Hello", "en"));
			Assert.Equal("Hello", NETGeniumDictionary.Translate("Hello", "de"));

			string dir = Config.RootPath + "Config\\Resources\\en\\";
			Directory.CreateDirectory(dir);
			// Resource lines have the form number="text".
			File.WriteAllText(dir + "Strings.txt", "1=\"One\"\r\n3=\"Three\"\r\n");
			NETGeniumDictionary2 strings = new NETGeniumDictionary2("de");
			Assert.Equal("Three", strings[3]);
			// A "de" dictionary here gets its values from the en file just written; a number
			// missing there yields "<number>_NOT_TRANSLATED".
			Assert.Equal("2_NOT_TRANSLATED", strings[2]);
		}

		[Fact]
		public void UserFormatsForLanguage()
		{
			DravaTorUser en = new DravaTorUser();
			DateTime date = new DateTime(2031, 1, 6, 14, 5, 0);
			Assert.Equal("06/01/2031", en.FormatDate(date));
			// A default user writes day/month/year, and 6 January 2031 falls in week 2.
			Assert.Equal("06/01/2031 (week 2)", en.FormatDate(date, true));
			Assert.Equal("1,234.5", en.FormatDouble(1234.5));
			Assert.Equal("Hello", en.Translate("#cs:Ahoj#en:Hello"));
			// Empty parts are skipped together with their separator.
			Assert.Equal("a, c", en.Join(", ", "a", "", "c"));
			Assert.Equal("”<b>x</b>”", en.InDoubleQuotes("x", true));
			// A negative time "-1:30" keeps its sign and is padded to two hour digits.
			Assert.Equal("-01:30", en.FormatDateTime("-1:30", false, Parser.Format.TimeWithPadding, false));
			Assert.Equal("Mon 06/01/2031 14:05", en.FormatDateTime(date, false, Parser.Format.DateTimeWithDayAbbreviation, false));
			Assert.Equal("1 day 2 hours 3 minutes 0 seconds", en.FormatTimeSpan(new TimeSpan(1, 2, 3, 0)));
			Assert.Equal("2 months", en.FormatMonths(2));

			DbConnection conn = Db.Open();
			int id = new DataSaver("susers", 0, new DbCommand(conn), "loginname", Db.Unique("cs"), "lng", "cs").Execute();
			DravaTorUser cs = new DravaTorUser(id, conn);
			conn.Close();
			// A user saved with lng "cs" writes dates with dots, decimals with a comma, and opens
			// quotes with „.
			Assert.Equal("06.01.2031", cs.FormatDate(date));
			Assert.Equal("1,5", cs.FormatDouble(1.5));
			Assert.Equal("„<b>x</b>”", cs.InDoubleQuotes("x", true));
		}

		[Fact]
		public void TablesAsHtmlAndText()
		{
			DataTable table = new DataTable();
			table.Columns.Add("name");
			table.Columns.Add("n", typeof(int));
			table.Rows.Add("a<b", 1);
			table.Rows.Add("long name", 22);
			DravaTorUser user = new DravaTorUser();
			// "name!Name" shows the name column under the header Name; cell text is HTML-escaped.
			string html = user.FormatDataTable(table, null, true, "name!Name", "n|");
			Assert.Contains("<td valign=\"top\" class=\"fdvh\">Name</td>", html);
			Assert.Contains("a&lt;b", html);
			Assert.Contains("align=\"right\">22</td>", html);
			// Each text column is padded to its widest value plus one space: "long name" has 9
			// characters, so the name column is 10 wide.
			Assert.Equal("name      n\r\na<b       1\r\nlong name 22\r\n", user.FormatDataTableText(table));
			// With these flags the rows are tab-separated and no header line is written.
			Assert.Equal("a<b\t1\r\n", user.FormatDataViewText(new DataView(table, "n = 1", "", DataViewRowState.CurrentRows), false, true));
			// An empty view renders a "No entries" notice.
			Assert.Contains("No entries", user.FormatDataView(new DataView(table, "n = 5", "", DataViewRowState.CurrentRows)));
		}

		[Fact]
		public void PlainTextBecomesHtml()
		{
			DravaTorUser user = new DravaTorUser();
			// Wiki-like markup: == == headings, * list items, {| ... |} tables with ! headers and
			// | cells, and ''' bold.
			string html = user.FormatPlainText("== Title ==\r\n* one\r\n* two\r\n{|\r\n! A\r\n|-\r\n| b\r\n|}\r\nSome '''bold''' text", true);
			Assert.Contains("<h2>Title</h2>", html);
			Assert.Contains("<li>one", html);
			Assert.Contains("<th>\r\nA", html);
			Assert.Contains("<td>\r\nb", html);
			Assert.Contains("<b>bold</b>", html);
		}

		[Fact]
		public void HtmlHelpers()
		{
			Assert.Equal("ab", Html.RemoveTags("<p>a</p><br>b"));
			Assert.Equal("x", Html.GetAttribute("<a href=\"x\">", "href"));
			// Tr cuts the row template out of a table.
			Assert.Equal("<tr><td>#*#.#</td></tr>", HtmlTemplate.Tr("<table><tr><td>#*#.#</td></tr></table>"));
			// MaskHeight prefixes each height name with x, in attributes and in styles.
			Assert.Equal("<td xheight=5 style=\"xheight:2px\">", HtmlTemplate.MaskHeight("<td height=5 style=\"height:2px\">"));
			// Event handlers and script URLs inside a tag go, text outside tags stays.
			Assert.Equal("<p title=\"a > b\" >on=1</p><a href=\"go()\">b</a>", Html.RemoveUnsafeTags("<p title=\"a > b\" onclick=\"show()\">on=1</p><a href=\"javascript:go()\">b</a>"));
			Assert.Equal("<p >x</p>", new DravaTorUser().RemoveUnsafeTags("<p onclick=\"show()\">x</p>"));
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<p>a</p>\r\n\r\n<p>b</p>");
			string template = HtmlTemplate.Read(path);
			// Read joins the lines into one, replacing the line breaks with a single space, and
			// ends with a print script.
			Assert.Contains("<p>a</p> <p>b</p>", template);
			Assert.EndsWith("<script type=\"text/javascript\">window.print();</script>", template);
		}

		[Fact]
		public void BrowserFromUserAgent()
		{
			TestRequest.Start("Default.aspx", "", "Mozilla/5.0 (X11; Linux x86_64; rv:120.0) Gecko/20100101 Firefox/120.0");
			Assert.True(DomLib.IsGecko);
			Assert.False(DomLib.IsIE);
			Assert.Equal("pointer", DomLib.Hand);
			TestRequest.Start("Default.aspx", "", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)");
			Assert.True(DomLib.IsIE);
			Assert.True(DomLib.IsIE56);
			// Cleared so later tests do not see this request.
			HttpContext.Current = null;
		}

		[Fact]
		public void ProgressBarWritesToResponse()
		{
			// The returned writer collects everything written to the response.
			StringWriter output = TestRequest.Start("Default.aspx", "", "Gecko/20100101");
			ProgressBar bar = new ProgressBar("Import");
			bar.Update(40);
			bar.Update("it's done", true);
			bar.Hide();
			HttpContext.Current = null;
			string text = output.ToString();
			Assert.Contains("Import<span id=\"pb2\"></span>", text);
			Assert.Contains(".innerHTML = '40%';", text);
			// An apostrophe is escaped for the JavaScript string.
			Assert.Contains(".innerHTML += 'it\\'s done';", text);
			Assert.Contains(".style.display = 'none';", text);
		}

		[Fact]
		public void SearchConditionsAndMatches()
		{
			Search search = new Search("red \"big car\" or blue", "en", DbDriver.Firebird);
			// A quoted phrase stays one word, and "or" is kept as a word.
			Assert.Equal(new[] { "red", "big car", "or", "blue" }, Search.Words(search.Text));
			// Words are joined with AND, except where "or" stands between them; on Firebird each
			// LIKE names backslash as its escape.
			Assert.Equal("((ng_text LIKE '%red%' ESCAPE '\\') AND (ng_text LIKE '%big car%' ESCAPE '\\') OR (ng_text LIKE '%blue%' ESCAPE '\\'))", search.Condition("ng_text"));
			// On SQL Server a literal % is bracketed as [%], inside an N'' literal.
			Assert.Equal("((t LIKE N'%50[%]%'))", new Search("50%", "en", DbDriver.SqlServer).Condition("t"));
			// On Firebird too, % and _ of the search text are found as they are.
			string word = Db.Unique("w");
			DbConnection conn = Db.Open();
			DbCommand cmd = new DbCommand(conn);
			foreach (string name in new[] { word + "50% off", word + "500 items", word + "5_0" })
				new DataSaver("susergroups", 0, cmd, "name", name).Execute();
			// "50%" finds only "50% off", not "500 items", so the percent sign is matched
			// literally.
			Assert.Equal(word + "50% off", Data.ExecuteScalar("SELECT name FROM susergroups WHERE " + new Search(word + "50%", "en", DbDriver.Firebird).Condition("name"), conn));
			// "5_" finds only "5_0", so the underscore is matched literally too.
			Assert.Equal(word + "5_0", Data.ExecuteScalar("SELECT name FROM susergroups WHERE " + new Search(word + "5_", "en", DbDriver.Firebird).Condition("name"), conn));
			conn.Close();
			// Matching ignores case.
			Assert.True(search.IsPartOf("<p>A RED and BIG CAR</p>"));
			// Every word must occur, so "red car" does not match "red bike".
			Assert.False(new Search("red car", "en", DbDriver.Firebird).IsPartOf("red bike"));
			Assert.Contains("<b>red</b>", search.Highlight("a red house"));
			// A search made only of "or" yields the condition 0=2, which matches no row.
			Assert.Equal("0=2", new Search("or", "en", DbDriver.Firebird).Condition("t"));
		}

		/// <summary>
		/// A folder with the certificates a and b made by openssl: name.pfx (password "secret") and name.cer.
		/// </summary>
		internal static string MakeCertificates()
		{
			// A new GUID-named folder for each call, so calls never share files.
			string dir = Path.GetTempPath() + Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(dir);
			foreach (string name in new[] { "a", "b" }) {
				string path = dir + "/" + name;
				// A self-signed 1024-bit RSA certificate in DER form, valid two days, with an
				// unencrypted key.
				OpenSsl("req -x509 -newkey rsa:1024 -nodes -subj /CN=" + name + " -days 2 -keyout " + path + ".key -out " + path + ".cer -outform DER");
				// A PEM copy for the pkcs12 step to read.
				OpenSsl("x509 -inform DER -in " + path + ".cer -out " + path + ".pem");
				// The pfx is protected with SHA1/3DES instead of openssl's default algorithms.
				OpenSsl("pkcs12 -export -passout pass:secret -inkey " + path + ".key -in " + path + ".pem -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out " + path + ".pfx");
			}
			return dir;
		}

		static void OpenSsl(string args)
		{
			Process process = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true });
			// stderr is drained before WaitForExit so a full pipe cannot stall openssl.
			process.StandardError.ReadToEnd();
			process.WaitForExit();
		}

		[Fact]
		public void EncryptionAndSignatures()
		{
			string secret = Security.Encrypt("pass word", "key", "iv");
			Assert.NotEqual("pass word", secret);
			Assert.Equal("pass word", Security.Decrypt(secret, "key", "iv"));

			string file = Path.GetTempFileName();
			File.WriteAllText(file, "file content");
			Security.EncryptFile(file, "key", "iv");
			Assert.NotEqual("file content", File.ReadAllText(file));
			Security.DecryptFile(file, "key", "iv");
			Assert.Equal("file content", File.ReadAllText(file));
			Assert.NotEqual("", Security.GetTempPassword("x"));
			// Two calls with the same input give different passwords.
			Assert.NotEqual(Security.GetTempPassword("x"), Security.GetTempPassword("x"));

			string dir = MakeCertificates();
			string signature = Security.CreateSignature("amount=100", dir + "/a.pfx", "secret");
			Assert.Null(Security.VerifySignature(signature, "amount=100", dir + "/a.cer"));
			// Changed data and a different certificate both give "Digest Not Verified".
			Assert.Equal("Digest Not Verified", Security.VerifySignature(signature, "amount=999", dir + "/a.cer"));
			Assert.Equal("Digest Not Verified", Security.VerifySignature(signature, "amount=100", dir + "/b.cer"));
		}

		[Fact]
		public void FilesReadWriteListAndDelete()
		{
			string dir = Path.GetTempPath() + Guid.NewGuid().ToString("N") + "/";
			Directory.CreateDirectory(dir + "sub");
			Files.Write(dir + "a.txt", "ěšč", Encoding.UTF8);
			Files.WriteLine(dir + "sub/b.txt", "line");
			Assert.Equal("ěšč", Files.Read(dir + "a.txt"));
			Assert.Equal(Encoding.UTF8, Files.GetEncoding(dir + "a.txt"));
			// WriteLine writes the text as one line, which ReadLines returns.
			Assert.Equal(new System.Collections.ArrayList { "line" }, Files.ReadLines(dir + "sub/b.txt"));
			Assert.Equal(2, Files.Get(dir).Count);
			// a.txt exists, so the next free name is "a (2).txt".
			Assert.Equal(dir + "a (2).txt", Files.UniquePath(dir + "a.txt"));
			Assert.Equal("1 kB", Files.Size(1024));
			using (new FileStream(dir + "a.txt", FileMode.Open, FileAccess.Read, FileShare.Read))
				Assert.Equal(6, Files.Size(dir + "a.txt"));
			string temp = Files.CreateTempDirectory();
			Assert.True(Directory.Exists(temp));
			Files.Delete(dir + "a.txt");
			Assert.False(File.Exists(dir + "a.txt"));
		}

		[Fact]
		public void DbaseRoundTrip()
		{
			DataTable table = new DataTable();
			table.Columns.Add("NAME");
			table.Columns.Add("QTY", typeof(int));
			table.Columns.Add("PRICE", typeof(double));
			table.Columns.Add("DAY");
			// Dbf.Date gives the yyyyMMdd text read back below as "20310203".
			table.Rows.Add("Apple pie", 12, 3.5, Dbf.Date(new DateTime(2031, 2, 3)));
			// Types C, I, N and D with widths; PRICE has 2 decimals.
			Dbf.Column[] columns = { new Dbf.Column("NAME", "C", 20, 0), new Dbf.Column("QTY", "I", 5, 0), new Dbf.Column("PRICE", "N", 8, 2), new Dbf.Column("DAY", "D", 8, 0) };
			string path = Path.GetTempFileName();
			Dbf.Write(path, new DateTime(2031, 1, 1), new DataView(table), columns);
			DataTable data;
			Dbf.Column[] read;
			Dbf.Read(path, out data, out read);
			Assert.Equal(4, read.Length);
			Assert.Equal("Apple pie", data.Rows[0]["NAME"]);
			Assert.Equal(12, data.Rows[0]["QTY"]);
			Assert.Equal(3.5, data.Rows[0]["PRICE"]);
			Assert.Equal("20310203", data.Rows[0]["DAY"]);

			// Two files written at once each get their own rows.
			for (int i = 0; i < 5000; i++) table.Rows.Add("row " + i, i, i / 4.0, "");
			string first = Path.GetTempFileName(), second = Path.GetTempFileName();
			System.Threading.Tasks.Parallel.Invoke(
				() => Dbf.Write(first, new DateTime(2031, 1, 1), new DataView(table), columns),
				() => Dbf.Write(second, new DateTime(2031, 1, 1), new DataView(table, "QTY < 100", "", DataViewRowState.CurrentRows), columns));
			Dbf.Read(first, out data, out read);
			Assert.Equal(5001, data.Rows.Count);
			Dbf.Read(second, out data, out read);
			Assert.Equal(101, data.Rows.Count);
		}

		[Fact]
		public void VatRatesInFormulaText()
		{
			DravaTorUser user = new DravaTorUser();
			string value = "ngvatrates(\"CZ\", \"2012-06-01\")";
			// Eval replaces the function call in the text with its result, rates joined by ";".
			StringAnalyzer.Eval(ref value, null, user, null);
			Assert.Equal("20;14;0", value);
			Assert.Equal("21", DravaTor.Finance.DPH.ngdph(new[] { "2020-01-01" }));
			// For a date in 2000 both rates come back as 0.
			Assert.Equal(new[] { 0, 0 }, DravaTor.Finance.VAT.Rates("CZ", new DateTime(2000, 1, 1)));
			Assert.Contains("DE", DravaTor.Finance.VAT.ngvat().Split(';'));
		}

		[Fact]
		public void LanguagesFallBackToEnglish()
		{
			Assert.Equal("cs", Language.Convert("cz"));
			// An unknown code falls back to "en".
			Assert.Equal("en", Language.Convert("xx"));
			// For a folder that does not exist, Get returns this fixed list.
			Assert.Equal(new[] { "ar", "cs", "de", "en", "fr" }, Language.Get("/no/such/dir"));
		}
	}
}
