/*
 * Drives the site's page, markup, menu, search, visit-log and request hooks against the sample
 * database. Each fact wraps a static method that WebHost.Run executes in the ASP.NET domain, where
 * TestRequest.Start has set HttpContext.Current to a fresh request with a session. Most methods
 * pair Open and Close around a Pages built over one DbConnection. Each later Open replaces the
 * current context, so response status and session never carry over from the previous request in
 * the same method. An exception thrown inside the domain comes back as text, and WebHost.Run
 * rethrows it.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Web;
using HtmlTextWriter = System.Web.UI.HtmlTextWriter;
using Control = System.Web.UI.Control;
using Page = DravaTor.Web.Page;
using Menu = DravaTor.Web.Menu;

using TextBox = System.Web.UI.WebControls.TextBox;
using Button = System.Web.UI.WebControls.Button;
using TextBoxMode = System.Web.UI.WebControls.TextBoxMode;
using DravaTor;
using DravaTor.Web;
using Xunit;

namespace DravaTor.Tests
{
	/// <summary>
	/// The web site's jobs on the sample pages of examples/Site/sample.sql (Home, Contact and its
	/// child Team), each run in the ASP.NET domain of WebHost.
	/// </summary>
	public class WebTests
	{
		/// <summary>
		/// Starts a GET whose query names the page wanted, as a browser with a Gecko user agent,
		/// then opens the connection the Pages needs. The assertions rely on Pages.Active following
		/// that query through Config.PageIdentifier.
		/// </summary>
		static Pages Open(string query, out DbConnection conn)
		{
			TestRequest.Start("Default.aspx", query, "Gecko");
			conn = new DbConnection();
			conn.Open();
			return new Pages(Config.PageIdentifier, conn);
		}

		/// <summary>
		/// Disposes Pages before closing its connection, the reverse of Open. The response status
		/// is asserted only after this call.
		/// </summary>
		static void Close(Pages pages, DbConnection conn)
		{
			pages.Dispose();
			conn.Close();
			conn.Dispose();
		}

		[Fact]
		public void ActivePageAndUnknownPage() { WebHost.Run(GetType(), nameof(ActivePageAndUnknownPage_)); }
		static void ActivePageAndUnknownPage_()
		{
			DbConnection conn;
			Pages pages = Open("Contact", out conn);
			Assert.Equal("Contact", pages.Active.Name);
			Assert.Contains("<title>Contact us</title>", pages.Active.Title);
			Assert.Equal("en", pages.Active.Language);
			Assert.Equal("Default.aspx?Contact", pages.Active.Url);
			// Content(-1) still holds the raw link markup, so the mail address shows inside double
			// brackets.
			Assert.Contains("[[info@example.com]]", pages.Active.Content(-1));
			// A second Pages over the same connection opens Team directly. Path links each
			// ancestor and leaves the active page as plain text, joined by the separator.
			Assert.Equal("<a href=\"Default.aspx?Contact\">Contact</a> / Team", new Pages("Team", conn).Active.Path(" / "));
			Close(pages, conn);
			Assert.Equal(200, HttpContext.Current.Response.StatusCode);

			// An unknown identifier still yields an Active page titled with that identifier, and
			// the response is then expected to be 404.
			pages = Open("Nowhere", out conn);
			Assert.Contains("<title>Nowhere</title>", pages.Active.Title);
			Close(pages, conn);
			Assert.Equal(404, HttpContext.Current.Response.StatusCode);
		}

		[Fact]
		public void MarkupBecomesHtml() { WebHost.Run(GetType(), nameof(MarkupBecomesHtml_)); }
		static void MarkupBecomesHtml_()
		{
			TestRequest.Start("Default.aspx", "", "Gecko");
			Assert.Equal("<a name=\"top\"></a>", Page.Eval("[[Anchor:top]]", null));
			// Frame fills defaults for attributes it is not given: only height=50 is set, so width
			// stays 100, with scrolling and frame border off.
			Assert.Equal("<iframe src=\"x.html\" width=\"100\" height=\"50\" scrolling=\"no\" frameborder=\"0\"></iframe>", Page.Eval("[[Frame:x.html|height=50]]", null));
			Assert.Equal("<img src=\"a.png\" alt=\"A b\" width=\"20\" border=\"0\" align=\"left\">", Page.Eval("[[Image:a.png|alt=\"A b\",width=\"20\"]]", null));
			// Values may be quoted or bare; here width="300" replaces the default 100.
			Assert.Equal("<iframe src=\"x.html\" width=\"300\" height=\"50\" scrolling=\"no\" frameborder=\"0\"></iframe>", Page.Eval("[[Frame:x.html|width=\"300\",height=50]]", null));
			Assert.Equal("Go <a href=\"Default.aspx?Contact\">Contact us</a>.", Page.Eval("Go [[Contact Contact us]].", null));
			// A link wrapped in double quotes is left as literal text.
			Assert.Equal("\"[[Contact]]\"", Page.Eval("\"[[Contact]]\"", null));
			// The evaluator replaces the Contact link with its own HTML built from argument x,
			// while the Anchor tag beside it still renders as usual.
			ObjectEvaluator evaluator = (name, args, p) => name == "Contact" ? "<b>" + args.Value("x") + "</b>" : null;
			Assert.Equal("<b>1</b> <a name=\"a\"></a>", Page.Eval("[[Contact|x=1]] [[Anchor:a]]", evaluator));

			DbConnection conn;
			Pages pages = Open("", out conn);
			// An empty query opens the home page, whose content links Contact under the text "our
			// team".
			Assert.Contains("<a href=\"Default.aspx?Contact\">our team</a>", pages.Eval(pages.Active.Content(-1), null));
			Close(pages, conn);
		}

		[Fact]
		public void SearchWritesItsLogRow() { WebHost.Run(GetType(), nameof(SearchWritesItsLogRow_)); }
		static void SearchWritesItsLogRow_()
		{
			// A unique word keeps this run's log row apart from rows that earlier runs left, so
			// the scalar read below belongs to this search.
			string word = Db.Unique("w");
			DbConnection conn;
			Pages pages = Open("Search&search=" + word, out conn);
			DataTable sources = new DataTable();
			foreach (string column in new[] { "text", "text2", "name", "url" }) sources.Columns.Add(column);
			sources.Rows.Add("About " + word, "", "Found page", "Default.aspx?Found");
			sources.Rows.Add("Nothing here", "", "Other page", "Default.aspx?Other");
			// The view supplies rows with text, text2, name and url columns. Only the first row
			// contains the word, so only "Found page" is listed.
			string html = pages.Eval("", null, true, new DataView(sources));
			Assert.Contains("<a href=\"Default.aspx?Found\">Found page</a>", html);
			Assert.DoesNotContain("Other page", html);
			// ng_nalezeno is expected to read 1, the same as the number of rows matched above.
			Assert.Equal(1, Data.ExecuteScalar2("SELECT ng_nalezeno FROM ng_hledanyvyraz WHERE ng_hledanyvyraz = '" + word + "'", conn));
			Close(pages, conn);

			// A Logout request answers with its message through the same Eval call.
			pages = Open("Logout", out conn);
			Assert.Contains("You have been logged out.", pages.Eval("", null, true));
			Close(pages, conn);
		}

		[Fact]
		public void MenuMarksActivePath() { WebHost.Run(GetType(), nameof(MenuMarksActivePath_)); }
		static void MenuMarksActivePath_()
		{
			DbConnection conn;
			Pages pages = Open("Team", out conn);
			// A system page under Contact, saved with history so that Pages reads it, stays out of the menu.
			DataSaverSynchro staff = new DataSaverSynchro("ng_webovastranka", 0, conn);
			foreach (string[] field in new[] { new[] { "pid", "2" }, new[] { "ng_systemova", "x" }, new[] { "ng_aktivni", "x" }, new[] { "ng_jazyk", "en" }, new[] { "ng_webovastranka", "Staff" }, new[] { "ng_identifikator", "Staff" } })
				staff[field[0]] = field[1];
			// Save returns the new row's id, which is kept so the row can be deleted below.
			int system = staff.Save(new DravaTorUser(1, conn), Config.Web_NgRootPath);
			// Pages is rebuilt after the save so that it reads the new Staff row.
			pages = new Pages("Team", conn);
			Menu menu = new Menu(pages.Active, "ng_webovastranka", MenuStyle.Default);
			// Only the top list gets an id; the nested Team list in the expected HTML has none.
			menu.IdByLevel[0] = "menu";
			string html = menu.Eval(pages);
			// The row is deleted before the assertion, so a failing comparison does not leave it
			// in the database.
			new DataSaverSynchro("ng_webovastranka", system, conn).Delete(new DravaTorUser(1, conn), Config.Web_NgRootPath);
			// Staff is absent. Contact and Team both carry class active, because Team is the
			// active page and Contact is its parent.
			Assert.Equal("<ul id=\"menu\"><li><a href=\"Default.aspx\">Home</a></li><li class=\"active\"><a href=\"Default.aspx?Contact\">Contact</a><ul><li class=\"active\"><a href=\"Default.aspx?Team\">Team</a></li></ul></li></ul>", html);

			// A menu can also come from text, with one asterisk per level. With HideInactiveLevels
			// set, the active branch stays open and the external link is kept at the top level.
			Menu text = new Menu("* [[Contact Contact us]]\n** [[Team]]*\n* [[http://example.com Out]]", MenuStyle.Default);
			text.HideInactiveLevels = true;
			Assert.Equal("<ul><li class=\"active\"><a href=\"Default.aspx?Contact\">Contact us</a><ul><li class=\"active\"><a href=\"Default.aspx?Team\">Team</a></li></ul></li><li><a href=\"http://example.com\">Out</a></li></ul>", text.Eval(pages));
			Close(pages, conn);
		}

		[Fact]
		public void SiteMaps() { WebHost.Run(GetType(), nameof(SiteMaps_)); }
		static void SiteMaps_()
		{
			DbConnection conn;
			Pages pages = Open("SiteMap", out conn);
			// SiteMap renders a tree with Images/Minus.gif toggles and page links, Team among
			// them.
			string html = pages.SiteMap();
			Assert.Contains("src=\"Images/Minus.gif\"", html);
			Assert.Contains("<a href=\"Default.aspx?Team\">Team</a>", html);
			Close(pages, conn);

			// A fresh GUID-named folder under the temp path keeps this run's sitemap.xml apart
			// from any earlier one.
			string dir = Path.GetTempPath() + Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(dir);
			conn = new DbConnection();
			conn.Open();
			Pages.WriteSiteMap(dir, "http://example.com", conn);
			conn.Close();
			string xml = File.ReadAllText(dir + "/sitemap.xml");
			// Each entry joins the base URL, the page language and the page URL, as
			// "en/Default.aspx?Team" shows.
			Assert.Contains("<loc>http://example.com/en/Default.aspx?Team</loc>", xml);
		}

		[Fact]
		public void VisitIsLogged() { WebHost.Run(GetType(), nameof(VisitIsLogged_)); }
		static void VisitIsLogged_()
		{
			DbConnection conn;
			Pages pages = Open("Team", out conn);
			// The visit id is then read from Config.Web_VisitID, and its row holds the client
			// address that TestRequest fixes as 10.0.0.9.
			pages.Active.LogVisit(conn);
			int visit = Config.Web_VisitID;
			Assert.NotEqual(0, visit);
			Assert.Equal("10.0.0.9", Data.ExecuteScalar("SELECT ng_ip FROM ng_navsteva WHERE id = " + visit, conn));
			int views = 0;
			// The page-view row is polled up to 50 times at 100 ms, about five seconds, and
			// polling stops as soon as the row appears. A row written after LogVisit returns is
			// therefore still found.
			for (int i = 0; i < 50 && views == 0; i++) {
				Thread.Sleep(100);
				views = Data.ExecuteScalar2("SELECT COUNT(*) FROM ng_navststranka WHERE pid = " + visit + " AND ng_webovastranka = 'Team'", conn);
			}
			Assert.Equal(1, views);
			// ng_navstiveno is expected to read 1 after this single logged page.
			Assert.Equal(1, Data.ExecuteScalar2("SELECT ng_navstiveno FROM ng_navsteva WHERE id = " + visit, conn));
			Close(pages, conn);
		}

		[Fact]
		public void ApplicationHooks() { WebHost.Run(GetType(), nameof(ApplicationHooks_)); }
		static void ApplicationHooks_()
		{
			TestRequest.Start("Default.aspx", "", "Gecko");
			HttpResponse response = HttpContext.Current.Response;
			// The post-handler hook installs a TrimStream as the response filter.
			Page.Global_PostRequestHandlerExecute();
			Assert.IsType<TrimStream>(response.Filter);
			MemoryStream sink = new MemoryStream();
			// The filter is swapped for a MemoryStream before the TrimStream is built, so its
			// output can be read back from sink.
			response.Filter = sink;
			// When the stream closes, this session value is written after the trimmed text, as the
			// expected </span> ending shows.
			HttpContext.Current.Session["TrimStream"] = "</span>";
			Stream trim = new TrimStream(response);
			byte[] html = response.ContentEncoding.GetBytes("  <p>\r\n\r\n     text</p>\r\n");
			trim.Write(html, 0, html.Length);
			trim.Close();
			// Leading spaces are dropped and the blank line collapses. "  <p>\r\n\r\n
			// text</p>\r\n" becomes "<p>\r\ntext</p>\r\n" followed by the session suffix.
			Assert.Equal("<p>\r\ntext</p>\r\n</span>", response.ContentEncoding.GetString(sink.ToArray()));

			TestRequest.Start("Default.aspx", "", "Gecko");
			HttpContext.Current.AddError(new InvalidOperationException("boom"));
			// Application_Error puts the error into the session and redirects to the Error page.
			Redirect(Page.Application_Error);
			Assert.Equal("/Default.aspx?Error", HttpContext.Current.Response.RedirectLocation);
			Assert.Equal("boom", ((Exception)HttpContext.Current.Session["Error"]).Message);
			// This context is built without TestRequest.Start, so it has no session, and its query
			// names an unknown page. The redirect target is still the Error page.
			HttpContext.Current = new HttpContext(new TestRequest("Default.aspx", "Nowhere", "Gecko", null, null, new StringWriter()));
			HttpContext.Current.AddError(new InvalidOperationException("no page"));
			Redirect(Page.Application_Error);
			Assert.Equal("/Default.aspx?Error", HttpContext.Current.Response.RedirectLocation);

			TestRequest.Start("Default.aspx", "Contact", "Gecko");
			Redirect(Page.RedirectToHomePage);
			Assert.Equal("http://www.example.com/en/Default.aspx?Contact", HttpContext.Current.Response.RedirectLocation);
		}

		/// <summary>
		/// An action that ends the response raises ThreadAbortException. ResetAbort cancels the
		/// abort so that the test goes on to its assertions.
		/// </summary>
		internal static void Redirect(Action action)
		{
			try { action(); }
			catch (ThreadAbortException) { Thread.ResetAbort(); }
		}

		[Fact]
		public void FormHelpers() { WebHost.Run(GetType(), nameof(FormHelpers_)); }
		static void FormHelpers_()
		{
			TestRequest.Start("Default.aspx", "", "Gecko");
			// The controls are placed on a WebForms page, as on a real form, before the setup
			// helpers change them.
			System.Web.UI.Page form = new System.Web.UI.Page();
			TextBox name = new TextBox { ID = "name" }, password = new TextBox { ID = "password" };
			Button login = new Button { ID = "login" };
			foreach (Control control in new Control[] { name, password, login }) form.Controls.Add(control);
			Page page = new Page();
			page.SetupLogin(name, password, login);
			Assert.Equal(TextBoxMode.Password, password.TextMode);
			Assert.Equal(50, name.MaxLength);
			// The allowed characters are joined into one string, '12' here, which the keypress
			// script checks.
			page.SetupAllowedCharacters(name, '1', '2');
			Assert.Contains("'12'.indexOf", name.Attributes["onkeypress"]);
			page.SetupWait(login);
			Assert.Contains("this.value = 'Please wait...'", login.Attributes["onclick"]);

			// GetIdentifier trims, lowercases, drops diacritics and punctuation, and joins words
			// with hyphens: " Žluté Kolo! " gives zlute-kolo.
			Assert.Equal("zlute-kolo", Page.GetIdentifier(" Žluté Kolo! "));
			// GetIdentifier2 instead capitalises each word and joins the words with no separator.
			Assert.Equal("ZluteKolo", Page.GetIdentifier2("žluté kolo"));
			// The title text is HTML-encoded, so & becomes &amp;.
			Assert.StartsWith("<title>A &amp; B</title>", Page.MetaTags("A & B", "en"));
			StringWriter text = new StringWriter();
			// WriteXhtml lowercases tags, adds the XHTML namespace and the language to html, and
			// self-closes br and img.
			Page.WriteXhtml(new HtmlTextWriter(text), "<HTML><BR><img src=x></HTML>", "en");
			Assert.Equal("<html xmlns='http://www.w3.org/1999/xhtml' xml:lang='en' lang='en'><br /><img src=x /></html>", text.ToString());
		}
	}
}
