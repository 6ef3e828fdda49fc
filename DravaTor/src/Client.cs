using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace DravaTor
{
	/// <summary>
	/// Script snippets for the pages. The pages' own script defines alert2 and attachEvent2.
	/// </summary>
	public class Client
	{
		public static string JavaScript(string script)
		{
			StringBuilder sb = new StringBuilder();
			JavaScript1(sb);
			sb.Append(script);
			JavaScript2(sb);
			return sb.ToString();
		}

		public static void JavaScript1(StringBuilder sb)
		{
			JavaScript1(sb, false);
		}

		/// <summary>
		/// With xhtml the script body is kept in a CDATA section.
		/// </summary>
		public static void JavaScript1(StringBuilder sb, bool xhtml)
		{
			sb.Append("<script type=\"text/javascript\">");
			if (xhtml) sb.Append("//<![CDATA[\r\n");
		}

		public static void JavaScript2(StringBuilder sb)
		{
			JavaScript2(sb, false);
		}

		public static void JavaScript2(StringBuilder sb, bool xhtml)
		{
			if (xhtml) sb.Append("\r\n//]]>");
			sb.Append("</script>");
		}

		/// <summary>
		/// Escapes a value for a single-quoted script string.
		/// </summary>
		public static string Text(string value)
		{
			return Parser.ToString(value).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
		}

		public static string ID(string id)
		{
			return "document.getElementById('" + id + "')";
		}

		public static string ID(Control control)
		{
			return ID(control, false);
		}

		/// <summary>
		/// inString gives the form that stands inside a single-quoted script string.
		/// </summary>
		public static string ID(Control control, bool inString)
		{
			return inString ? "document.getElementById(\\'" + control.ClientID + "\\')" : ID(control.ClientID);
		}

		public static string Try(string script, string onError)
		{
			return "try { " + script + " } catch (e) { " + onError + " }";
		}

		public static void Try1(StringBuilder sb)
		{
			sb.Append("try { ");
		}

		public static void Try2b(StringBuilder sb)
		{
			sb.Append(" } catch (e) { ");
		}

		public static void Try3(StringBuilder sb)
		{
			sb.Append(" }");
		}

		public static string FocusObject(Control control)
		{
			return ID(control);
		}

		public static void SelectValue(ListControl list, string value)
		{
			list.ClearSelection();
			ListItem item = list.Items.FindByValue(value);
			if (item != null) item.Selected = true;
		}

		public static void SelectValue(HtmlSelect list, string value)
		{
			foreach (ListItem item in list.Items) item.Selected = item.Value == value;
		}

		public static string SetAllowedCharacters_OnKeyPress(char[] characters)
		{
			return "var k = event.keyCode || event.which; if (k >= 32 && '" + Text(new string(characters)) + "'.indexOf(String.fromCharCode(k)) == -1) return false;";
		}

		public static string SetAllowedCharacters_OnChange(char[] characters)
		{
			return "var s = ''; for (var i = 0; i < this.value.length; i++) if ('" + Text(new string(characters)) + "'.indexOf(this.value.charAt(i)) != -1) s += this.value.charAt(i); this.value = s;";
		}

		/// <summary>
		/// The message with a button that runs the script.
		/// </summary>
		public static string ShowMessage(string message, string script)
		{
			return System.Web.HttpUtility.HtmlEncode(message) + " <input type=\"button\" value=\"OK\" onclick=\"" + System.Web.HttpUtility.HtmlAttributeEncode(script) + "\" />";
		}
	}
}
