/*
 * Holds one mail attachment's account, message and part numbers plus its name, content type and
 * size. It renders that attachment as HTML links whose query strings are encrypted with
 * Security.key_File. NewEml builds a .eml file name from a subject.
 */
using System;
using System.Text;

namespace DravaTor.Email
{
	public class Attachment
	{
		string type, filename;
		int account, message, part;
		private long size;

		public Attachment(string type, string filename, long size, int account, int message, int part)
		{
			this.type = type;
			this.filename = filename;
			this.size = size;
			this.account = account;
			this.message = message;
			this.part = part;
		}

		public string ContentType
		{
			get
			{
				return this.type;
			}
		}

		public string FileName
		{
			get
			{
				return this.filename;
			}
		}

		/// <summary>
		/// The href opens Attachment.aspx in a new tab. The onclick instead opens a popup through
		/// Mailbox.Open with a second token that also carries the file name and size, and returns
		/// false so the href is not followed.
		/// </summary>
		public string Link
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<a class=lf target=_blank href=\"Attachment.aspx?");
				sb.Append (Security.Encrypt("a=" + account + "&m=" + message + "&p=" + part, Security.key_File, Security.IV));
				sb.Append ("\" onclick=\"");
				sb.Append (Mailbox.Open("../DownloadFile.aspx?" + Security.Encrypt(account + ";" + message + ";" + part + ";" + filename + ";" + size, Security.key_File, Security.IV)));
				sb.Append (" return false;\">");
				sb.Append (System.Web.HttpUtility.HtmlEncode(filename));
				sb.Append (" (");
				sb.Append (DravaTor.Files.Size(size));
				sb.Append (")");
				sb.Append ("</a>");

				return sb.ToString();
			}
		}

		public string LinkMobile
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append ("<a href=\"../Attachment.aspx?");
				sb.Append (Security.Encrypt("a=" + account + "&m=" + message + "&p=" + part, Security.key_File, Security.IV));
				sb.Append ("\">");
				sb.Append (System.Web.HttpUtility.HtmlEncode(filename));
				sb.Append (" (");
				sb.Append (DravaTor.Files.Size(size));
				sb.Append (")");
				sb.Append ("</a>");

				return sb.ToString();
			}
		}

		public int Part
		{
			get
			{
				return part;
			}
		}

		/// <summary>
		/// Drops the text through the first ': ', so 'Re: Fwd: X' becomes 'Fwd: X'. A subject that
		/// is empty after this, such as 'Re: ', yields email.eml, and a null subject throws.
		/// </summary>
		public static string NewEml (string subject)
		{
			int n = subject.IndexOf(": ");	// kerko re:

			string newFileName = (n == -1 ? subject : subject.Substring(n+2)).Trim();
			return newFileName.Length == 0 ? "email.eml" :
				(DravaTor.DbName.FileName(newFileName) + ".eml");
		}
	}
}
