/*
 * Models one page of a site backed by a row in a shared page table, and bundles the static helpers
 * the site's pages and application events call. Instance members read page attributes, with a
 * column loaded into the shared table the first time it is asked for, and can walk up the parent
 * chain until a usable value is found. Content splits the page's HTML body into sections at dash
 * separators. Static members redirect requests, turn errors into a redirect, expand [[...]] markup
 * into HTML, rewrite HTML tags into XHTML form, build meta tags, make URL identifiers and pick a
 * language for the home page. The Setup methods attach client-side script to form controls. The
 * two regexes and the dictionary are created on first use and then reused.
 */
namespace DravaTor.Web
{
	using System;
	using System.Configuration;
	using System.Data;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;

	public class Page
	{
		/// <summary>
		/// The page collection this page belongs to. Its shared table, connection, table index and
		/// filter feed InitAttribute, and its id index feeds the parent walk. When it is null, the
		/// attribute methods return an empty string and InitAttribute does nothing.
		/// </summary>
		internal Pages pages = null;
		/// <summary>
		/// This page's own row in the shared table. A column added by InitAttribute shows up here
		/// only because this row is one of pages.DataTable's rows.
		/// </summary>
		internal DataRow DataRow = null;
		public string Language = null;
		public string Name = "";
		public string Title = "";
		/// <summary>
		/// Raw HTML body that Content splits into sections.
		/// </summary>
		internal string content = "";

		public int ID;
		public int PID;
		public string Identifier;
		public string Url;

		/// <summary>
		/// Passes when the page defines no Page_ClientValidate function, or when that function
		/// reports valid input.
		/// </summary>
		private const string ValidationCondition = "(typeof(Page_ClientValidate) != 'function' || Page_ClientValidate())";
		/// <summary>
		/// Click-handler prefix that cancels the click when validation fails; SetupWait places it
		/// before the wait text is shown.
		/// </summary>
		private const string Validation = "if (!" + ValidationCondition + ") return false; ";
		/// <summary>
		/// Built on first use by WriteXhtml and Content, then reused by every later call.
		/// </summary>
		private static Regex rTag, rP;

		/// <summary>
		/// Created on first need by SetupSearch or SetupWait in the page's Language; it supplies
		/// the alert and wait texts.
		/// </summary>
		private NETGeniumDictionary dictionary = null;

		public Page()
		{
			Language = Config.Web_Language;
		}

		/// <summary>
		/// Adds a column to the shared page table on first request, filling it for every loaded
		/// page from one query; later calls for the same column return at once.
		/// </summary>
		public void InitAttribute(string columnName)
		{
			if (pages == null)
				return;
			// Testing for the column inside the lock lets only one caller add it, so concurrent
			// requests never add the column twice or read it half filled.
			lock (pages.DataTable)
				if (!pages.DataTable.Columns.Contains(columnName))
				{
					// Loads only id and the wanted column, using the collection's table index and
					// filter, then indexes the result by id for the copy below.
					DataTable dt = Data.Get("SELECT id, " + columnName + " FROM ng_webovastranka" + pages.dti + pages.where + " ORDER BY id", pages.conn);
					System.Collections.Hashtable ht = Data.Hashtable(dt);
					// The column takes the type of the queried column. Rows with no match in the
					// query keep a null value, which Attributes turns into an empty string.
					pages.DataTable.Columns.Add(columnName, dt.Columns[1].DataType);
					foreach (DataRow dr in pages.DataTable.Rows)
					{
						DataRow dataRow = Data.DataRow(ht, (int) dr["id"]);
						if (dataRow != null)
							dr[columnName] = dataRow[columnName];
					}

					dt.Dispose();
					dt = null;
				}
		}

		/// <summary>
		/// Vrati hodnotu zadaneho atributu web stranky.
		/// </summary>
		/// <param name="columnName">Jmeno atributu</param>
		/// <returns>Hodnota zadaneho atributu</returns>
		public string Attributes(string columnName)
		{
			if (pages == null || DataRow == null)
				return "";
			// Ensures the column exists before it is read; a null value reads as an empty string.
			InitAttribute(columnName);
			return DataRow[columnName].ToString();
		}
		
		/// <summary>
		/// Rekurzivne vrati hodnotu jmena atributu. Pokud atribut nema danou hodnotu, hleda se u rodic.
		/// </summary>
		/// <param name="columnName">Jmeno atributu</param>
		/// <param name="noiseValues"><strong>String</strong> Pole<br />Hodnota atributu, kterou se ma ignorovat pri hledani hodnoty atributu</param>
		/// <returns>String</returns>
		public string Attributes_SearchRecursive(string columnName, params string[] noiseValues)
		{
			if (pages == null || DataRow == null)
				return "";

			InitAttribute(columnName);
			
			string value = "";
			// Starts at this page and climbs through pid. The loop ends on the first non-empty
			// value not in noiseValues, or when an id is missing; in that case it returns the last
			// value read. Example: page 5 has "" and pid 2, page 2 has noise value "x" and pid 0,
			// and id 0 is absent, so the result is "x".
			int pid = ID;
			while (true)
			{
				DataRow dataRow = Data.DataRow(pages.data.Hashtable, pid);
				if (dataRow == null)
					break;
				value = dataRow[columnName].ToString();
				if (value.ToString().Length > 0)
				{
					bool ok = true;
					foreach (string s in noiseValues)
						if (value == s)
						{
							ok = false;
							break;
						}
					if (ok)
						break;
				}
				// No usable value here, so the parent is tried next.
				pid = Parser.ToInt32(dataRow["pid"]);
			}
			return value;
		}

		/// <summary>
		/// Vrati text ze zadaneho odstavce.
		/// </summary>
		/// <param name="index">Index odstavce</param>
		/// <returns>String</returns>
		public string Content(int index)
		{
			// An index of -1 returns the whole body unsplit.
			if (index == -1)
				return content;
			
			// Maps each separator's offset to its length. The sorted list keeps both kinds in
			// document order. The two kinds cannot start at the same offset, because one begins
			// with "<" and the other with "-", so Add never meets a duplicate key.
			System.Collections.SortedList ht = new System.Collections.SortedList();
			string s = content.ToLower();
			int i = 0;
			// Searching a lowercased copy matches separators in any letter case; the offsets found
			// are then applied to content itself.
			while (i < s.Length && (i = s.IndexOf("<p>----</p>", i)) != -1)
			{
				ht.Add(i, 11);
				i++;
			}
			i = 0;
			while (i < s.Length && (i = s.IndexOf("----<br>", i)) != -1)
			{
				ht.Add(i, 8);
				i++;
			}


			// n separators give n+1 sections, numbered 0 to n. An index above n yields an empty
			// string, and index n is the tail after the last separator.
			if (ht.Count < index)
				return "";

			// Example: "A<p>----</p>B----<br>C" has separators at 1 (length 11) and 13 (length 8).
			// Index 1 starts at 12 and takes 13-12=1 character, "B"; index 2 takes everything from
			// 21, "C".
			i = index == 0 ? 0 : (int) ht.GetKey(index - 1) + (int) ht.GetByIndex(index - 1);
			string value = ht.Count == index ? content.Substring(i) : content.Substring(i, (int) ht.GetKey(index) - i);
			// Drops any number of leading empty paragraphs, each 13 characters long.
			for (; value.ToLower().StartsWith("<p>&nbsp;</p>"); value = value.Substring(13)) ;
			// For the validator, lists are moved out of paragraphs. "<p>x<ul><li>y</li></ul>z</p>"
			// becomes "<p>x</p><ul><li>y</li></ul><p>z</p>".
			if (DomLib.IsW3CValidator)
			{
				if (rP == null)
					rP = new Regex("<p[^>]*>.+?</p>", RegexOptions.Singleline);
				i = 0;
				Match m;
				while (i < value.Length && (m = rP.Match(value, i)).Success)
				{
					s = value.Substring(m.Index, m.Length);
					int a = s.IndexOf("<ul>"), b = s.IndexOf("<ol>");
					if (a != -1 || b != -1)
					{
						// Whichever list kind opens first decides. The paragraph is closed before
						// its first opening tag and reopened after its last closing tag; with no
						// closing tag the fragment is left unchanged.
						if (a != -1 && (b == -1 || b > a))
						{
							if (s.LastIndexOf("</ul>") != -1)
							{
								s = s.Substring(0, a) + "</p>" + s.Substring(a);
								a = s.LastIndexOf("</ul>") + 5;
								s = s.Substring(0, a) + "<p>" + s.Substring(a);
							}
						}
						else
							if (s.LastIndexOf("</ol>") != -1)
							{
								s = s.Substring(0, b) + "</p>" + s.Substring(b);
								b = s.LastIndexOf("</ol>") + 5;
								s = s.Substring(0, b) + "<p>" + s.Substring(b);
							}
						value = value.Substring(0, m.Index) + s + value.Substring(m.Index + m.Length);
					}
					// Resumes after the rewritten fragment's new length, so the inserted tags are
					// not matched again.
					i = m.Index + s.Length;
				}
				// Removes the empty paragraphs the split can leave, unwraps horizontal rules and
				// drops clearing divs.
				value = value.Replace("<p></p>", "").Replace("<p><hr></p>", "<hr>").Replace("<div style=\"clear:both\"></div>", "");
			}
			return value;
		}

		public static void Application_BeginRequest()
		{
			// Any request URL with a "/cz/" segment is redirected to the same URL with "/cs/".
			if (HttpContext.Current != null)
			{
				string value = HttpContext.Current.Request.Url.ToString();
				if (value.IndexOf("/cz/") != -1)
					HttpContext.Current.Response.Redirect(value.Replace("/cz/", "/cs/"));
			}
		}

		public static void Application_Error()
		{
			// Skipped while the error page itself is being served, so a failure there does not
			// redirect back to it in a loop.
			if (HttpContext.Current != null && Config.PageIdentifier.ToLower() != "error")
			{
				// The exception and URL are kept in session so the error page can show them after
				// the redirect. An error before session state is acquired, such as a request for a
				// missing page, has no session and keeps nothing.
				if (HttpContext.Current.Session != null)
				{
					HttpContext.Current.Session["Error"] = HttpContext.Current.Server.GetLastError().GetBaseException();
					HttpContext.Current.Session["ErrorPage"] = HttpContext.Current.Request.Url.ToString();
				}
				// Clearing the error stops the framework's own error page from replacing the
				// redirect.
				HttpContext.Current.Server.ClearError();
				HttpContext.Current.Response.Redirect("Default.aspx?Error");
			}
		}

		public static void Global_PostRequestHandlerExecute()
		{
			// Only .aspx requests answering with text/html get the TrimStream filter, and only
			// when the TrimResponseStream app setting parses as true.
			if (HttpContext.Current != null && HttpContext.Current.Request.FilePath.EndsWith(".aspx") && HttpContext.Current.Response.ContentType == "text/html")
				if (Parser.ToBool(ConfigurationSettings.AppSettings["TrimResponseStream"]))
					HttpContext.Current.Response.Filter = new TrimStream(HttpContext.Current.Response);
		}

		// Logovani a statistika

		public void LogVisit(DbConnection conn, params string[] excludeIdentifiers)
		{
			// Aggregation runs on every call, before any of the early returns below.
			new AggregateStatistics().Execute();

			// Ignorovani robotu
			string s = this.Identifier.ToLower();
			// Identifiers containing '/' or '%', and the basket, error and logout pages, are never
			// logged.
			if (s.IndexOf('/') != -1 || s.IndexOf('%') != -1 || s == "basket" || s == "error" || s == "logout")
				return;

			// Ignorovani specialich identifikatoru stranek
			foreach (string value in excludeIdentifiers)
				if (value == s)
					return;

			if (Config.Robot || Config.Web_ExcludeIPFromLogging(HttpContext.Current.Request.UserHostAddress))
				return;

			string identifier = Identifier;
			string dti        = Config.Web_DatabaseTableIndex;

			// Any casing of the default page is logged under one spelling.
			if (s == "default.aspx")
				identifier = "Default.aspx";

			int visitId = Config.Web_VisitID;

			// A zero id means no visit row exists yet. One is inserted, and its id is stored so
			// later page views reuse it instead of inserting another row.
			if (visitId == 0)
			{
				DbCommand command = new DbCommand(conn);
				DataSaver dataSaver = new DataSaver("ng_navsteva" + dti, 0, command);

				dataSaver.Add("ng_jazyk", this.Language);
				dataSaver.Add("ng_datum", DateTime.Now);
				dataSaver.Add("ng_ip",    HttpContext.Current.Request.UserHostAddress);
				dataSaver.Add("ng_navstiveno", 0);
				dataSaver.Add("ng_email", Customer.Email);
				if (HttpContext.Current.Request.UrlReferrer != null)
				{
					string referer = HttpContext.Current.Request.UrlReferrer.ToString();
					// The referrer is cut to its first 250 characters.
					if (referer.Length > 250)
						referer = referer.Substring(0, 250);
					dataSaver.Add("ng_referer", referer);
				}
				Config.Web_VisitID = visitId = dataSaver.Execute();
				command.Dispose();
			}

			// Each page view that passes the filters is logged against the visit id.
			new LogVisit(visitId, this.Language, HttpContext.Current.Request.UserHostAddress, identifier, Customer.Email).Execute();
		}

		public string Path(string separator)
		{
			// Delegates to the collection with this page's name and parent id.
			return pages.Path(Name, PID, separator, true);
		}

		public static string MetaTags(string title, string language)
		{
			return MetaTags(title, language, null, null);
		}

		/// <summary>
		/// Only the title is HTML-encoded. Description and keywords have only double quotes
		/// escaped, and each is left out when null or empty. The charset comes from the response's
		/// encoding.
		/// </summary>
		public static string MetaTags(string title, string language, string description, string keywords)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<title>");
			sb.Append(Html.Encode(title));
			sb.Append("</title>");
			sb.Append("\r\n\t\t<meta http-equiv=\"Content-Type\" content=\"text/html; charset=");
			sb.Append(HttpContext.Current.Response.ContentEncoding.BodyName);
			sb.Append("\">");
			sb.Append("\r\n\t\t<meta http-equiv=\"Content-Language\" content=\"");
			sb.Append(language);
			sb.Append("\">");
			if (description != null && description.Length > 0)
			{
				sb.Append("\r\n\t\t<meta name=\"description\" content=\"");
				sb.Append(description.Replace("\"", "&quot;"));
				sb.Append("\">");
			}
			if (keywords != null && keywords.Length > 0)
			{
				sb.Append("\r\n\t\t<meta name=\"keywords\" content=\"");
				sb.Append(keywords.Replace("\"", "&quot;"));
				sb.Append("\">");
			}
			sb.Append("\r\n\t\t<meta name=\"author\" content=\"DravaTor\">");
			sb.Append("\r\n\t\t<meta name=\"robots\" content=\"index,follow\">");
			sb.Append("\r\n\t\t<meta name=\"revisit-after\" content=\"1 days\">");
			sb.Append("\r\n\t\t<meta name=\"googlebot\" content=\"index,follow,snippet,archive\">");
			return sb.ToString();
		}

		/// <summary>
		/// Nahradi v textu vsechny vyrazy [[...]] jejich HTML podobou.
		/// </summary>
		/// <param name="value">Text</param>
		/// <param name="evaluator">Vlastni vyhodnoceni vyrazu</param>
		/// <returns>String</returns>
		public static string Eval(string value, ObjectEvaluator evaluator)
		{
			// Expands each [[...]] from left to right. Nested expressions are expanded first by
			// recursion. The text before the first '|' is the name and the rest becomes arguments.
			// A custom evaluator gets first try, then the anchor, image, frame and video prefixes,
			// then a link.
			Arguments arguments = new Arguments();
			int pos = 0, end, i, count;
			// End offset of the last replacement; quote counting stops here, so quotes in
			// generated HTML are not counted.
			int lastEnd = -1;
			while (pos < value.Length && (pos = value.IndexOf("[[", pos)) != -1)
			{
				count = 0;
				i = pos;
				pos += 2;

				// Vyraz uvnitr uvozovek se nevyhodnocuje
				while (i > 0 && (i = value.LastIndexOf('"', i - 1)) > lastEnd)
					count++;
				if (count % 2 == 1)
					continue;

				// Finds the matching "]]", counting nested "[[" and ignoring brackets inside
				// quotes. When i stops, it points at the closing pair.
				count = 1;
				bool inQuotes = false;
				for (i = pos; i < value.Length; i++)
				{
					if (value[i] == '"')
						inQuotes = !inQuotes;
					else if (!inQuotes)
					{
						if (value[i] == '[' && i < value.Length - 1 && value[i + 1] == '[')
						{
							count++;
							i++;
						}
						else if (value[i] == ']' && i < value.Length - 1 && value[i + 1] == ']')
						{
							count--;
							if (count == 0)
								break;
							i++;
						}
					}
				}
				// With no match, the expression stays as text; pos is already past "[[", so
				// scanning goes on.
				if (count != 0)
					continue;

				arguments.Clear();
				end = i;
				// The inner text is expanded first, so an inner [[...]] can produce the name or
				// arguments.
				string name = Eval(value.Substring(pos, end - pos), evaluator);
				int separator = name.IndexOf('|');
				if (separator != -1)
				{
					arguments = new Arguments(name.Substring(separator + 1));
					name = name.Substring(0, separator);
				}

				// A non-null evaluator result replaces the whole expression as given.
				string result = evaluator != null ? evaluator.Invoke(name, arguments, null) : null;
				if (result != null)
					name = result;
				else if (name.StartsWith("Kotva:") || name.StartsWith("Anchor:"))
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("<a name=\"");
					sb.Append(name.Substring(name.IndexOf(':') + 1));
					sb.Append("\"></a>");
					name = sb.ToString();
				}
				else if (name.StartsWith("Obrázek:") || name.StartsWith("Obrazek:") || name.StartsWith("Image:"))
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("<img src=\"");
					sb.Append(name.Substring(name.IndexOf(':') + 1));
					sb.Append("\"");
					foreach (Argument argument in arguments)
					{
						sb.Append(" ");
						sb.Append(argument.Name);
						sb.Append("=\"");
						sb.Append(argument.Value);
						sb.Append("\"");
					}
					// Given arguments are copied through, and alt, border and align get defaults
					// when absent. "[[Image:a.png]]" gives <img src="a.png" alt="" border="0"
					// align="left">.
					if (arguments.Value("alt") == null)
						sb.Append(" alt=\"\"");
					if (arguments.Value("border") == null)
						sb.Append(" border=\"0\"");
					if (arguments.Value("align") == null)
						sb.Append(" align=\"left\"");
					sb.Append(">");
					name = sb.ToString();
				}
				else if (name.StartsWith("Rám:") || name.StartsWith("Ram:") || name.StartsWith("Frame:"))
				{
					// Width or height parsing to zero becomes 100. Other arguments are copied, and
					// scrolling and frameborder get defaults when absent.
					int width = Parser.ToInt32(arguments.Value("width")),
						height = Parser.ToInt32(arguments.Value("height"));
					StringBuilder sb = new StringBuilder();
					sb.Append("<iframe src=\"");
					sb.Append(name.Substring(name.IndexOf(':') + 1));
					sb.Append("\" width=\"");
					sb.Append(width == 0 ? 100 : width);
					sb.Append("\" height=\"");
					sb.Append(height == 0 ? 100 : height);
					sb.Append("\"");
					foreach (Argument argument in arguments)
						if (argument.Name != "width" && argument.Name != "height")
						{
							sb.Append(" ");
							sb.Append(argument.Name);
							sb.Append("=\"");
							sb.Append(argument.Value);
							sb.Append("\"");
						}
					if (arguments.Value("scrolling") == null)
						sb.Append(" scrolling=\"no\"");
					if (arguments.Value("frameborder") == null)
						sb.Append(" frameborder=\"0\"");
					sb.Append("></iframe>");
					name = sb.ToString();
				}
				else if (name.StartsWith("Video:"))
				{
					int width = Parser.ToInt32(arguments.Value("width")),
						height = Parser.ToInt32(arguments.Value("height"));
					name = name.Substring(name.IndexOf(':') + 1);
					// Tags are stripped from the name for the first argument; the link's href
					// supplies the source.
					name = Attachment.Video(Html.RemoveTags(name), new Link(name).Href(), width == 0 ? 100 : width, height == 0 ? 100 : height, arguments);
				}
				else
					name = new Link(name).Html(arguments);

				// Splices the HTML in place of the brackets and moves pos to the end of the
				// inserted text, so it is never rescanned.
				value = value.Substring(0, pos - 2) + name + value.Substring(end + 2);
				pos += -2 + name.Length;
				lastEnd = pos;
			}
			return value;
		}

		/// <summary>
		/// Zapise zadany HTML text do vystupu ve tvaru XHTML.
		/// </summary>
		/// <param name="output">HtmlTextWriter</param>
		/// <param name="value">HTML text</param>
		/// <param name="language">Jazyk stranky</param>
		public static void WriteXhtml(HtmlTextWriter output, string value, string language)
		{
			// Copies the input to the output tag by tag. Uppercase tags from the list below are
			// lowercased, <html> gains the XHTML namespace and language, void elements are closed,
			// and text between tags is kept.
			if (rTag == null)
				rTag = new Regex("<.+?>", RegexOptions.Singleline);

			bool boolNoBr = DomLib.IsW3CValidator;
			int pos = 0, posBegin;
			string s;

			Match m;
			while (pos < value.Length && (m = rTag.Match(value, pos)).Success)
			{
				posBegin = pos;
				pos = m.Index + m.Length;
				s = m.Value;

				// Text that comes just before a tag starting "<!D" is dropped, so the XML
				// declaration written below can open the output.
				if (m.Index > posBegin)
					if (s.Length <= 3 || s[1] != '!' || s[2] != 'D')
						output.Write(value.Substring(posBegin, m.Index - posBegin));

				switch (s)
				{
					case "<html>":
					case "<HTML>":
						output.Write("<html xmlns='http://www.w3.org/1999/xhtml' xml:lang='" + language + "' lang='" + language + "'>");
						break;
					case "</HTML>":
						output.Write("</html>");
						break;
					case "<HEAD>":
						output.Write("<head>");
						break;
					case "</HEAD>":
						output.Write("</head>");
						break;
					case "</BODY>":
						output.Write("</body>");
						break;
					case "</A>":
						output.Write("</a>");
						break;
					case "</TABLE>":
						output.Write("</table>");
						break;
					case "</TR>":
						output.Write("</tr>");
						break;
					case "</TD>":
						output.Write("</td>");
						break;
					case "<br>":
					case "<BR>":
						output.Write("<br />");
						break;
					case "<nobr>":
					case "<NOBR>":
						// In validator mode nobr tags are dropped and their content is kept.
						if (!boolNoBr)
							output.Write("<nobr>");
						break;
					case "</nobr>":
					case "</NOBR>":
						if (!boolNoBr)
							output.Write("</nobr>");
						break;
					default:
						// Lowercase void elements are only given a self-closing end.
						if (s.StartsWith("<area")
						 || s.StartsWith("<hr")
						 || s.StartsWith("<img")
						 || s.StartsWith("<input")
						 || s.StartsWith("<link")
						 || s.StartsWith("<meta")
						 )
							WriteXhtml(output, s);
						else if (s.StartsWith("<HR"))
						{
							output.Write("<hr");
							WriteXhtml(output, s.Substring(3));
						}
						else if (s.StartsWith("<IMG"))
						{
							output.Write("<img");
							WriteXhtml(output, s.Substring(4));
						}
						else if (s.StartsWith("<LINK"))
						{
							output.Write("<link");
							WriteXhtml(output, s.Substring(5));
						}
						else if (s.StartsWith("<BODY"))
						{
							output.Write("<body");
							output.Write(s.Substring(5));
						}
						else if (s.StartsWith("<A ") || s == "<A>")
						{
							output.Write("<a");
							output.Write(s.Substring(2));
						}
						else if (s.StartsWith("<TABLE"))
						{
							output.Write("<table");
							output.Write(s.Substring(6));
						}
						else if (s.StartsWith("<TR"))
						{
							output.Write("<tr");
							output.Write(s.Substring(3));
						}
						else if (s.StartsWith("<TD"))
						{
							output.Write("<td");
							output.Write(s.Substring(3));
						}
						else
						{
							// A "<!D" tag gets an XML declaration written ahead of it.
							if (s.Length > 3 && s[1] == '!' && s[2] == 'D')
								output.Write("<?xml version='1.0' encoding='utf-8'?>\r\n");
							output.Write(s);
						}
						break;
				}
			}

			// Writes the text after the last tag.
			if (value.Length > pos)
				output.Write(value.Substring(pos, value.Length - pos));
		}

		/// <summary>
		/// Closes a tag fragment in XHTML style. "&lt;img src=x&gt;" becomes "&lt;img src=x /&gt;",
		/// "&lt;br/&gt;" becomes "&lt;br /&gt;", and a fragment already ending " /&gt;" is left as
		/// is.
		/// </summary>
		private static void WriteXhtml(HtmlTextWriter output, string value)
		{
			if (value.EndsWith(" />"))
				output.Write(value);
			else
			{
				if (value.EndsWith("/>"))
					output.Write(value.Substring(0, value.Length - 2));
				else
				{
					output.Write(value.Substring(0, value.Length - 1).TrimEnd());
				}
				output.Write(" />");
			}
		}

		public void SetupSearch(HtmlInputText tb, Control bt)
		{
			if (dictionary == null)
				dictionary = new NETGeniumDictionary(this.Language);

			// Sets the collection's urlEncode flag.
			if (pages != null)
				pages.urlEncode = true;

			tb.EnableViewState = false;
			// The box is refilled with the current search term; Enter clicks the button and
			// cancels the key's default action.
			tb.Value = Config.Web_Search;
			tb.Attributes["onkeypress"] = "if (event.keyCode == 13) { " + Client.ID(bt) + ".click(); return false; }";
			StringBuilder sb = new StringBuilder();
			sb.Append("var tb = ");
			sb.Append(Client.ID(tb));
			sb.Append("; if (tb.value == '') { alert('");
			sb.Append(dictionary["EnterSearchTerm"]);
			// An empty term shows the dictionary's alert and refocuses the box. Otherwise the
			// browser goes to the search URL, using a client-side urlEncode function; the handler
			// returns false to stop a postback.
			sb.Append("'); tb.focus(); } else location = 'Default.aspx?Search&search=' + urlEncode(tb.value); return false;");

			// Only HtmlInputButton and HtmlInputImage get the handler; any other control is left
			// untouched. Validation is turned off so validators do not block a search.
			if (bt is HtmlInputButton)
			{
				HtmlInputButton bt2 = (HtmlInputButton) bt;
				bt2.EnableViewState = bt2.CausesValidation = false;
				bt2.Attributes["onclick"] = sb.ToString();
			}
			else
				if (bt is HtmlInputImage)
				{
					HtmlInputImage bt2 = (HtmlInputImage) bt;
					bt2.EnableViewState = bt2.CausesValidation = false;
					bt2.Attributes["onclick"] = sb.ToString();
				}
		}

		public void SetupLogin(TextBox tbLoginName, TextBox tbPassword, Button btLogin)
		{
			// Runs only on the first load. Caps both boxes at 50 characters, masks the password,
			// and makes Enter in either box click the login button.
			if (tbLoginName.Page.IsPostBack)
				return;

			if (tbLoginName.MaxLength != 50)
				tbLoginName.MaxLength = 50;
			if (tbPassword.MaxLength != 50)
				tbPassword.MaxLength = 50;
			if (tbPassword.TextMode != TextBoxMode.Password)
				tbPassword.TextMode = TextBoxMode.Password;
			tbLoginName.Attributes["onkeypress"] =
			tbPassword.Attributes["onkeypress"] = "if (event.keyCode == 13) { " + Client.ID(btLogin) + ".click(); return false; }";
			if (btLogin.CausesValidation)
				btLogin.CausesValidation = false;
		}

		/// <summary>
		/// Gives Web and HTML controls tab indexes 1, 2, … in the order passed; other controls are
		/// skipped and use no index. It also registers a focus2 script that moves focus when Enter
		/// is pressed.
		/// </summary>
		public void SetupTabIndex(params Control[] controls)
		{
			if (controls.Length == 0)
				return;

			StringBuilder sb = new StringBuilder();
			Client.JavaScript1(sb, true);
			sb.Append("function focus2(index) { var objects = new Array(");
			short tabIndex = 0;
			for (int i = 0; i < controls.Length; i++)
			{
				bool boolContains;
				if (controls[i] is WebControl)
				{
					WebControl wc = (WebControl) controls[i];
					tabIndex++;
					// On a postback where the control already has this index, neither the index
					// nor the Enter handler is set again.
					boolContains = !wc.Page.IsPostBack || wc.TabIndex != tabIndex;
					if (boolContains)
						wc.TabIndex = tabIndex;
					if (tabIndex > 1)
						sb.Append(", ");
					sb.Append(Client.FocusObject(wc));
					// Multiline boxes and buttons get no Enter handler, so Enter keeps its own
					// meaning there. For example, the control with index 1 calls focus2(1), which
					// starts at objects[1], the second control.
					if ((!(wc is TextBox) || ((TextBox) wc).TextMode != TextBoxMode.MultiLine) &&
						!(wc is Button) && !(wc is LinkButton) && !(wc is ImageButton) && boolContains)
						wc.Attributes["onkeypress"] = wc.Attributes["onkeypress"] + "if (event.keyCode == 13) return focus2(" + tabIndex + ");";
				}
				else
					if (controls[i] is HtmlControl)
					{
						HtmlControl hc = (HtmlControl) controls[i];
						tabIndex++;
						boolContains = !hc.Page.IsPostBack || hc.Attributes["tabindex"] != tabIndex.ToString();
						if (boolContains)
							hc.Attributes["tabindex"] = tabIndex.ToString();
						if (tabIndex > 1)
							sb.Append(", ");
						sb.Append(Client.FocusObject(hc));
						if (!(hc is HtmlTextArea) && !(hc is HtmlInputButton) && !(hc is HtmlInputImage))
							if (boolContains)
								hc.Attributes["onkeypress"] = hc.Attributes["onkeypress"] + "if (event.keyCode == 13) return focus2(" + tabIndex + ");";
					}
			}

			// Skips controls inside a TD, TR or TABLE hidden with display none and focuses the
			// next one; returning false cancels the Enter key.
			sb.Append("); for (var i = index; i < objects.length; i++) try { var o = objects[i], foo = false; while (o) { if ((o.tagName == 'TD' || o.tagName == 'TR' || o.tagName == 'TABLE') && o.style.display == 'none') { foo = true; break; } o = o.parentNode; } if (foo) continue; objects[i].focus(); break; } catch (e) {} return false; }");
			Client.JavaScript2(sb, true);
			// Registered under one fixed key, so the page gets a single focus2 block.
			controls[0].Page.RegisterClientScriptBlock("SetupTabIndex", sb.ToString());
		}

		public void SetupAllowedCharacters(TextBox tb, params char[] characters)
		{
			// Handlers are added on the first load, or on every request when view state is off, so
			// text kept in view state is not appended twice. An empty character set changes
			// nothing.
			if (!tb.Page.IsPostBack || !tb.EnableViewState)
				if (characters.Length > 0)
				{
					tb.Attributes["onkeypress"] = tb.Attributes["onkeypress"] + Client.SetAllowedCharacters_OnKeyPress(characters);
					tb.Attributes["onchange"] = tb.Attributes["onchange"] + Client.SetAllowedCharacters_OnChange(characters);
				}
		}

		public void SetupCountry(DropDownList ddl, string emptyItem, string onchange)
		{
			// The list is rebuilt on every request with view state off. The first item has the
			// given text and an empty value; the rest come from the ';'-separated string.
			ddl.EnableViewState = false;
			ddl.Items.Clear();
			ddl.Items.Add(new ListItem(emptyItem, ""));
			foreach (string s in DravaTor.Finance.VAT.ngvat().Split(';'))
				ddl.Items.Add(s);

			string value;
			// With view state off, the posted form value is used to select the item again.
			if ((value = ddl.Page.Request.Form[ddl.UniqueID]) != null)
				Client.SelectValue(ddl, value);

			if (onchange != null && onchange.Length > 0)
				ddl.Attributes["onchange"] = onchange;
		}

		public void SetupCountry(HtmlSelect ddl, string emptyItem, string onchange)
		{
			ddl.EnableViewState = false;
			ddl.Items.Clear();
			ddl.Items.Add(new ListItem(emptyItem, ""));
			foreach (string s in DravaTor.Finance.VAT.ngvat().Split(';'))
				ddl.Items.Add(s);

			string value;
			if ((value = ddl.Page.Request.Form[ddl.UniqueID]) != null)
				Client.SelectValue(ddl, value);

			if (onchange != null && onchange.Length > 0)
				ddl.Attributes["onchange"] = onchange;
		}

		public void SetupPSC(TextBox tb)
		{
			// A five-character entry gets a space after the third character, so "12345" becomes
			// "123 45".
			if (!tb.Page.IsPostBack || !tb.EnableViewState)
				tb.Attributes["onchange"] = tb.Attributes["onchange"] + "if (this.value.length == 5) this.value = this.value.substring(0, 3) + ' ' + this.value.substring(3, 5);";
		}

		public void SetupWait(Button bt)
		{
			SetupWait(bt, null, null);
		}

		public void SetupWait(Button bt, HtmlInputHidden hfAntiSpam, string hfAntiSpam_Value)
		{
			// Builds a click script that ignores repeated clicks, runs client validation when
			// there are validators, shows the wait text, widens the button and disables it after
			// 200 ms.
			if (!bt.Page.IsPostBack || !bt.EnableViewState)
			{
				if (dictionary == null)
					dictionary = new NETGeniumDictionary(this.Language);

				StringBuilder sb = new StringBuilder();
				sb.Append("if (this.disabled) return false; ");
				// Validation is added only when the button validates, the page has validators and
				// client validation is on.
				if (bt.CausesValidation && bt.Page.Validators.Count > 0 && DomLib.ClientValidation)
					sb.Append(Validation);
				sb.Append("this.value = '");
				sb.Append(dictionary["PleaseWait"]);
				sb.Append("'; this.style.width = '140px'; setTimeout('");
				sb.Append(Client.ID(bt, true));
				sb.Append(".disabled = true;', 200);");

				// The hidden anti-spam field is filled by the script only when both the field and
				// its value are given.
				if (hfAntiSpam != null && hfAntiSpam_Value != null)
				{
					sb.Append(" ");
					sb.Append(Client.ID(hfAntiSpam));
					sb.Append(".value = '");
					sb.Append(Client.Text(hfAntiSpam_Value));
					sb.Append("';");
				}

				// Turned off after being read above, so ASP.NET adds no validation call of its own
				// and the one in the script runs before the wait text is shown.
				if (bt.CausesValidation)
					bt.CausesValidation = false;
				bt.Attributes["onclick"] = sb.ToString();
			}
		}

		public static string GetIdentifier(string value)
		{
			StringBuilder sb = new StringBuilder();
			bool insertDash = false;
			char c;
			// Runs of other characters become one dash, and leading and trailing runs are dropped.
			// "Hello, World 2!" gives "hello-world-2".
			string value2 = DbName.RemoveDiacritics(value.Trim()).ToLower();
			for (int i = 0; i < value2.Length; i++)
			{
				c = value2[i];
				if (Char.IsLetterOrDigit(c))
				{
					if (insertDash && sb.Length != 0)
						sb.Append("-");
					insertDash = false;
					sb.Append(c);
				}
				else
					insertDash = true;
			}
			return sb.ToString();
		}

		public static string GetIdentifier2(string value)
		{
			// Odstrani diakritiku a prevede prvni pismenko vsech slov na velke
			StringBuilder sb = new StringBuilder();
			bool firstLetter = true;
			char c;
			string value2 = DbName.RemoveDiacritics(value.Trim());
			for (int i = 0; i < value2.Length; i++)
			{
				c = value2[i];
				if (Char.IsLetterOrDigit(c))
				{
					// Keeps only letters and digits and capitalizes the first of each run. "hello
					// big-world" gives "HelloBigWorld", and "2nd" stays "2nd".
					sb.Append(firstLetter ? Char.ToUpper(c) : c);
					firstLetter = false;
				}
				else
					firstLetter = true;
			}
			return sb.ToString();
		}

		public static void RedirectToHomePage()
		{
			bool hasHttp = false,
				 hasHttpWww = false;

			string value = Config.Web_Root;
			if (value.StartsWith("http://"))
			{
				value = value.Substring(7);
				hasHttp = true;
			}
			if (value.StartsWith("www."))
			{
				value = value.Substring(4);
				if (hasHttp)
					hasHttpWww = true;
			}
			if (!value.EndsWith("/"))
				value += "/";

			string url = HttpContext.Current.Request.Url.ToString().ToLower(),
				   lanPrefix = url.IndexOf("localhost") != -1 ? "" : "http://" + (hasHttp && !hasHttpWww ? "" : "www.") + value,
				   shortUrl = value.Split('.')[0];

			// A request host such as "site.de" selects that language; Czech is matched through the
			// "cz" domain. A redirect ends the response, so the first match wins.
			foreach (string iso639 in Config.Web_SupportedLanguages)
				if (url.IndexOf(shortUrl + "." + (iso639 == "cs" ? "cz" : iso639)) != -1)
					HttpContext.Current.Response.Redirect(lanPrefix + iso639 + "/" + Config.FullPageIdentifier);

			// Next, the browser's languages are tried in order, each matching a supported language
			// by prefix, so "de-DE" matches "de".
			if (HttpContext.Current.Request.UserLanguages != null)
				foreach (string iso639 in HttpContext.Current.Request.UserLanguages)
					foreach (string iso6392 in Config.Web_SupportedLanguages)
						if (iso639.StartsWith(iso6392))
							HttpContext.Current.Response.Redirect(lanPrefix + iso6392 + "/" + Config.FullPageIdentifier);
			// With no match, the DefaultLanguage app setting is used.
			HttpContext.Current.Response.Redirect(lanPrefix + Config.AppSettings("DefaultLanguage") + "/" + Config.FullPageIdentifier);
		}
	}
}
