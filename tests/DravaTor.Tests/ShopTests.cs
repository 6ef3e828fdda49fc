/*
 * Exercises the shop-facing helpers: customer accounts, basket, file attachments, the paged data
 * grid, card and PayPal payments, tracking snippets, links, the rich text box and mail addresses.
 * Most tests run their body through WebHost.Run and begin with TestRequest.Start, which sets
 * HttpContext.Current. Several helpers read the query string, form or cookies from it, so a
 * request must be started before they are called. Tests that use the database open their own
 * DbConnection and take logins from Db.Unique.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using DravaTor;
using DravaTor.Web;
using Xunit;
using HtmlTextWriter = System.Web.UI.HtmlTextWriter;

namespace DravaTor.Tests
{
	/// <summary>
	/// Customers, basket, attachments, data grid, payments and the other web site helpers, each
	/// run in the ASP.NET domain of WebHost.
	/// </summary>
	public class ShopTests
	{
		[Fact]
		public void CustomerRegistersLogsInAndSaves() { WebHost.Run(GetType(), nameof(CustomerRegistersLogsInAndSaves_)); }
		static void CustomerRegistersLogsInAndSaves_()
		{
			string login = Db.Unique("ann");
			TestRequest.Start("Default.aspx", "", "Gecko");
			Assert.True(Customer.Register("Ann", "Lee", "ann@example.com", login, "pw"));
			// Registering an already used login returns false and leaves the first customer logged
			// in.
			Assert.False(Customer.Register("Other", "One", "o@example.com", login, "pw2"));
			int id = Customer.ID;
			Assert.NotEqual(0, id);
			Customer.Logout();
			Assert.Equal(0, Customer.ID);
			string generatedLogin, generatedPassword;
			// With an empty email this overload generates both a login and a password and returns
			// them through the out parameters.
			Customer.Register("Cy", "Ng", "", out generatedLogin, out generatedPassword);
			Assert.NotEqual(generatedLogin, generatedPassword);
			Customer.Logout();

			Assert.False(Customer.Login(login, "wrong"));
			// The third argument true makes Login write the ID cookie read back below; Login
			// redirects, hence the WebTests.Redirect wrapper.
			WebTests.Redirect(() => Customer.Login(login, "pw", true));
			Assert.Equal(id, Customer.ID);
			string cookie = HttpContext.Current.Response.Cookies["ID"].Value;
			Customer.Email = "ann@example.org";
			Customer.Save();

			// A fresh request carrying only that cookie, so Customer.Load must restore the
			// customer from "ID=<value>" alone.
			TestRequest.Start("Default.aspx", "", "Gecko", "ID=" + cookie);
			Customer.Load();
			Assert.Equal(id, Customer.ID);
			Assert.Equal("ann@example.org", Customer.Email);
			// ng_jmeno holds the first name given at registration.
			Assert.Equal("Ann", Customer.GetAttribute("ng_jmeno"));

			int activity = Customer.SaveActivity("Order", "2 books");
			DbConnection conn = new DbConnection();
			conn.Open();
			// The activity row's pid column links it back to the customer's id.
			Assert.Equal(id, Data.ExecuteScalar2("SELECT pid FROM ng_aktivitawebu WHERE id = " + activity, conn));
			conn.Close();
			Customer.Logout();
			Assert.Contains("ID", HttpContext.Current.Response.Cookies.AllKeys);
			// Logout keeps the ID cookie in the response but dates it in the past, which makes the
			// browser drop it.
			Assert.True(HttpContext.Current.Response.Cookies["ID"].Expires < DateTime.Now);
		}

		[Fact]
		public void BasketCountsAndPrices() { WebHost.Run(GetType(), nameof(BasketCountsAndPrices_)); }
		static void BasketCountsAndPrices_()
		{
			TestRequest.Start("Default.aspx", "Shop", "Gecko");
			DbConnection conn = new DbConnection();
			conn.Open();
			Basket basket = Customer.Basket;
			basket.Add(7, 2, conn);
			// Adding product 7 again raises its quantity to 2 + 1 = 3 instead of making a second
			// row.
			basket.Add(7, 1, conn);
			basket.Add(8, 1, conn);
			Assert.Equal(3, basket.Count(0));
			DataTable products = new DataTable();
			products.Columns.Add("id", typeof(int));
			products.Columns.Add("ng_cena", typeof(double));
			products.Rows.Add(7, 10.0);
			products.Rows.Add(8, 2.5);
			basket.UpdatePrice(Data.Hashtable(products), "ng_cena");
			// 3 × 10.0 for product 7 plus 1 × 2.5 for product 8 gives 32.5.
			Assert.Equal(32.5, basket.Price);
			basket.Update(8, 3, conn);
			// Changing a quantity makes the cached price stale, and reading Price throws until
			// UpdatePrice runs again.
			Assert.Throws<Exception>(() => basket.Price);
			basket.UpdatePrice(Data.Hashtable(products), "ng_cena");
			// 3 × 10.0 + 3 × 2.5 = 37.5.
			Assert.Equal(37.5, basket.Price);
			basket.Remove(7, conn);
			Assert.Equal(1, basket.Items.Count);
			basket.Clear(conn);
			Assert.Equal(0, basket.Price);
			// The back parameter is the current page "Default.aspx?Shop" URL-encoded, and the
			// ampersands are HTML-escaped for use inside an attribute.
			Assert.Equal("Default.aspx?Basket&amp;id=7&amp;a=2&amp;back=Default.aspx%3fShop", Basket.Url(7, 2));
			// The buy link takes its amount from a text box at click time through script.
			Assert.Contains("Default.aspx?Basket&amp;id=7&amp;a=' + tb.value", Basket.Html(7, "Buy"));
			conn.Close();
		}

		[Fact]
		public void BasketOfReturningCustomerIsRestored() { WebHost.Run(GetType(), nameof(BasketOfReturningCustomerIsRestored_)); }
		static void BasketOfReturningCustomerIsRestored_()
		{
			string login = Db.Unique("bob");
			TestRequest.Start("Default.aspx", "Basket", "Gecko");
			DbConnection conn = new DbConnection();
			conn.Open();
			Assert.True(Customer.Register("Bob", "Ray", "bob@example.com", login, "pw"));
			Customer.Basket.Add(9502, 5, conn);
			Customer.Basket.Add(9503, 3, conn);
			Customer.Logout();
			// This item is added after logout, so it sits in the anonymous basket.
			Customer.Basket.Add(9501, 1, conn);
			// Login merges the saved basket (9502 × 5, 9503 × 3) with the anonymous one (9501 ×
			// 1).
			WebTests.Redirect(() => Customer.Login(login, "pw"));
			DataTable products = new DataTable();
			products.Columns.Add("id", typeof(int));
			products.Columns.Add("ng_cena", typeof(double));
			products.Rows.Add(9501, 10.0);
			products.Rows.Add(9502, 2.5);
			products.Rows.Add(9503, 0.99);
			Customer.Basket.UpdatePrice(Data.Hashtable(products), "ng_cena");
			Assert.Equal(3, Customer.Basket.Items.Count);
			// 10.0 + 5 × 2.5 + 3 × 0.99 = 25.47, compared to two decimals because 3 × 0.99 is not
			// exact in a double.
			Assert.Equal(25.47, Customer.Basket.Price, 2);
			// Each row of the basket HTML ends with a delete link holding an image.
			Assert.Matches("title=\"Delete\"><img [^>]*></a>$", Customer.Basket.Html(0, false, new DravaTorUser()));
			conn.Close();
		}

		[Fact]
		public void AttachmentsAreCopiedAndLinked() { WebHost.Run(GetType(), nameof(AttachmentsAreCopiedAndLinked_)); }
		static void AttachmentsAreCopiedAndLinked_()
		{
			TestRequest.Start("Default.aspx", "", "Gecko");
			DbConnection conn = new DbConnection();
			conn.Open();
			int id = new DataSaver("sfiles", 0, new DbCommand(conn), "filename", "price list.txt", "type", "text/plain").Execute();
			// The stored copy sits under Files/<id>/ below Config.Web_NgRootPath, named as in the
			// database row.
			string stored = Config.Web_NgRootPath + "Files/" + id + "/";
			Directory.CreateDirectory(stored);
			File.WriteAllText(stored + "price list.txt", "prices");

			string url = DravaTor.Web.Attachment.Url(id, conn);
			Assert.StartsWith("Files/", url);
			Assert.EndsWith("/price%20list.txt", url);
			// The returned URL is relative to Config.RootPath with the space escaped as %20;
			// decoding it must lead to a readable copy of the file.
			Assert.Equal("prices", File.ReadAllText(Config.RootPath + HttpUtility.UrlDecode(url)));
			Assert.Equal("<a href=\"" + url + "\">price list.txt</a>", DravaTor.Web.Attachment.File(id, conn));
			string download = "<a href=\"Download.aspx?" + Security.Encrypt(id + ";price list.txt", Security.key_File, Security.IV) + "\">x</a>";
			// Eval rewrites a Download.aspx link, whose query is the encrypted "id;filename", into
			// a direct link, keeping the link text.
			Assert.Equal("<a href=\"" + url + "\">x</a>", DravaTor.Web.Attachment.Eval(download, conn));
			// An id with no sfiles row yields null.
			Assert.Null(DravaTor.Web.Attachment.Info(id + 1000, conn));
			conn.Close();
		}

		[Fact]
		public void DataGridPagesAndSorts() { WebHost.Run(GetType(), nameof(DataGridPagesAndSorts_)); }
		static void DataGridPagesAndSorts_()
		{
			// Twelve rows sorted by n descending with five per page; pageIndex is zero-based, so
			// page 1 holds 7, 6, 5, 4, 3.
			TestRequest.Start("Default.aspx", "List&pageSize=5&pageIndex=1&sortDir=1", "Gecko");
			DataTable table = new DataTable();
			table.Columns.Add("name");
			table.Columns.Add("n", typeof(int));
			for (int i = 1; i <= 12; i++) table.Rows.Add("item " + i, i);
			DataGrid grid = new DataGrid(new DataView(table), "n", "^", "[^]", "v", "[v]", null);
			Assert.Equal(5, grid.Count);
			Assert.Equal(7, grid[0]["n"]);
			string pages = grid.PageIndexControls("&lt;", null, " ", "&gt;");
			// The "previous" link drops pageIndex, returning to the first page, keeps the other
			// parameters, and appends the scroll position through script.
			Assert.Contains("<a href=\"javascript:\" onclick=\"location = 'Default.aspx?List&amp;pageSize=5&amp;sortDir=1&amp;sx=&#39; + scrollLeft2() + &#39;&amp;sy=&#39; + scrollTop2() + &#39;';\">&lt;</a>", pages);
			// 12 rows at 5 per page give 3 pages, whose numbers are written with two digits.
			Assert.Contains(" 02 ", pages);
			string sort = grid.SortControls("n");
			Assert.EndsWith("[v]", sort);
			Assert.StartsWith("<a href", sort);
			Assert.Contains("<option value=\"5\" selected=\"selected\">", grid.PageSizeControl());

			TestRequest.Start("Default.aspx", "List&name=O'Brien", "Gecko");
			grid = new DataGrid(new DataView(table), "n", "^", "[^]", "v", "[v]", null);
			// A quote in a query value must not appear merely HTML-escaped in the sort link.
			Assert.DoesNotContain("=O&#39;Brien", grid.SortControls("n"));
		}

		[Fact]
		public void CardPaymentSignatures() { WebHost.Run(GetType(), nameof(CardPaymentSignatures_)); }
		static void CardPaymentSignatures_()
		{
			string dir = UtilityTests.MakeCertificates();
			TestRequest.Start("Default.aspx", "", "Gecko");
			// The amount 12.5 is sent in hundredths as 1250, and DEPOSITFLAG is 1.
			string href = PayMUZO.Href(false, "100", "42", 12.5, "http://example.com/back", dir + "/a.pfx", "secret");
			Assert.StartsWith("https://test.3dsecure.gpwebpay.com/csob/order.do?MERCHANTNUMBER=100&OPERATION=CREATE_ORDER&ORDERNUMBER=42&AMOUNT=1250&DEPOSITFLAG=1&URL=", href);
			// DIGEST is the last parameter, so the text after "DIGEST=" (7 characters) is the
			// whole signature.
			string digest = HttpUtility.UrlDecode(href.Substring(href.IndexOf("DIGEST=") + 7));
			// The signature covers the parameter values joined by "|"; null from VerifySignature
			// means it matches.
			Assert.Null(Security.VerifySignature(digest, "100|CREATE_ORDER|42|1250|1|http://example.com/back", dir + "/a.cer"));

			string answer = Security.CreateSignature("CREATE_ORDER|42|0|0|OK", dir + "/a.pfx", "secret");
			// The payment answer is signed over OPERATION|ORDERNUMBER|PRCODE|SRCODE|RESULTTEXT and
			// sent back as query parameters.
			TestRequest.Start("Default.aspx", "OPERATION=CREATE_ORDER&ORDERNUMBER=42&PRCODE=0&SRCODE=0&RESULTTEXT=OK&DIGEST=" + HttpUtility.UrlEncode(answer), "Gecko");
			PayMUZO.Response paid = PayMUZO.Eval(HttpContext.Current.Request, dir + "/a.cer");
			Assert.True(paid.IsVerified);
			Assert.Equal(PayMUZO.PaymentStatus.Successful, paid.PaymentStatus);
			Assert.Equal("42", paid.ItemNumber);
			// Checking against the other certificate must fail.
			Assert.False(PayMUZO.Eval(HttpContext.Current.Request, dir + "/b.cer").IsVerified);
		}

		/// <summary>
		/// Once registered for the PayPal sandbox prefix, every request to that prefix is created
		/// for Url instead, whatever uri was asked for.
		/// </summary>
		class ToStandIn : IWebRequestCreate
		{
			/// <summary>
			/// Static because WebRequest creates the request through this registered instance; it
			/// must be set before any request goes out.
			/// </summary>
			public static string Url;
			public WebRequest Create(Uri uri) { return (HttpWebRequest)WebRequest.CreateDefault(new Uri(Url)); }
		}

		[Fact]
		public void PayPalButtonAndNotice() { WebHost.Run(GetType(), nameof(PayPalButtonAndNotice_)); }
		static void PayPalButtonAndNotice_()
		{
			// With a null last argument no cancel_return field is written; the item name is
			// HTML-escaped and the amount has two decimals.
			string form = PayPal.BuyNow(false, "shop@example.com", "Book & CD", "42", 12.5, "EUR", "http://example.com/ok", null);
			Assert.Contains("<form action=\"https://www.sandbox.paypal.com/cgi-bin/webscr\" method=\"post\">", form);
			Assert.Contains("name=\"item_name\" value=\"Book &amp; CD\"", form);
			Assert.Contains("name=\"amount\" value=\"12.50\"", form);
			Assert.DoesNotContain("cancel_return", form);

			using (Stubs.PayPal.NotifyValidation service = new Stubs.PayPal.NotifyValidation()) {
				ToStandIn.Url = service.Url;
				WebRequest.RegisterPrefix("https://www.sandbox.paypal.com/", new ToStandIn());
				string notice = "payment_status=Completed&txn_id=T1&item_number=42&mc_gross=12.35&mc_currency=EUR&payer_email=a%40example.com";
				// The notice is posted as the form body.
				TestRequest.Start("Default.aspx", "", "Gecko", null, notice);
				PayPal.IPN invalid = PayPal.Eval(false, HttpContext.Current.Request);
				Assert.False(invalid.IsVerified);
				// Eval posts the notice back with cmd=_notify-validate appended; any answer other
				// than VERIFIED leaves the notice unverified.
				Assert.Equal(notice + "&cmd=_notify-validate", service.LastNotice);

				service.Answer = "VERIFIED";
				// The query string has mc_gross=0.01 while the body has 12.35, and the amount read
				// is 12.35, so values come from the posted form.
				TestRequest.Start("Default.aspx", "mc_gross=0.01", "Gecko", null, notice);
				PayPal.IPN ipn = PayPal.Eval(false, HttpContext.Current.Request);
				Assert.True(ipn.IsVerified);
				Assert.Equal(PayPal.PaymentStatus.Completed, ipn.PaymentStatus);
				Assert.Equal(12.35, ipn.PaymentAmount);
				Assert.Equal("a@example.com", ipn.PayerEmail);
			}
		}

		[Fact]
		public void TrackingSnippets() { WebHost.Run(GetType(), nameof(TrackingSnippets_)); }
		static void TrackingSnippets_()
		{
			TestRequest.Start("Default.aspx", "", "Gecko");
			Assert.Equal("\r\n\t\t<meta name=\"google-site-verification\" content=\"abc\">", TrackingCodes.GoogleSiteVerification("abc"));
			string analytics = TrackingCodes.GoogleAnalytics("UA-1-1", "UA-2-1");
			Assert.Contains("_gat._getTracker(\"UA-1-1\")", analytics);
			// The second account gets its own tracker variable with the suffix _1.
			Assert.Contains("pageTracker_1", analytics);
			Assert.Contains("1234", TrackingCodes.GoogleAdwords(1234, "en", "label"));
		}

		[Fact]
		public void LinksAndArguments()
		{
			// A comma inside double quotes does not end the value, and the quotes are removed.
			Arguments args = new Arguments("width=10, title=\"a, b\"");
			Assert.Equal("10", args.Value("width"));
			Assert.Equal("a, b", args.Value("title"));
			Assert.Null(args.Value("height"));
			Link link = new Link("www.example.com \"Example site\"");
			Assert.Equal("http://www.example.com", link.Href());
			Assert.Equal("\"Example site\"", link.Title);
			// A plain email address becomes a mailto link whose characters are percent-encoded.
			Assert.StartsWith("mailto:%", new Link("a@b.c").Href());
			// From an HTML anchor, the URL is taken from its href and the text after the anchor is
			// ignored.
			Assert.Equal("Contact", new Link("<a href=\"Contact\">x</a> more").Url);
			Assert.Equal("<a href=\"http://www.example.com\" class=\"big red\">\"Example site\"</a>", link.Html(new Arguments("class=\"big red\"")));
		}

		[Fact]
		public void RichTextBoxRendersAndCleans() { WebHost.Run(GetType(), nameof(RichTextBoxRendersAndCleans_)); }
		static void RichTextBoxRendersAndCleans_()
		{
			TestRequest.Start("Default.aspx", "", "Mozilla/5.0 Gecko/20100101 Firefox/120.0");
			System.Web.UI.Page page = new System.Web.UI.Page();
			DravaTor.Controls.RichTextBox box = new DravaTor.Controls.RichTextBox { ID = "body", RootDirectory = "../" };
			page.Controls.Add(box);
			// Setting Text turns strong into b, drops the script tags but keeps their text, and
			// removes the trailing breaks.
			box.Text = "<strong>bold</strong><script>alert(1)</script><br><br>";
			Assert.Equal("<b>bold</b>alert(1)", box.Text);
			StringWriter html = new StringWriter();
			box.RenderControl(new HtmlTextWriter(html));
			Assert.Contains("id=\"body_tb\"", html.ToString());
			Assert.Contains("body_lbl", html.ToString());
			box.Text = "1 &lt; 2";
			html = new StringWriter();
			box.RenderControl(new HtmlTextWriter(html));
			// The text is HTML-encoded once more inside the value attribute, so "&lt;" is written
			// as "&amp;lt;".
			Assert.Contains("value=\"1 &amp;lt; 2\"", html.ToString());

			// A directory posted back stays on this site.
			foreach (string posted in new[] { "../", "http://example.com/" }) {
				// The posted body_dir field carries the directory; ProcessRequest runs the page
				// life cycle so the box loads it.
				TestRequest.Start("Default.aspx", "", "Gecko", null, "body_dir=" + HttpUtility.UrlEncode(posted));
				box = new DravaTor.Controls.RichTextBox { ID = "body" };
				page = new System.Web.UI.Page();
				page.Controls.Add(box);
				page.ProcessRequest(HttpContext.Current);
				// A posted relative directory is kept, while an outside URL is replaced by
				// "../DravaTor/".
				Assert.Equal(posted == "../" ? posted : "../DravaTor/", box.RootDirectory);
			}

			StringBuilder files = new StringBuilder("3");
			// GetFiles decrypts each Download.aspx link and appends its file id to the list,
			// comma-separated: "3" becomes "3,12".
			DravaTor.Controls.RichTextBox.GetFiles("<a href=\"Download.aspx?" + Security.Encrypt("12;a.txt", Security.key_File, Security.IV) + "\">a</a>", files);
			Assert.Equal("3,12", files.ToString());
		}

		[Fact]
		public void MailAddressesAndAttachments()
		{
			DravaTor.Email.Mailbox mailbox = new DravaTor.Email.Mailbox("John Doe <john@example.com>");
			Assert.Equal("John Doe", mailbox.Name);
			Assert.Equal("john@example.com", mailbox.EmailAddress);
			Assert.Equal("jane@example.com", new DravaTor.Email.Mailbox("jane@example.com").EmailAddress);
			// Both ";" and "," separate entries, a comma inside a quoted name does not, and the
			// trailing separator adds no empty entry.
			DravaTor.Email.MailboxCollection list = new DravaTor.Email.MailboxCollection("\"Doe, J\" <j@example.com>; k@example.com,");
			Assert.Equal(2, list.Count);
			Assert.Equal("k@example.com", list[1].EmailAddress);
			DravaTor.Email.Attachment attachment = new DravaTor.Email.Attachment("text/plain", "a&b.txt", 2048, 1, 2, 3);
			// 2048 bytes are shown as "2 kB", and the file name is HTML-escaped in the link.
			Assert.Contains(">a&amp;b.txt (2 kB)</a>", attachment.Link);
			// NewEml drops the "Re: " prefix and adds .eml.
			Assert.Equal("Hello.eml", DravaTor.Email.Attachment.NewEml("Re: Hello"));
		}
	}
}
