/*
 * Collects everything the page writes in memory and only on Close rewrites it: each line is
 * trimmed, blank lines are dropped, the rest are joined with CRLF, and any markup stored in
 * Session["TrimStream"] is appended once. The result then goes to the filter this stream wraps. It
 * must be built before being assigned to Response.Filter, because the constructor captures the
 * filter in place at that moment as its output.
 */
using System;
using System.IO;
using System.Text;
using System.Web;

namespace DravaTor.Web
{
	/// <summary>
	/// Response filter that drops the indentation and the empty lines of the page, and closes the
	/// markup that a ProgressBar left open (Session["TrimStream"]).
	/// </summary>
	public class TrimStream : Stream
	{
		private Stream output;
		private HttpResponse response;
		private MemoryStream buffer = new MemoryStream();

		public TrimStream(HttpResponse response)
		{
			this.response = response;
			this.output = response.Filter;
		}

		public override void Write(byte[] data, int offset, int count)
		{
			buffer.Write(data, offset, count);
		}

		public override void Close()
		{
			Encoding encoding = response.ContentEncoding;
			StringBuilder sb = new StringBuilder();
			// Splitting on '\n' leaves any '\r' at the line end, which Trim removes: "  <td>\r"
			// becomes "<td>".
			foreach (string line in encoding.GetString(buffer.ToArray()).Split('\n')) {
				string trimmed = line.Trim();
				if (trimmed.Length == 0) continue;
				sb.Append(trimmed);
				sb.Append("\r\n");
			}
			HttpContext context = HttpContext.Current;
			if (context != null && context.Session != null && context.Session["TrimStream"] != null) {
				sb.Append(context.Session["TrimStream"]);
				// Cleared so the pending markup is added to one response only.
				context.Session["TrimStream"] = null;
			}
			byte[] bytes = encoding.GetBytes(sb.ToString());
			output.Write(bytes, 0, bytes.Length);
			output.Close();
			base.Close();
		}

		/// <summary>
		/// Nothing reaches the output before Close, so flushing has nothing to pass on.
		/// </summary>
		public override void Flush() { }
		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return buffer.Length; } }
		public override long Position { get { return buffer.Position; } set { throw new NotSupportedException(); } }
		public override int Read(byte[] data, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
