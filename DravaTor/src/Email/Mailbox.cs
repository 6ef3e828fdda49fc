/*
 * Parses and formats a mail address with an optional display name. The one-string constructor
 * splits its input, and both constructors then go through the EmailAddress and Name setters, which
 * strip angle brackets and quotes. Open builds the JavaScript popup call used by attachment links.
 */
using System;

namespace DravaTor.Email
{
	public class Mailbox
	{
		private string email, name;
		public static string Open (string url)
		{
			return ("jsOpen('" + url + "', 'width = 300, height = 100, status = no, resizable = yes');").Replace(" + ''", "");
		}

		public Mailbox (string value)
		{
			if (value == null) {
				throw new ArgumentNullException("value is null");
			}

			value = value.Trim().Replace('\t', ' ');
			int index = value.LastIndexOf("<");
			int lastIndex = value.LastIndexOf(">");

			// Without a '<' that has a '>' after it, the text is split at its last space. 'Name
			// addr' gives name 'Name' and address 'addr'; with no space the whole text is the
			// address and Name stays null.
			if (index == -1 || lastIndex <= index)
			{
				index = value.LastIndexOf(" ");

				if (index != -1)
				{
					this.EmailAddress = value.Substring(index + 1);
					this.Name = value.Substring(0, index);
				}
				else
					this.EmailAddress = value;
			}
			else
			{
				// Example: '"Name" <addr>' gives address 'addr' and, once the Name setter trims
				// and strips the quotes, name 'Name'.
				this.EmailAddress = value.Substring(index + 1, lastIndex - (index +1));
				this.Name = value.Substring(0, index);
			}
		}

		public Mailbox (string emailAddress, string name)
		{
			this.EmailAddress = emailAddress;
			this.Name = name;
		}

		public string EmailAddress
		{
			get
			{
				return this.email;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("EmailAddress is null");
				}

				value = value.Trim();

				if (value.StartsWith("<"))
				{
					value = value.Substring(1);
				}

				if (value.EndsWith(">"))
				{
					value = value.Substring(0, value.Length - 1);
				}
				this.email = value;
			}
		}

		public string Name
		{
			get
			{
				// Falls back to the address when no name is set, whereas ToString reads the field
				// and then writes only '<addr>'.
				return (this.name == null || this.name.Length == 0) ? this.email : this.name;
			}
			set
			{
				if (value != null)
				{
					value = value.Trim();

					if (value.StartsWith("\""))
					{
						value = value.Substring(1);
					}
					if (value.EndsWith("\""))
					{
						value = value.Substring(0, value.Length - 1);
					}
				}
				this.name = value;
			}
		}

		public override string ToString()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			if (this.email != null && this.email.Length != 0)
			{
				if (this.name != null && this.name.Length != 0)
				{
					builder.Append("\"");
					builder.Append(this.name);
					builder.Append("\" ");
				}
				builder.Append("<");
				builder.Append(this.email);
				builder.Append(">");
			}
			return builder.ToString();
		}
	}
}
