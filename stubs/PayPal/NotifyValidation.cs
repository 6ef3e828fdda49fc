// Stand-in for the payment service's check of a payment notice (the "_notify-validate" post that
// PayPal.Eval sends), which can't be had here: a local HTTP listener that keeps the posted notice
// and answers INVALID, or what the test that started it sets.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.PayPal
{
	public class NotifyValidation : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		public string Answer = "INVALID";
		public string LastNotice;
		public readonly string Url;

		public NotifyValidation()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/cgi-bin/webscr/";
			free.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve()
		{
			try {
				while (true) {
					HttpListenerContext context = listener.GetContext();
					using (StreamReader reader = new StreamReader(context.Request.InputStream))
						LastNotice = reader.ReadToEnd();
					using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
						writer.Write(Answer);
				}
			} catch (Exception) {
				// The listener was closed.
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
