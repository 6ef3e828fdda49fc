/*
 * Splits a link written as "url title", or as an <a> or <img> tag, into a URL and a title, and
 * renders it as an anchor whose href becomes a site page, an http address or a mailto.
 */
using System;
using System.Text;

namespace DravaTor.Web {
	public class Link {
		StringBuilder sb = new StringBuilder();
		StringBuilder sb2 = new StringBuilder();

		private int n;

		public Link(string value) {
			int n;
			// For a tag, the value becomes its href or src attribute followed by the text after
			// "</a>" or after the tag's first ">".
			if (value.StartsWith("<a ")) {
				n = this.n = value.IndexOf("</a>");
				if (n != -1) value = DravaTor.Html.GetAttribute(value, "href") + " " + value.Substring(n + 4).Trim();
			} else if (value.StartsWith("<img ")) {
				n = this.n = value.IndexOf(">");
				if (n != -1) value = DravaTor.Html.GetAttribute(value, "src") + " " + value.Substring(n + 1).Trim();
			}
			bool target = true;
			bool quotes = false;
			foreach (char ch in value) {
				if (ch == '"') quotes = !quotes;
				if (target && ch == ' ' && !quotes) target = false;
				else (target ? sb : sb2).Append(ch);
			}
		}

		public string Url { get { return sb.ToString(); } }
		public string Title { get { return sb2.Length != 0 ? sb2.ToString() : sb.ToString(); } }
		
		public string Href() {
			return (sb.ToString().IndexOf('@') == -1 || sb.ToString().StartsWith("http://") ? (!sb.ToString().ToLower().StartsWith("www.") ? System.Config.PageUrl(sb.ToString()) : "http://" + sb.ToString()) : "mailto:" + ToHex(DbName.RemoveDiacritics(sb.ToString().Replace("\"", ""))));
		}
		
		/// <summary>
		/// Writes each character as '%' plus its code in hex, for example 'a' (97) becomes "%61".
		/// </summary>
		private static string ToHex(string value) {
			StringBuilder sb = new StringBuilder();
			foreach (char ch in value) {
				sb.Append("%");
				sb.Append(Convert.ToString(ch, 16));
			}
			return sb.ToString();
		}
		
		public string Html(Arguments args) {
			StringBuilder sb = new StringBuilder();
			sb.Append("<a href=\""); sb.Append(Href()); sb.Append("\"");
			// Argument names and values are written exactly as given.
			if (args != null) foreach (Argument arg in args) { sb.Append(" "); sb.Append(arg.Name); sb.Append("=\""); sb.Append(arg.Value); sb.Append("\""); }
			sb.Append(">"); sb.Append(Title); sb.Append("</a>");
			return sb.ToString();
		}
	}
}
