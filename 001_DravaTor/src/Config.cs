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
			get { return HttpContext.Current == null ? "" : HttpContext.Current.Request.Url.PathAndQuery; }
		}
	}
}
