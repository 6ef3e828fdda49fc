// Serves the example site through ASP.NET on an HttpListener, in place of Debian's xsp4, which does
// not start on this Mono (its Mono.Security no longer has the types xsp4 was built against).
// Usage: mono examples/Site/bin/SiteHost.exe examples/Site [http://127.0.0.1:8080/]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace SiteHost
{
	class Program
	{
		static void Main(string[] args)
		{
			string dir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
			string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
			Site site = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", dir);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("Serving " + dir + " on " + prefix);
			while (true) {
				HttpListenerContext context = listener.GetContext();
				string[] headers;
				int status;
				byte[] body = site.Process(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), context.Request.UserAgent ?? "", context.Request.RemoteEndPoint.Address.ToString(), out status, out headers);
				context.Response.StatusCode = status;
				for (int i = 0; i < headers.Length; i += 2)
					if (headers[i] == "Location") context.Response.RedirectLocation = headers[i + 1];
					else if (headers[i] != "Content-Length" && headers[i] != "Transfer-Encoding") context.Response.AddHeader(headers[i], headers[i + 1]);
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}
	}

	/// <summary>
	/// The site's ASP.NET application domain: runs one GET request and returns its answer.
	/// </summary>
	public class Site : MarshalByRefObject
	{
		public byte[] Process(string page, string query, string userAgent, string remoteAddress, out int status, out string[] headers)
		{
			StringWriter output = new StringWriter();
			Request request = new Request(page.Length == 0 ? "Default.aspx" : page, query, userAgent, remoteAddress, output);
			HttpRuntime.ProcessRequest(request);
			request.Done.WaitOne();
			status = request.Status;
			headers = request.Headers.ToArray();
			return Encoding.UTF8.GetBytes(output.ToString());
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	class Request : SimpleWorkerRequest
	{
		string userAgent, remoteAddress;
		public int Status = 200;
		public List<string> Headers = new List<string>();
		public System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);

		public Request(string page, string query, string userAgent, string remoteAddress, TextWriter output) : base(page, query, output)
		{
			this.userAgent = userAgent;
			this.remoteAddress = remoteAddress;
		}

		public override string GetKnownRequestHeader(int index) { return index == HeaderUserAgent ? userAgent : base.GetKnownRequestHeader(index); }
		public override string GetRemoteAddress() { return remoteAddress; }
		public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
		public override void SendKnownResponseHeader(int index, string value) { Headers.Add(GetKnownResponseHeaderName(index)); Headers.Add(value); }
		public override void SendUnknownResponseHeader(string name, string value) { Headers.Add(name); Headers.Add(value); }
		public override void EndOfRequest() { Done.Set(); }
	}
}
