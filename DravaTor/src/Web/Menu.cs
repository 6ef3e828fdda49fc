/*
 * Builds a navigation menu as a DataTable of text lines, each in a bracketed link syntax: one line
 * per row, with leading asterisks marking the depth. Lines come either from a newline-separated
 * value or from the page tree around the active page. EvalItems then fills each row's level, pid
 * and href and collects the rows leading to the active page into Parents. EncloseTitleInSpan
 * rewrites one row's link text to wrap its title in a span. Init must run first in every
 * constructor, because NewItem needs the columns it adds.
 */
using System;
using System.Web;
using System.Data;
using System.Collections;
using System.Text.RegularExpressions;

namespace DravaTor.Web
{
	public partial class Menu
	{
		private MenuStyle style;

		/// <summary>
		/// One row per menu line; the row's position decides its id, and the text in "value" is
		/// later parsed for its level, parent and href.
		/// </summary>
		private DataTable items = new DataTable();
		private string[] idbylevel = new string[10];
		private string[] cssclassbylevel = new string[10];
		private static Regex rLi;
		private static Regex rA;
		public bool HideInactiveLevels = false;

		private ArrayList parents = new ArrayList();
		/// <summary>
		/// Set only by the Parents setter and never reset, so after an assignment EvalParents keeps
		/// the supplied list.
		/// </summary>
		private bool overrideparents = false;

		public Menu(object value, MenuStyle style)
		{
			Init(style);

			// A null value throws here, and every trimmed non-empty line becomes one item in input
			// order.
			string val = value.ToString();
			string[] lines = val.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				lines[i] = lines[i].Trim();
				if (lines[i].Length > 0) items.Rows.Add(NewItem(lines[i]));
			}
		}

		public Menu(Page page, string dbname, MenuStyle style)
		{
			Init(style);
			page.InitAttribute(dbname);

			// With no page data the menu stays empty.
			if (page.pages.DataView.Count == 0) return; // ziadne data
			
			int pageid = page.ID;
			int pid = page.PID;
			bool restart = false;
			
			// prehladame stromovu strukturu vo vzostupnom smere: routa -> root
			while (true)
			{
				// When the active page turns out to have no children, the loop restarts one level
				// higher with its parent treated as active.
				restart = false;

				// najdime stranky daneho levelu
				ArrayList submenu2 = Data.ArrayList(
					page.pages.data.Hashtable2, 
					page.Language, 
					pid	);
				
				// pre kazdu stranku daneho level-a
				foreach (DataRow m in submenu2)
				{	
					// Rows marked "x" in ng_systemova are left out of the menu.
					if (m["ng_systemova"].ToString() == "x") continue;
					
					// ziskame nazov stranky
					string val = m[dbname].ToString();
					// An empty caption in the requested column falls back to Pages.Name.
					if (val.Length == 0) val = Pages.Name(m);

					// pridame stranku do menu
					this.items.Rows.Add(NewItem("* [[" + Pages.Url(m) + " " + val + "]]"));

					// ak aktualne spracovana stranka je aktivna
					// pridame jej podradene stranky do menu
					if ((int) m["id"] == pageid)
					{
						// najdime stranky zanarovajuceho levelu
						// pre kazdu stranku tohoto levelu
						ArrayList submenu = Data.ArrayList(
							page.pages.data.Hashtable2, 
							page.Language, 
							pageid);

						// ak pre stranku neexistuju data
						if (submenu == null)
						{
							// ak stranka je na prvom levely, pokracujeme
							if (pid == 0) continue;
							
							// najdime predka stranky
							DataRow mm = Data.DataRow(
								page.pages.data.Hashtable, 
								pid);
							
							// ak predok neexistuje, pokracujeme
							if (mm == null) continue;

							// predka nastavime ako aktivnu stranku
							this.items.Rows.Clear();
							// Example: for active page 7 under parent 3, whose own pid is 1, the
							// loop reruns with pageid 3 and pid 1. That lists page 3's siblings
							// and, under page 3, page 7's siblings. Clearing the rows first
							// restarts NewItem ids at 1.
							pageid = pid;
							pid = (int) mm["pid"];
							restart = true;
							break;
						}

						foreach (DataRow m2 in submenu)
						{
							if (m2["ng_systemova"].ToString() == "x") continue;

							// ziskame nazov stranky
							val = m2[dbname].ToString();
							if (val.Length == 0) val = Pages.Name(m2);
						
							// pridame stranku do menu
							items.Rows.Add(NewItem("** [[" + Pages.Url(m2) + " " + val + "]]"));
						}
					}
				}

				if (!restart) break;	// hlavny cyklus treba prerusit
			}
		}

		private void Init(MenuStyle style)
		{
			this.style = style;

			// Columns must exist before NewItem calls NewRow.
			items.Columns.Add("id", typeof(int));
			items.Columns.Add("pid", typeof(int));
			items.Columns.Add("level", typeof(int));
			items.Columns.Add("value");
			items.Columns.Add("href");
			items.Columns.Add("cssclass");
			
		}

		public ArrayList Parents
		{
			get
			{
				return parents;
			}

			set
			{
				parents = value;
				overrideparents = true;
			}
		}

		public DataRowCollection Items
		{
			get
			{
				return this.items.Rows;
			}
		}
		public int ID(DataRow item) { return (int) item["id"]; }
		public int ID(int index) { return ID(items.Rows[index]); }
		public string Value(DataRow item) {	return item["value"].ToString(); }
		/// <summary>
		/// Linear search by id; an unknown id yields DBNull.Value rather than an exception.
		/// </summary>
		private object Value(int id, string dbname)
		{
			foreach (DataRow row in items.Rows) 
				if ((int) row["id"] == id) return row[dbname];
			return DBNull.Value;
		}
		public string Value(int index) { return Value(items.Rows[index]); }

		public string Href(DataRow item) { return item["href"].ToString(); }
		public string Href(int index) { return Href(items.Rows[index]);	}

		public void EvalItems(Pages pages)
		{
			this.EvalLevelsPids();	// musi byt pred evalparents
			this.EvalHrefs(pages);
			this.EvalParents(pages);
		}

		private void EvalLevelsPids()
		{
			// Example: "* A" gets level 0 with pid 0 and sets levels[1]. Then "** B" gets level 1
			// and takes pid levels[1], the id of A. Nine asterisks is the most the ten slots hold.
			int[] levels = new int[10]; // predpoklada max 10 levelov
			int level;
			char chr;
			
			foreach (DataRow item in this.items.Rows)
			{
				level = 0;
				string val = item["value"].ToString();
				for (int i = 0; i < val.Length; i++)
				{
					chr = val[i];
					if (chr != '*') break;
					level ++;
				}
				// A line without any asterisk gets level 0, the same as one with a single
				// asterisk.
				if (level > 0) level --;
				levels[level + 1] = (int) item["id"];
				item["level"] = level;
				item["pid"] = levels[level];
			}
		}

		private void EvalHrefs(Pages pages)
		{
			string val;
			int indexbeg;
			int indexend;
			int index;
			int level;
			bool insidequote;

			foreach (DataRow item in this.items.Rows)
			{
				val = item["value"].ToString();

				indexbeg = 0;
				int indexquotebeg = -1;
				// process all [[ ]] characters in value
				while (indexbeg < val.Length && 
					(indexbeg = val.IndexOf("[[",indexbeg)) != -1)
				{
					// je tento vyskyt sucastou retazca
					level = 0;
					index = indexbeg;
					indexbeg += 2;
					while(index > 0 && (index = val.LastIndexOf('\"', index - 1)) > indexquotebeg) level ++;
					if (level % 2 == 1)
					{
						continue;
					}


					// najdime odpovedajuce zatvaracie [[ ]]
					level = 1;
					index = indexbeg;
					insidequote = false;
					// Scans for the matching "]]", counting nested "[[" pairs and ignoring
					// brackets inside quotes. If none is found, level stays above 0 and the
					// occurrence is dropped.
					for (; index < val.Length; index++)
					{
						if (val[index] == '\"') insidequote = !insidequote;
						else if (!insidequote)
						{
							if (val[index] == '[' && index < val.Length - 1 && val[index + 1] == '[') 
							{
								level++;
								index++;
							}
							else if (val[index] == ']' && index < val.Length - 1 && val[index + 1] == ']')
							{
								level--;
								if (level == 0) break;
								else index ++;
							}
						}
					}

					if (level == 0)
					{
						indexquotebeg = indexend = index;
						// The inner text goes through pages.Eval, and anything from the first '|'
						// is discarded before Link builds the href. A later link in the same value
						// overwrites an earlier href.
						string link = pages.Eval(
							val.Substring(indexbeg, indexend - indexbeg), null);
						index = link.IndexOf('|');
						if (index != -1) link = link.Substring(0, index);
						item["href"] = 
							new Link(link).Href();
						// The search resumes after "]]", and later quote counting starts from
						// there.
						indexbeg = indexend + 2;
						indexquotebeg = indexbeg;
					}
				}
			}
		}

		private void EvalParents(Pages pages)
		{
			// A list set through Parents is kept as supplied.
			if (overrideparents) return;

			parents.Clear();
			Hashtable hash = Data.Hashtable(items);
			// Every row whose href equals the active page URL, ignoring case, or whose text ends
			// with '*', has its ancestors collected into parents.
			foreach (DataRow item in this.items.Rows)
				if (item["href"].ToString().ToLower() == 
					pages.Active.Url.ToLower() || 
					item["value"].ToString().EndsWith("*"))
				Tree.SearchParents((int) item["id"], hash, parents);
		}

		public DataRow NewItem(string value)
		{
			DataRow item = this.items.NewRow();
			// Ids follow the row count, so they match positions only when each new row is added
			// before the next call; the row itself is not added here.
			item["id"] = this.items.Rows.Count + 1;
			item["pid"] = 0;
			item["value"] = value; 			
			return item;
		}

		public void EncloseTitleInSpan(DataRow item)
		{
			string val = Value(item);
			if (val.Length == 0) return;
			
			int indexbeg = 0;
			int indexend;
			int index;
			int level;
			int indexquotebeg = -1;
			
			// process all [[ ]] characters in value
			while (indexbeg < val.Length && 
				(indexbeg = val.IndexOf("[[",indexbeg)) != -1)
			{
				// je tento vyskyt sucastou retazca
				level = 0;
				index = indexbeg;
				indexbeg += 2;
				while(index > 0 && (index = val.LastIndexOf('\"', index - 1)) > indexquotebeg) level ++;
				if (level % 2 == 1)
				{
					continue;
				}

				// najdime odpovedajuce zatvaracie [[ ]]
				level = 1;
				index = indexbeg;
				bool insidequote = false;
				for (; index < val.Length; index++)
				{
					if (val[index] == '\"') insidequote = !insidequote;
					else if (!insidequote)
					{
						if (val[index] == '[' && index < val.Length - 1 && val[index + 1] == '[') 
						{
							level++;
							index++;
						}
						else if (val[index] == ']' && index < val.Length - 1 && val[index + 1] == ']')
						{
							level--;
							if (level == 0) break;
							else index ++;
						}
					}
				}

				if (level == 0)
				{
					indexquotebeg = indexend = index;
					
					// vybereme link
					int oldlength = val.Length;
					string link = val.Substring(indexbeg, indexend - indexbeg);
					string rest = "";
					index = link.IndexOf('|');
					if (index != -1) 
					{
						rest = link.Substring(index);
						link = link.Substring(0, index);
					}

					Link linkbuilder = new Link(link);
					// Keeps Link's Url, puts the title in a span, and keeps any '|' suffix. A
					// quoted title keeps its quotes outside the span.
					val = val.Substring(0, indexbeg) + linkbuilder.Url + " " + (linkbuilder.Title.Length >= 2 && linkbuilder.Title.StartsWith("\"") && linkbuilder.Title.EndsWith("\"") ? "\"<span>" + linkbuilder.Title.Substring(1, linkbuilder.Title.Length -2) + "</span>\"" : "<span>" + linkbuilder.Title + "</span>") + rest + val.Substring(indexend);

					// The value has grown, so the growth is added to the old end position.
					// Example: if the rewrite adds 13 characters to a link ending at 20, scanning
					// resumes at 20 + 2 + 13 = 35.
					indexbeg = indexend + 2 + val.Length - oldlength;
					indexquotebeg = indexbeg;
				}
			}
			item["value"] = val;
		}
		#region Properties

		public string[] IdByLevel { get { return idbylevel; } }
		public string[] CssClassByLevel	{ get { return cssclassbylevel;	} }
		#endregion

		#region Eval
		public string Eval(Pages pages) { return Eval(pages, null); }
		#endregion

	}

	/// <summary>
	/// Trieda reprezentuje jednu polozku v menu
	/// </summary>
	public class MenuItem
	{
		/// <summary>
		/// Povodna definicia polozky
		/// </summary>
		public string OldValue;

		/// <summary>
		/// Nova definicia polozky
		/// </summary>
		public string NewValue;

		/// <summary>
		/// CSS trieda
		/// </summary>
		public string CssClass;

		/// <summary>
		/// Styl generovanej polozky
		/// </summary>
		public MenuItemStyle Style = MenuItemStyle.Default;

		/// <summary>
		/// Zoznam ID objektov (stranky), ktore maju byt zvyraznene
		/// </summary>
		public ArrayList HighlightIds = new ArrayList();
		public bool HighlightParentNodes = false;

		
		/// <summary>
		/// Vytvori sa nova instancia
		/// </summary>
		public MenuItem()
		{
		}

		/// <summary>
		/// Vytvori novu instanciu nastavenim stylu
		/// </summary>
		/// <param name="style">Styl generovanej polozky</param>
		public MenuItem(MenuItemStyle style)
		{
			this.Style = style;
		}

	}

}
