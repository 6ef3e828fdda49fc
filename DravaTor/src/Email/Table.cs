using System;
using System.Collections;
using System.Text;

namespace DravaTor.Email
{
	/// <summary>
	/// The body of a mail as "name: value" lines, with the files to attach (System.Web.Mail.MailAttachment).
	/// </summary>
	public class Table
	{
		private StringBuilder text = new StringBuilder();
		public ArrayList Attachments = new ArrayList();

		public void AddRow(string name, string value)
		{
			text.Append(name);
			text.Append(": ");
			text.Append(value);
			text.Append("\r\n");
		}

		public string Text()
		{
			return text.ToString();
		}
	}
}
