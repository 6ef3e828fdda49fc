// Serves the example site through ASP.NET on an HttpListener, in place of Debian's xsp4, which does
// not start on this Mono (its Mono.Security no longer has the types xsp4 was built against).
// Usage: mono examples/Site/bin/SiteHost.exe examples/Site [http://127.0.0.1:8080/]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;

namespace SiteHost
{
	class Program
	{
		/// <summary>
		/// Serves requests one at a time: GetContext blocks until the next arrives, and each
		/// request is answered and closed before the loop takes another.
		/// </summary>
		static void Main(string[] args)
		{
			string dir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
			string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
			// Creates Site inside a new ASP.NET application domain rooted at dir under virtual
			// path "/" and returns a proxy to it, so every Process call crosses into that domain.
			Site site = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", dir);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("Serving " + dir + " on " + prefix);
			while (true) {
				HttpListenerContext context = listener.GetContext();
				string[] headers;
				int status;
				MemoryStream posted = new MemoryStream();
				// The whole request body is read here, so Request can report it as fully
				// preloaded.
				context.Request.InputStream.CopyTo(posted);
				byte[] body = site.Process(context.Request.HttpMethod, context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), context.Request.Url.Port, context.Request.Headers.ToString(), posted.ToArray(), context.Request.RemoteEndPoint.Address.ToString(), out status, out headers);
				context.Response.StatusCode = status;
				// The header array holds name and value in turn, as Request.Headers is filled.
				// Content-Length and Transfer-Encoding are left to HttpListenerResponse, which
				// frames the body written below itself.
				for (int i = 0; i < headers.Length; i += 2)
					if (headers[i] == "Location") context.Response.RedirectLocation = headers[i + 1];
					else if (headers[i] != "Content-Length" && headers[i] != "Transfer-Encoding") context.Response.AddHeader(headers[i], headers[i + 1]);
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}
	}

	/// <summary>
	/// The site's ASP.NET application domain: runs one request and returns its answer.
	/// </summary>
	public class Site : MarshalByRefObject
	{
		public byte[] Process(string method, string page, string query, int port, string headers, byte[] body, string remoteAddress, out int status, out string[] responseHeaders)
		{
			// An empty path, the site root, maps to Default.aspx.
			Request request = new Request(method, page.Length == 0 ? "Default.aspx" : page, query, port, headers, body, remoteAddress);
			HttpRuntime.ProcessRequest(request);
			// ProcessRequest can return before the page finishes; EndOfRequest sets Done, and only
			// then are status, headers and body complete.
			request.Done.WaitOne();
			status = request.Status;
			responseHeaders = request.Headers.ToArray();
			return request.Output.ToArray();
		}

		public override object InitializeLifetimeService()
		{
			// A null lease keeps the remote Site alive for as long as the host runs, however long
			// the gap between requests.
			return null;
		}
	}

	/// <summary>
	/// One request: the whole path names the file (a page in a folder has no path info), and the
	/// answer, a page or a static file, is kept as bytes.
	/// </summary>
	class Request : SimpleWorkerRequest
	{
		string method, page, remoteAddress;
		int port;
		byte[] body;
		/// <summary>
		/// Case-insensitive, so a header sent as "content-type" still matches the name that
		/// GetKnownRequestHeaderName gives.
		/// </summary>
		Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Stays 200 when the runtime never calls SendStatus.
		/// </summary>
		public int Status = 200;
		public List<string> Headers = new List<string>();
		public MemoryStream Output = new MemoryStream();
		public System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);

		/// <summary>
		/// The base writer is TextWriter.Null because page output arrives through
		/// SendResponseFromMemory into Output instead.
		/// </summary>
		public Request(string method, string page, string query, int port, string headers, byte[] body, string remoteAddress) : base(page, query, TextWriter.Null)
		{
			this.method = method;
			this.page = page;
			this.port = port;
			this.body = body;
			this.remoteAddress = remoteAddress;
			foreach (string line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
				if (line.IndexOf(':') != -1) requestHeaders[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
		}

		public override string GetHttpVerbName() { return method; }
		public override byte[] GetPreloadedEntityBody() { return body; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		public override string GetKnownRequestHeader(int index) { string value; return requestHeaders.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null; }
		public override string GetUnknownRequestHeader(string name) { string value; return requestHeaders.TryGetValue(name, out value) ? value : null; }
		public override string GetRemoteAddress() { return remoteAddress; }
		public override int GetLocalPort() { return port; }
		public override string GetUriPath() { return "/" + page; }
		public override string GetFilePath() { return "/" + page; }
		public override string GetPathInfo() { return ""; }
		public override string GetFilePathTranslated() { return Path.Combine(GetAppPathTranslated(), page); }
		public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream file = File.OpenRead(filename)) {
				file.Seek(offset, SeekOrigin.Begin);
				// A negative length means up to the end of the file: offset 10 in a 100-byte file
				// gives 90 bytes.
				byte[] data = new byte[length < 0 ? file.Length - offset : length];
				file.Read(data, 0, data.Length);
				Output.Write(data, 0, data.Length);
			}
		}
		public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
		/// <summary>
		/// Name then value, the pairing that Main reads two entries at a time.
		/// </summary>
		public override void SendKnownResponseHeader(int index, string value) { Headers.Add(GetKnownResponseHeaderName(index)); Headers.Add(value); }
		public override void SendUnknownResponseHeader(string name, string value) { Headers.Add(name); Headers.Add(value); }
		public override void EndOfRequest() { Done.Set(); }
	}
}
