/*
 * Runs end-to-end tests against separate server processes: a SiteHost web server started with mono
 * on a free loopback port, and an aiosmtpd SMTP server on port 2525. Each test body runs through
 * WebHost.Run. The nested Server class starts a process, gathers its stdout and stderr lines, and
 * lets the test poll for a line showing that the server reacted. A using block disposes each
 * Server, which kills the process and waits for its exit, so no server outlives its test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using DravaTor;
using DravaTor.Web;
using Xunit;

namespace DravaTor.Tests
{
	/// <summary>
	/// The code's outside servers, started as README says: the platform's web service stand-in
	/// (stubs/NETGeniumServer under examples/SiteHost) and an SMTP server (Debian's aiosmtpd).
	/// </summary>
	public class RemoteTests
	{
		/// <summary>
		/// A started program whose output lines are collected.
		/// </summary>
		class Server : IDisposable
		{
			/// <summary>
			/// Started with both output streams redirected, which the asynchronous line readers
			/// below require.
			/// </summary>
			readonly Process process;
			/// <summary>
			/// Filled by the reader callbacks on background threads and read by WaitFor, so every
			/// access locks on this list.
			/// </summary>
			readonly List<string> lines = new List<string>();

			public Server(string file, string args)
			{
				ProcessStartInfo start = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
				// MONO_IOMAP=all has Mono resolve file paths ignoring case and slash direction.
				start.EnvironmentVariables["MONO_IOMAP"] = "all";
				process = Process.Start(start);
				// The last event of a closing stream carries null Data, so it is skipped rather
				// than stored.
				process.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
				process.ErrorDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
				// The handlers are attached before reading starts, so no early line is lost.
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
			}

			public string WaitFor(string text)
			{
				// Polls up to 100 times with 100 ms pauses, about ten seconds. Earlier lines are
				// searched too, so a line logged before the call also counts.
				for (int i = 0; i < 100; i++) {
					lock (lines) foreach (string line in lines) if (line.Contains(text)) return line;
					Thread.Sleep(100);
				}
				// The lock keeps the callbacks from adding lines while the message is joined.
				lock (lines) throw new Exception("No \"" + text + "\" in:\n" + string.Join("\n", lines));
			}

			public void Dispose()
			{
				// WaitForExit after Kill makes sure the port and files are released before the
				// next test.
				process.Kill();
				process.WaitForExit();
			}
		}

		static int FreePort()
		{
			// Port 0 asks the OS for an unused port; the listener is stopped at once so the server
			// can bind that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Five directory levels above the test binaries, with a trailing slash so relative paths
		/// can be appended directly.
		/// </summary>
		static readonly string Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../../../");

		[Fact]
		public void RemoteServerLogsInAndStartsSynchro() { WebHost.Run(GetType(), nameof(RemoteServerLogsInAndStartsSynchro_)); }
		static void RemoteServerLogsInAndStartsSynchro_()
		{
			DbConnection conn = new DbConnection();
			conn.Open();
			string login = Db.Unique("eve");
			int id = new DataSaver("susers", 0, new DbCommand(conn), "loginname", login, "password", "secret", "fullname", "Eve Adams", "lng", "en").Execute();

			// The symlink is made only when bin is missing, pointing the server folder's bin at
			// the built examples/Site/bin.
			if (!Directory.Exists(Root + "stubs/NETGeniumServer/bin")) Process.Start("ln", "-s ../../examples/Site/bin " + Root + "stubs/NETGeniumServer/bin").WaitForExit();
			string url = "http://127.0.0.1:" + FreePort() + "/";
			using (Server server = new Server("mono", Root + "examples/Site/bin/SiteHost.exe " + Root + "stubs/NETGeniumServer " + url)) {
				// No request may be sent before the host reports that it is serving.
				server.WaitFor("Serving");
				// Login writes its cookie into HttpContext.Current, so a request must exist first.
				TestRequest.Start("Default.aspx", "", "Gecko");
				TelreVex remote = new TelreVex(url);
				Assert.Equal(TelreVex.LoginFailed, remote.Login(login, "wrong", HttpContext.Current));
				Assert.Equal(TelreVex.LoginSuccessful, remote.Login(login, "secret", HttpContext.Current));
				Assert.Equal(id, remote.CurrentUser.ID);
				Assert.Equal("Eve Adams", remote.CurrentUser.Name);
				Assert.Equal(login, HttpContext.Current.Response.Cookies["loginname"].Value);
				// The server logs a line containing "Login " plus the login; its third
				// space-separated word is taken as the session id that the URLs must carry.
				string session = server.WaitFor("Login " + login).Split(' ')[2];
				Assert.Equal(url + "ViewPage.aspx?viewpage=5&session=" + session, remote.ViewPageUrl(5));
				remote.Logout();
				server.WaitFor("Logout " + session);
				// After logout the session parameter stays in the URL but is empty.
				Assert.Equal(url + "ViewPage.aspx?viewpage=5&session=", remote.ViewPageUrl(5));

				new DravaTorUser(id, conn).StartSynchro(url);
				server.WaitFor("StartSynchro " + id);
			}
			conn.Close();
		}

		[Fact]
		public void MailReachesTheSmtpServer() { WebHost.Run(GetType(), nameof(MailReachesTheSmtpServer_)); }
		static void MailReachesTheSmtpServer_()
		{
			// -u keeps Python output unbuffered so received mail appears in the collected lines at
			// once; -l sets the listen address and port.
			using (Server smtp = new Server("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:2525")) {
				// The SMTP server prints no readiness line that is awaited here, so a fixed
				// one-second pause stands in for it.
				Thread.Sleep(1000);
				TestRequest.Start("Default.aspx", "", "Gecko");
				DravaTor.Email.Table table = new DravaTor.Email.Table();
				table.AddRow("Order", "2 books");
				Customer.SaveActivity("2 books", "shop@example.com", "ann@example.com", null, "Your order", table);
				smtp.WaitFor("Subject: Your order");
				// Each table row shows up in the mail body as "name: value".
				smtp.WaitFor("Order: 2 books");

				DbConnection conn = new DbConnection();
				conn.Open();
				// A second request with query "Error"; the two session values below supply the
				// exception and the failing page to the error page.
				TestRequest.Start("Default.aspx", "Error", "Gecko");
				HttpContext.Current.Session["Error"] = new InvalidOperationException("broken page");
				HttpContext.Current.Session["ErrorPage"] = "http://example.com/Default.aspx?Broken";
				Pages pages = new Pages("Error", conn);
				// Rendering the error page returns the generic message and also mails the error,
				// which the SMTP server then logs.
				Assert.Contains("The page could not be displayed.", pages.Eval("", null, true));
				smtp.WaitFor("Subject: Web Application");
				smtp.WaitFor("Error Message: broken page");
				pages.Dispose();
				conn.Close();
			}
		}
	}
}
