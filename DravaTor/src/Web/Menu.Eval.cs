using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

namespace DravaTor.Web
{
	public enum MenuStyle { Default }

	public enum MenuItemStyle { Default }

	public partial class Menu
	{
		/// <summary>
		/// Renders the items as nested lists of links. The list of level k takes IdByLevel[k] as its
		/// id and CssClassByLevel[k] as its class; the items on the active page's path (Parents and
		/// highlight's HighlightIds) get highlight's CssClass, or "active". With HideInactiveLevels
		/// only the active items show their children.
		/// </summary>
		public string Eval(Pages pages, MenuItem highlight)
		{
			EvalItems(pages);
			if (rLi == null) rLi = new Regex(@"^\*+\s*|\*$");
			if (rA == null) rA = new Regex(@"\[\[(.+?)\]\]", RegexOptions.Singleline);
			StringBuilder sb = new StringBuilder();
			Eval(sb, 0, 0, highlight);
			return sb.ToString();
		}

		private void Eval(StringBuilder sb, int pid, int level, MenuItem highlight)
		{
			bool open = false;
			foreach (DataRow item in items.Rows)
			{
				if ((int) item["pid"] != pid) continue;
				if (!open)
				{
					sb.Append("<ul");
					if (level < idbylevel.Length && idbylevel[level] != null) sb.Append(" id=\"" + idbylevel[level] + "\"");
					if (level < cssclassbylevel.Length && cssclassbylevel[level] != null) sb.Append(" class=\"" + cssclassbylevel[level] + "\"");
					sb.Append(">");
					open = true;
				}
				bool active = parents.Contains(item["id"]) || (highlight != null && highlight.HighlightIds.Contains(item["id"]));
				string cssclass = active ? (highlight != null && highlight.CssClass != null ? highlight.CssClass : "active") : item["cssclass"].ToString();
				sb.Append(cssclass.Length != 0 ? "<li class=\"" + cssclass + "\">" : "<li>");
				string href = Href(item);
				sb.Append(rA.Replace(rLi.Replace(Value(item), ""), m => "<a href=\"" + href + "\">" + new Link(m.Groups[1].Value).Title.Trim('"') + "</a>"));
				if (!HideInactiveLevels || active) Eval(sb, (int) item["id"], level + 1, highlight);
				sb.Append("</li>");
			}
			if (open) sb.Append("</ul>");
		}
	}
}
