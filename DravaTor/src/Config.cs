using System.Collections;
using System.Configuration;
using System.Web;

namespace System
{
	/// <summary>
	/// The application's settings (appSettings) and the request's values; outside a request the
	/// request values are empty.
	/// </summary>
	public static class Config
	{
		/// <summary>
		/// The appSettings value, or null when it is not set.
		/// </summary>
		public static string AppSettings(string name)
		{
			return ConfigurationManager.AppSettings[name];
		}

		/// <summary>
		/// The application's folder, ending in "\".
		/// </summary>
		public static string RootPath {
			get {
				string path = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
				return path.TrimEnd('\\', '/') + "\\";
			}
		}

		public static string Web_NgRoot {
			get { return AppSettings("NgRoot"); }
		}

		public static string Web_NgRootPath {
			get { return AppSettings("NgRootPath"); }
		}

		/// <summary>
		/// The requested path with its query string.
		/// </summary>
		public static string Page_FullQueryStringAndPath {
			get { return Request == null ? "" : Request.Url.PathAndQuery; }
		}
	
		static HttpRequest Request {
			get { return HttpContext.Current == null ? null : HttpContext.Current.Request; }
		}

		/// <summary>
		/// The page's path under the application's folder, as "en/Default.aspx".
		/// </summary>
		static string AppRelativePath {
			get { return Request.FilePath.Substring(Request.ApplicationPath.TrimEnd('/').Length).TrimStart('/'); }
		}

		/// <summary>
		/// The page's file name with its query string, as "Default.aspx?Contact".
		/// </summary>
		public static string Page_FullQueryString {
			get { return Request == null ? "" : Page + Request.Url.Query; }
		}

		/// <summary>
		/// The page's file name, as "Default.aspx".
		/// </summary>
		public static string Page {
			get { return Request == null ? "" : IO.Path.GetFileName(Request.FilePath); }
		}

		public static string FullPageIdentifier {
			get { return Page_FullQueryString; }
		}

		/// <summary>
		/// The query string names the page ("Default.aspx?Contact" is page Contact); with none it is
		/// the page file itself ("Default.aspx").
		/// </summary>
		public static string PageIdentifier {
			get {
				if (Request == null) return "";
				string query = HttpUtility.UrlDecode(Request.Url.Query.TrimStart('?'));
				int i = query.IndexOf('&');
				if (i != -1) query = query.Substring(0, i);
				return query.Length == 0 || query.IndexOf('=') != -1 ? Page : query;
			}
		}

		/// <summary>
		/// The address of a link target: an address or file is kept as it is, a page identifier of
		/// the current language gets its page address.
		/// </summary>
		public static string PageUrl(string identifier)
		{
			return PageUrl(identifier, Web_Language);
		}

		public static string PageUrl(string identifier, string language)
		{
			if (identifier.IndexOfAny(new char[] { '.', '/', ':', '?', '#', '@' }) != -1) return identifier;
			if (!Web_IsapiRewrite4) return "Default.aspx?" + identifier;
			Hashtable identifiers = HttpContext.Current == null ? null : (Hashtable)HttpContext.Current.Application["Pages_Identifiers"];
			string key = language + "_" + identifier.ToLower();
			return identifiers != null && identifiers.Contains(key) ? (string)identifiers[key] : identifier.ToLower();
		}

		public static string QueryString(string name)
		{
			return Request == null ? null : Request.QueryString[name];
		}

		/// <summary>
		/// The path from the page's folder back to the site's root, as "../" for a page in a
		/// language folder.
		/// </summary>
		public static string Dots2Root {
			get {
				if (Request == null) return "";
				string path = AppRelativePath;
				string dots = "";
				for (int i = path.IndexOf('/'); i != -1; i = path.IndexOf('/', i + 1)) dots += "../";
				return dots;
			}
		}

		/// <summary>
		/// The site's address (setting Root), ending in "/".
		/// </summary>
		public static string Web_Root {
			get {
				string root = AppSettings("Root") ?? (Request == null ? "/" : Request.ApplicationPath);
				return root.EndsWith("/") ? root : root + "/";
			}
		}

		/// <summary>
		/// The language folder of the page ("/en/Default.aspx" is en), else setting DefaultLanguage,
		/// else en.
		/// </summary>
		public static string Web_Language {
			get {
				if (Request != null) {
					string[] parts = AppRelativePath.Split('/');
					if (parts.Length > 1 && Array.IndexOf(Web_SupportedLanguages, parts[parts.Length - 2]) != -1)
						return parts[parts.Length - 2];
				}
				return AppSettings("DefaultLanguage") ?? "en";
			}
		}

		/// <summary>
		/// Setting SupportedLanguages, separated by ',' or ';'; the default language alone when it is not set.
		/// </summary>
		public static string[] Web_SupportedLanguages {
			get {
				string languages = AppSettings("SupportedLanguages");
				return languages == null ? new string[] { AppSettings("DefaultLanguage") ?? "en" } : languages.Replace(" ", "").Split(',', ';');
			}
		}

		public static bool Web_IsapiRewrite4 {
			get { return DravaTor.Parser.ToBool(AppSettings("IsapiRewrite4")); }
		}

		/// <summary>
		/// The suffix of the web site's table names (setting DatabaseTableIndex).
		/// </summary>
		public static string Web_DatabaseTableIndex {
			get { return AppSettings("DatabaseTableIndex") ?? ""; }
		}

		/// <summary>
		/// Set for the session by the search for the setting Password.
		/// </summary>
		public static bool Web_Admin {
			get { return HttpContext.Current != null && HttpContext.Current.Session != null && DravaTor.Parser.ToBool(HttpContext.Current.Session["Admin"]); }
		}

		/// <summary>
		/// The searched text (query string "search").
		/// </summary>
		public static string Web_Search {
			get { return DravaTor.Parser.ToString(QueryString("search")).Trim(); }
		}

		/// <summary>
		/// The session's row in ng_navsteva; 0 before the first logged page and outside a session.
		/// </summary>
		public static int Web_VisitID {
			get { return HttpContext.Current == null || HttpContext.Current.Session == null ? 0 : DravaTor.Parser.ToInt32(HttpContext.Current.Session["VisitID"]); }
			set { if (HttpContext.Current != null && HttpContext.Current.Session != null) HttpContext.Current.Session["VisitID"] = value; }
		}

		/// <summary>
		/// Whether the address is in setting ExcludeIPFromLogging (separated by ',' or ';').
		/// </summary>
		public static bool Web_ExcludeIPFromLogging(string ip)
		{
			string list = AppSettings("ExcludeIPFromLogging");
			return list != null && Array.IndexOf(list.Replace(" ", "").Split(',', ';'), ip) != -1;
		}

		/// <summary>
		/// A search engine's robot, by its user agent.
		/// </summary>
		public static bool Robot {
			get {
				string agent = Request == null ? "" : DravaTor.Parser.ToString(Request.UserAgent).ToLower();
				return agent.IndexOf("bot") != -1 || agent.IndexOf("crawl") != -1 || agent.IndexOf("spider") != -1 || agent.IndexOf("slurp") != -1;
			}
		}

		/// <summary>
		/// Sends the message through the SMTP server of settings SmtpServer and SmtpPort (default
		/// localhost:25).
		/// </summary>
		public static void SendMessage(System.Web.Mail.MailMessage message)
		{
			System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(message.From, message.To.Replace(';', ','));
			if (!string.IsNullOrEmpty(message.Cc)) mail.CC.Add(message.Cc.Replace(';', ','));
			mail.Subject = message.Subject;
			mail.Body = message.Body;
			mail.IsBodyHtml = message.BodyFormat == System.Web.Mail.MailFormat.Html;
			foreach (System.Web.Mail.MailAttachment attachment in message.Attachments)
				mail.Attachments.Add(new System.Net.Mail.Attachment(attachment.Filename));
			using (System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(AppSettings("SmtpServer") ?? "localhost", DravaTor.Parser.ToInt32(AppSettings("SmtpPort") ?? "25")))
				client.Send(mail);
		}
	}
}
