using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace DravaTor.Tests
{
	/// <summary>
	/// An HttpContext for a test: a GET of the given page with a user agent, writing to a StringWriter.
	/// </summary>
	class TestRequest : SimpleWorkerRequest
	{
		readonly string userAgent;

		public TestRequest(string page, string query, string userAgent, TextWriter output) : base("/", Path.GetTempPath(), page, query, output)
		{
			this.userAgent = userAgent;
		}

		public override string GetKnownRequestHeader(int index)
		{
			return index == HeaderUserAgent ? userAgent : base.GetKnownRequestHeader(index);
		}

		public static StringWriter Start(string page, string query, string userAgent)
		{
			StringWriter output = new StringWriter();
			HttpContext.Current = new HttpContext(new TestRequest(page, query, userAgent, output));
			return output;
		}
	}
}
