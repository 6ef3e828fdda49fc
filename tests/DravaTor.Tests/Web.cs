using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace DravaTor.Tests
{
	/// <summary>
	/// An HttpContext for a test: a GET of the given page with a user agent, writing to a StringWriter.
	/// In the ASP.NET application domain of WebHost it has a session and the site's Web.config.
	/// </summary>
	class TestRequest : SimpleWorkerRequest
	{
		readonly string userAgent, cookie;
		readonly byte[] body;

		public TestRequest(string page, string query, string userAgent, string cookie, string body, TextWriter output) : base(page, query, output)
		{
			this.userAgent = userAgent;
			this.cookie = cookie;
			this.body = body == null ? null : System.Text.Encoding.ASCII.GetBytes(body);
		}

		public override string GetKnownRequestHeader(int index)
		{
			switch (index) {
				case HeaderUserAgent: return userAgent;
				case HeaderCookie: return cookie;
				case HeaderContentType: return body == null ? null : "application/x-www-form-urlencoded";
				case HeaderContentLength: return body == null ? null : body.Length.ToString();
				default: return base.GetKnownRequestHeader(index);
			}
		}

		public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
		public override byte[] GetPreloadedEntityBody() { return body; }
		public override bool IsEntireEntityBodyIsPreloaded() { return body != null; }

		public override string GetRemoteAddress()
		{
			return "10.0.0.9";
		}

		public static StringWriter Start(string page, string query, string userAgent, string cookie = null, string body = null)
		{
			StringWriter output = new StringWriter();
			HttpContext context = new HttpContext(new TestRequest(page, query, userAgent, cookie, body, output));
			SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			HttpContext.Current = context;
			return output;
		}
	}

	/// <summary>
	/// Runs a test's static method in an ASP.NET application domain whose site folder is the test's
	/// output folder (its Web.config and, through the link bin, its assemblies), as a web site runs
	/// the library.
	/// </summary>
	public class WebHost : MarshalByRefObject
	{
		static WebHost host;

		public static void Run(Type type, string method)
		{
			if (host == null) {
				string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
				if (!Directory.Exists(dir + "/bin")) Process("ln", "-s . " + dir + "/bin");
				host = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", dir);
			}
			string error = host.Invoke(type.FullName, method);
			if (error != null) throw new Exception(error);
		}

		static void Process(string file, string args)
		{
			System.Diagnostics.Process.Start(file, args).WaitForExit();
		}

		public string Invoke(string type, string method)
		{
			try {
				Type.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
				return null;
			} catch (TargetInvocationException e) {
				return e.InnerException.ToString();
			} finally {
				HttpContext.Current = null;
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
