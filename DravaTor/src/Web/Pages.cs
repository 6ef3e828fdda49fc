/*
 * Builds the per-request model of a content page from a shared page table. It renders the page's
 * stored text by expanding [[...]] tokens into HTML, produces error and search output, and writes
 * HTML and XML site maps. The constructor first runs basket and logout side effects. It then loads
 * every page row through a cache tied to the table's last-change time, indexes the rows by id, by
 * language plus lowercased identifier and by language plus parent id, and resolves the requested
 * page with inherited description and keywords. Text and Eval read that shared index, while
 * Attributes and the attachment table load lazily under the same cache policy. Dispose(Page)
 * finishes an instance by emitting any client script the rendered tokens asked for and a timing
 * comment.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Xml;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.Mail;
using System.Web.Caching;
using System.Drawing;
using System.Net.Mime;

namespace DravaTor.Web
{
/// <summary>
/// A class representing special pages.
/// </summary>

public class Pages
{
//
//  Member Data
//

internal DbConnection conn;
/// <summary>
/// Suffix appended to the page, settings, attachment and search-log table names queried here, taken
/// from Config.Web_DatabaseTableIndex in the constructor.
/// </summary>
internal string dti;
/// <summary>
/// Row filter appended to the page query: the constructor limits it to rows with ng_aktivni = 'x'
/// and clears it when Config.Web_Admin is set, so administrators also get inactive pages in the
/// index.
/// </summary>
internal string where;

Page page;
DravaTorUser user;
/// <summary>
/// Shared page index; the same instance can come from Cache or Application state and is then seen
/// by concurrent requests. It holds the DataTable, the Hashtable looked up by id and by
/// language_identifier, and Hashtable2 grouping rows by language and parent id.
/// </summary>
internal DataTableHash data;
/// <summary>
/// Rows of data in the visitor's language ordered by ng_poradi, built in the constructor under a
/// lock on the shared index object; search, SiteMap and the gallery visibility check read it, and
/// Dispose releases it.
/// </summary>
DataView userview;


/// <summary>
/// Set at construction; Dispose(Page) reports the time elapsed since then in an HTML comment.
/// </summary>
DateTime startTime;

/// <summary>
/// Attachment rows looked up by attachment id, loaded when Eval meets the first attachment token
/// and then reused for the rest of this instance.
/// </summary>
Hashtable attachments;

/// <summary>
/// Incremented for every Google map token so each emitted element id and init function gets its own
/// suffix within one page, e.g. googleMap1, googleMap2.
/// </summary>
int googleMap = 0;
/// <summary>
/// Set by Eval when it emits a map that calls the client function attachEvent2; Dispose(Page) reads
/// it to register that function once for the page.
/// </summary>
public bool attachEvent2 = false;
/// <summary>
/// Set when a map marker's click handler calls the client function urlEncode; Dispose(Page) reads
/// it to register that function.
/// </summary>
public bool urlEncode = false;

//
//  Inner Members
//

public HttpApplicationState Application
{
get	{
	// Resolved from HttpContext.Current on each access, so this and the four properties below only
	// work while a request is being processed on the current context.
	return HttpContext.Current.Application;
	}
}

public System.Web.Caching.Cache Cache
{
get	{
	return HttpContext.Current.Cache;
	}
}

public HttpRequest Request
{
get	{
	return HttpContext.Current.Request;
	}
}

public HttpResponse Response
{
get	{
	return HttpContext.Current.Response;
	}
}

public System.Web.SessionState.HttpSessionState Session
{
get	{
	return HttpContext.Current.Session;
	}
}

//
//  Constructor
//

/// <summary>
/// Initializes a new instance of the <see cref="T:DravaTor.Web.Pages">Pages</see>
/// class. Connected to the page object.
/// </summary>

public Pages(string identifier, DbConnection conn)
{
//  Log ON
conn.enableLogging2 = true;

// Order of work: basket and logout side effects first, then the shared page index, the visitor's
// view, the optional long identifiers, and finally the requested row with its meta data, or a 404
// flag when no row matches.
startTime = DateTime.Now;
// b1 records that a basket action ran; b2 becomes true only when the page index was rebuilt from
// the database with IsapiRewrite4 on, which triggers recomputing the identifier table further
// down.
bool b1, b2 = false;
// SQL is reused for the query text, the redirect URL and the language_identifier hash keys.
string SQL, lower;

// The identifier is compared case-insensitively through lower, which the later index lookup and
// the 404 checks also use.
if ((lower = identifier.ToLower()) == "basket")
	{
	int id;
	// Basket actions need a nonzero id query value. The first of a, e and r that is present picks
	// add, update or remove, so a request carrying both a and r only adds.
	if ((id = Parser.ToInt32(Request.QueryString["id"])) != 0)
		{
		b1 = false;
		if (Request.QueryString["a"] != null)
			{
			Customer.Basket.Add(id, Parser.ToDouble(Request.QueryString["a"]), conn);
			b1 = true;
			}
		else if (Request.QueryString["e"] != null)
			{
			Customer.Basket.Update(id, Parser.ToDouble(Request.QueryString["e"]), conn);
			b1 = true;
			}
		else if (Request.QueryString["r"] != null)
			{
			Customer.Basket.Remove(id, conn);
			b1 = true;
			}
		if (b1)
			{
			// The connection is closed and disposed before redirecting. Response.Redirect(string)
			// ends the response, so the rest of the constructor does not run with the disposed
			// connection.
			conn.Close();
			conn.Dispose();
			// The redirect URL carries only back, URL-encoded again, so the action parameters are
			// not part of the new request.
			SQL = "Default.aspx?Basket";
			if (Request.QueryString["back"] != null)
				SQL += "&back=" + HttpUtility.UrlEncode(Request.QueryString["back"]);
			Response.Redirect(SQL);
			}
		}
	}
else if (lower == "logout")
	Customer.Logout();

// Stored only after the basket branch, which may have disposed conn and redirected.
this.conn = conn;

page = new Page();
// Back-reference that lets the Page object reach this instance.
page.pages = this;

page.Identifier	= identifier;
page.Url = Config.PageUrl(identifier, page.Language);
 
user = new DravaTorUser();
user.Language = page.Language;

dti = Config.Web_DatabaseTableIndex;
where = " WHERE ng_aktivni = 'x'";

if (Config.Web_Admin)
	where = "";
// Text, Name, meta-tag inheritance and the search read rows by these column names. Rows come
// ordered by ng_poradi, which decides which row keeps a language_identifier key when two rows
// share it.
SQL = "SELECT id, pid, ng_systemova, ng_jazyk, ng_webovastranka, ng_titulek, ng_identifikator, ng_typ, ng_formatovanytext, ng_prostytext, ng_popis, ng_klicovaslova, ng_poradi FROM ng_webovastranka" + dti + where + " ORDER BY ng_poradi";

// The table's last-change time selects the caching mode. DateTime.MinValue means no time is
// available, so a one-minute Cache entry is used; otherwise Application state keeps the index
// until the stored time differs from the database's.
DateTime databaselastchange = DataTableHash.LastChange("ng_webovastranka" + dti, conn);

if (databaselastchange == DateTime.MinValue)
	{
	if (Cache["Pages_Cache"] != null)
		data = (DataTableHash) Cache["Pages_Cache"];
	else
		{
		data = new DataTableHash();
		data.DataTable = Data.Get(SQL, conn);
		data.Hashtable = Data.Hashtable(data.DataTable);
		
		foreach (DataRow dr in data.DataTable.Rows)
			{
			// Null parents become 0 so root pages group under parent 0 in Hashtable2, which
			// SiteMap and WriteSiteMap query with 0; this has to happen before Hashtable2 is
			// built.
			if (dr["pid"] == System.DBNull.Value)
				dr["pid"] = 0;

			// Adds a second key per row, e.g. language cs and identifier Contact.aspx give
			// cs_contact.aspx; when a key repeats, the first row in ng_poradi order keeps it.
			SQL = dr["ng_jazyk"] + "_" + dr["ng_identifikator"].ToString().ToLower();
			if (!data.Hashtable.Contains(SQL))
				data.Hashtable.Add(SQL, dr);
			}

		// Groups rows by language and parent id so that Data.ArrayList(Hashtable2, language, pid)
		// can return a page's children.
		data.Hashtable2 = Data.Hashtable(data.DataTable, "ng_jazyk", "pid");

		if (Config.Web_IsapiRewrite4)
			b2 = true;
		
		// Absolute one-minute expiry with no sliding, so the index is reloaded after a minute even
		// under constant access.
		Cache.Insert("Pages_Cache", data, null, DateTime.Now.AddMinutes(1), System.Web.Caching.Cache.NoSlidingExpiration);
		}
	}
else if (Application["Pages_LastChange"] == null || (DateTime) Application["Pages_LastChange"] != databaselastchange)
	{
	// The database reports a change time that differs from the stored one, or none is stored yet.
	// The index is rebuilt exactly as in the Cache branch and published to Application state
	// together with that time.
	data = new DataTableHash();
	data.DataTable = Data.Get(SQL, conn);
	data.Hashtable = Data.Hashtable(data.DataTable);
		
	foreach (DataRow dr in data.DataTable.Rows)
		{
		if (dr["pid"] == System.DBNull.Value)
			dr["pid"] = 0;

		SQL = dr["ng_jazyk"] + "_" + dr["ng_identifikator"].ToString().ToLower();
		if (!data.Hashtable.Contains(SQL))
			data.Hashtable.Add(SQL, dr);
		}

	data.Hashtable2 = Data.Hashtable(data.DataTable, "ng_jazyk", "pid");

	if (Config.Web_IsapiRewrite4)
		b2 = true;

	Application["Pages_Cache"] = data;
	Application["Pages_LastChange"] = databaselastchange;
	}
else
	data = (DataTableHash) Application["Pages_Cache"];

//  userview
lock (data)
	userview = new DataView(data.DataTable, "ng_jazyk = " + ParserSql.ToString(user.Language), "ng_poradi", DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Unchanged);

//  Identifiers
if (b2)
	{
	// After a rebuild only, precomputes each row's URL path from LongIdentifier, keyed by
	// language_identifier, and publishes it as Application["Pages_Identifiers"] so it matches the
	// index just loaded.
	Hashtable hash = new Hashtable();
	foreach (DataRow dr in data.DataTable.Rows)
		{
		SQL = dr["ng_jazyk"] + "_" + dr["ng_identifikator"].ToString().ToLower();
		if (!hash.Contains(SQL))
			hash.Add(SQL, LongIdentifier(dr["ng_identifikator"].ToString(), Parser.ToInt32(dr["pid"]), data.Hashtable));
		}
	Application["Pages_Identifiers"] = hash;
	}

// Looks up the requested page by language plus lowercased identifier, the key added above; a null
// row leads to the blank-page or 404 branch below.
DataRow drow = Data.DataRow(data.Hashtable, page.Language + "_" + lower);


if (drow != null)
	{
	string description = drow["ng_popis"].ToString();
	string keywords = drow["ng_klicovaslova"].ToString();
	
	// An empty description or keyword list is inherited. Each is searched separately up the parent
	// chain and then taken from the language's default.aspx row; default.aspx itself inherits
	// nothing.
	if (description.Length == 0 || keywords.Length == 0)
		{
		if (lower != "default.aspx")
			{
			if (description.Length == 0)
				{
				int PID = Parser.ToInt32(drow["pid"]);
				// The walk stops at a root (pid 0), at a parent missing from the index, or at the
				// first nonempty value. Example: the page has pid 3, row 3 has an empty ng_popis
				// and pid 1, row 1 has ng_popis "Shop"; the description becomes "Shop".
				while (PID != 0)
					{
					DataRow drow2 = Data.DataRow(data.Hashtable, PID);
					if (drow2 == null)
						break;
					description = drow2["ng_popis"].ToString();
					if (description.Length != 0)
						break;
					PID = Parser.ToInt32(drow2["pid"]);
					}
				if (description.Length == 0)
					{
					// Fallback when no ancestor had a value; if the default row is also missing or
					// empty, the meta value stays empty.
					DataRow drow2 = Data.DataRow(data.Hashtable, page.Language + "_default.aspx");
					if (drow2 != null)
						description = drow2["ng_popis"].ToString();
					}
				}
			if (keywords.Length == 0)
				{
				int PID = Parser.ToInt32(drow["pid"]);
				while (PID != 0)
					{
					DataRow drow2 = Data.DataRow(data.Hashtable, PID);
					if (drow2 == null)
						break;
					keywords = drow2["ng_klicovaslova"].ToString();
					if (keywords.Length != 0)
						break;
					PID = Parser.ToInt32(drow2["pid"]);
					}
				if (keywords.Length == 0)
					{
					DataRow drow2 = Data.DataRow(data.Hashtable, page.Language + "_default.aspx");
					if (drow2 != null)
						keywords = drow2["ng_klicovaslova"].ToString();
					}
				}
			}
		}

	page.DataRow	= drow;

	// id is unboxed with a direct cast, so the column has to hold an int; pid goes through
	// Parser.ToInt32.
	page.ID = (int)	drow["id"];
	page.PID = Parser.ToInt32(drow["pid"]);
	page.Name = Name(drow);
	page.Title	= Page.MetaTags(drow["ng_titulek"].ToString(), page.Language, description, keywords);
	
	// The content is rendered here from the chosen row; Text describes the two content types.
	page.content = Text(drow);
	}
else 
	{
	// No row matched. default.aspx gets a language-dependent blank-page name, and any other
	// identifier becomes its own page name.
	if (lower == "default.aspx")
		page.Title = Page.MetaTags(page.Name = page.Language == "cs" ? "Prázdná stránka" : "Blank Page", page.Language);
	else
		page.Title = Page.MetaTags(page.Name = identifier, page.Language);

	// Unknown identifiers that neither end in .aspx nor name one of the built-in pages basket,
	// error, logout or search flag the connection for a 404. Dispose later sets canSet404 on it.
	if (conn != null && !lower.EndsWith(".aspx") && lower != "basket" && lower != "error" && lower != "logout" && lower != "search")
		conn.set404 = true;
	}
}

/// <value>
/// Indicates the connection to the database.
/// </value>

public DbConnection Connection
{
get	{
	return conn;
	}
}

/// <value>
/// Information the user connected to the web site.
/// </value>

public DravaTorUser User
{
get	{
	return user;
	}
}

/// <value>
/// The data of the special page.
/// </value>

public DataTable DataTable
{
get	{
	return data.DataTable;
	}
}

/// <value>
/// The data of the special page.
/// </value>

public DataView DataView
{
get	{
	return userview;
	}
}

ArrayList container;

/// <value>
/// General information container.
/// </value>

public ArrayList Container
{
get	{
	// Created on first access and kept for the rest of the instance.
	if (container == null)
		container = new ArrayList();
	return container;
	}
}

DbRow attributes;

/// <value>
/// Settings of the web representation.
/// </value>

public DbRow Attributes
{
get	{
	// Loaded once per instance on first access, under the same three-way policy as the page index:
	// a one-minute Cache entry when no change time exists, Application state refreshed when the
	// stored time differs, and the Application copy otherwise.
	if (attributes == null)
		{
		DateTime databaselastchange = DataTableHash.LastChange("ng_nastaveniwebu" + dti, conn);
		if (databaselastchange == DateTime.MinValue)
			{
			if (Cache["Attributes_Cache"] != null)
				attributes = (DbRow) Cache["Attributes_Cache"];
			else
				{
				attributes = new DbRow("SELECT * FROM ng_nastaveniwebu" + dti + " ORDER BY id", conn);
				Cache.Insert("Attributes_Cache", attributes, null, DateTime.Now.AddMinutes(1), System.Web.Caching.Cache.NoSlidingExpiration);
				}
			}
		else if (Application["Attributes_LastChange"] == null || (DateTime) Application["Attributes_LastChange"] != databaselastchange)
			{
			Application["Attributes_Cache"] = attributes = new DbRow("SELECT * FROM ng_nastaveniwebu" + dti + " ORDER BY id", conn);
			Application["Attributes_LastChange"] = databaselastchange;
			}
		else
			attributes = (DbRow) Application["Attributes_Cache"];
		}
	return attributes;
	}
}

/// <summary>
/// Returns a list of supported languages which exist for this page.
/// </summary>

public ArrayList LanguageVersions()
{
// Lists each supported language other than the current one that has at least one row in the index,
// in Config.Web_SupportedLanguages order. It checks whether the language has any page, not whether
// this page exists in it; Url(string) handles that case.
ArrayList list = new ArrayList();
foreach (string sl in Config.Web_SupportedLanguages)
	{
	if (sl != page.Language)
		foreach (DataRow row in data.DataTable.Rows)
			if (row["ng_jazyk"].ToString() == sl)
				{
				list.Add(sl);
				break;
				}
	}
return list;
}

/// <summary>
/// Determines the current page.
/// </summary>

public Page Active
{
get	{
	return page;
	}
}

/// <summary>
/// Generates the path of the page including aditional text.
/// </summary>
/// <param name="name">Additional text (e.g. "Search")</param>

internal string Path(string name, int id, string separator, bool hyperlinks)
{
// Prepends each ancestor until an id is not found in the index. Example: name "Search", id 5 whose
// row "B" has pid 2, row 2 "A" has pid 0, separator " > ": the result is "A > B > Search". With
// hyperlinks each name is HTML-encoded inside a link; without them the names stay raw.
DataRow row;
while ((row = Data.DataRow(data.Hashtable, id)) != null)
	{
	name = (hyperlinks ? "<a href=\"" + Url(row) + "\">" + Html.Encode(Name(row)) + "</a>" : Name(row)) + separator + name;
	id = Parser.ToInt32(row["pid"]);
	}
return name;
}

internal static string LongIdentifier(string identifier, int id, Hashtable table)
{
// Identifiers containing a dot, such as Default.aspx, are returned unchanged and keep their case.
if (identifier.IndexOf('.') != -1)
	return identifier;
ArrayList list = new ArrayList();
DataRow row;
string s;
// Prepends each ancestor's identifier, with .aspx removed and a slash added, so the root ends up
// first in the string; list stores the segments nearest-first.
while ((row = Data.DataRow(table, id)) != null)
	{
	list.Add(s = Identifier(row).Replace(".aspx", "") + "/");
	identifier = s + identifier;
	id = Parser.ToInt32(row["pid"]);
	}
identifier = identifier.ToLower();
// Working from the root segment at the end of list inward, each "-segment/" collapses to "/".
// Example: news > archive-news > item builds news/archive-news/item, and replacing -news/ gives
// news/archive/item.
for (int i = list.Count - 1; i >= 0; i--)
	identifier = identifier.Replace("-" + list[i], "/");
return identifier;
}

internal static string Language(DataRow row)
{
return row["ng_jazyk"].ToString();
}

/// <value>
/// Name of the page.
/// </value>

public static string Name(DataRow row)
{
return row["ng_webovastranka"].ToString();
}

internal static string Identifier(DataRow row)
{
return row["ng_identifikator"].ToString();
}

/// <value>
/// <abbr title="Uniform Resource Locator">URL</abbr> of the page.
/// </value>

public static string Url(DataRow row)
{
// Relative URL built by Config.PageUrl from the row's identifier and language; Text adds the root
// and language folder itself for links into another language.
return Config.PageUrl(Identifier(row), Language(row));
}

/// <summary>
/// Generates the path for a given language version.
/// </summary>

public string Url(string language)
{
// The same language returns the current full query string. Otherwise the result is the root
// (Web_Root with IsapiRewrite4, else Dots2Root) plus the language folder, followed by that same
// query string when this identifier exists in the target language, or by Default.aspx when it does
// not.
if (language == page.Language)
	return Config.Page_FullQueryString;
if (data.Hashtable.Contains(language + "_" + page.Identifier.ToLower()))
	return (Config.Web_IsapiRewrite4 ? Config.Web_Root : Config.Dots2Root) + language + "/" + Config.Page_FullQueryString;
return (Config.Web_IsapiRewrite4 ? Config.Web_Root : Config.Dots2Root) + language + "/Default.aspx";
}

string Text(DataRow row)
{
// Only rows whose ng_typ contains "Formátovaný text" use the formatted column; any other type
// renders ng_prostytext through FormatPlainText.
if (row["ng_typ"].ToString().IndexOf("Formátovaný text") != -1)
	{
	int PID, i, j, k, l;
	string s = Attachment.Eval(row["ng_formatovanytext"].ToString(), conn);
	// Turns each tag containing "treepicker:ID" into a link. i is the quote before treepicker, j
	// the closing quote, k the tag's opening < and l its closing >; the id starts at i + 12, the
	// length of the quote plus treepicker:. Example: <a href="treepicker:15" class="x"> becomes <a
	// href="URL of page 15">, dropping the other attributes.
	for (i = 0; i < s.Length && (i = s.IndexOf("\"treepicker:", i)) != -1; i++)
		if ((j = s.IndexOf('"', i + 1)) != -1)
			if ((k = s.LastIndexOf('<', i)) != -1)
				if ((l = s.IndexOf('>', i)) != -1)
					{
					// An id of 0 or a page missing from the index still replaces the tag, with an
					// href of javascript:, so the scan keeps making progress.
					string link = "<a href=\"javascript:\">";
					if ((PID = Parser.ToInt32(s.Substring(i + 12, j - i - 12))) != 0)
						{
						DataRow linkrow = Data.DataRow(data.Hashtable, PID);
						// Targets in a language other than the visitor's get the site root and
						// their language folder in front of the relative URL.
						if (linkrow != null)
							link = "<a href=\"" + (Language(linkrow) != user.Language ? (Config.Web_IsapiRewrite4 ? Config.Web_Root : Config.Dots2Root) + Language(linkrow) + "/" : "") + Url(linkrow) + "\">";
						}
					s = s.Substring(0, k) + link + s.Substring(l + 1);
					// Resumes at the last character of the inserted tag, and the loop's i++ then
					// moves past it, so the new href is not scanned again.
					i = k + link.Length - 1;
					}
	return s;
	}
return user.FormatPlainText(row["ng_prostytext"], true);
}

/// <summary>
/// Replaces variables from the text by their values.
/// </summary>

public string Eval(string value, ObjectEvaluator evaluator)
{
// Overload without error or search output; the main Eval also uses it to expand token bodies
// recursively.
return Eval(value, evaluator, false);
}

/// <summary>
/// Replaces variables from the text by their values, including the search results.
/// </summary>

public string Eval(string value, ObjectEvaluator evaluator, bool searchresults, params DataView[] searchsources)
{
// Replaces each [[name|arguments]] token in value with HTML. When searchresults is true it then
// appends error details, the logout message and search results. A [[ inside a double-quoted run,
// or one with no matching ]], is left in the text.
Arguments a = new Arguments();
int i = 0, j, k, l1;
// l2 marks the end of the last substituted text. Quote counting only looks after it, so quotes
// inside generated HTML do not change whether later tokens count as quoted.
int l2 = -1;
bool b1;
string s1, s2, s3;

while (i < value.Length && (i = value.IndexOf("[[", i)) != -1)
	{
	//test, zda jsme hlasi v retezci v zavorkach
	l1 = 0;
	j = i;
	i += 2;

	// Counts double quotes between l2 and the [[. An odd count means the token sits inside a
	// quoted string such as an attribute value, and it is skipped.
	while (j > 0 && (j = value.LastIndexOf('"', j - 1)) > l2)
		l1++;
	
	if (l1 % 2 != 1)
		{
		//urceni konce retezce v zavorkach
		l1 = 1;
		j = i;
		b1 = false;

		// Finds the matching ]] with a depth l1 that starts at 1: a nested [[ raises it, a ]]
		// lowers it, and brackets inside quotes are ignored. On success j points at the first ] of
		// the closing pair; in [[A [[B]] C]] that is the outer pair.
		while (j < value.Length)
			{
			if (value[j] == '"')
				b1 = !b1;
			else if (!b1)
				{
				if (value[j] == '[' && j < value.Length - 1 && value[j + 1] == '[')
					{
					l1++;
					j++;
					}
				else if (value[j] == ']' && j < value.Length - 1 && value[j + 1] == ']')
					{
					l1--;
					if (l1 == 0)
						break;
					j++;
					}
				}
			j++;
			}

		if (l1 == 0)
			{
			//ok, konec zavorky nalezen
			a.Clear();
			k = j;

			// The body is expanded recursively before it is parsed, so nested tokens can produce a
			// name or an argument; everything after the first | becomes the Arguments.
			s1 = Eval(value.Substring(i, k - i), evaluator);
			if ((j = s1.IndexOf('|')) != -1)
				{
				a = new Arguments(s1.Substring(j + 1));
				s1 = s1.Substring(0, j);
				}
			string s4;
			// A supplied evaluator gets the first chance, and a null result falls through to the
			// built-in prefixes. These are tested in this order, each accepted in two or three
			// spellings.
			if (evaluator != null && (s4 = evaluator(s1, a, this)) != null)
				s1 = s4;
			else if (s1.StartsWith("Mapa:") || s1.StartsWith("Map:"))
				{
				s1 = s1.Substring(s1.IndexOf(':') + 1).Trim();
				int id = Parser.ToInt32(s1);
				StringBuilder sb = new StringBuilder();
				try
					{
					// Reads the map's background file id and four bound values, draws the
					// background at its stored pixel size inside a relatively positioned div whose
					// extra CSS comes from the arguments, then places the marker images absolutely
					// on top.
					DbRow dbrow = new DbRow("SELECT mp.ng_mapa, mp.ng_nejsevernejsibod0, mp.ng_nejjiznejsibod0, mp.ng_nejzapadnejsibod0, mp.ng_nejvychodnejsibod0 FROM ng_mapa m INNER JOIN ng_mapovypodklad mp ON m.ng_mapovypodklad = mp.id WHERE m.id = " + id, conn);
					if (dbrow.Read() && Parser.ToInt32(dbrow[0]) != 0)
						{
						string[] f1 = Attachment.Info(Parser.ToInt32(dbrow[0]), conn);
						if (f1 != null)
							{
							string s = "mapaSize_" + Parser.ToInt32(dbrow[0]);
							Size f2;
							// Image sizes and file info are cached in Application state per file
							// id and are not refreshed while the application runs.
							if (Application[s] == null)
								{
								f2 = DravaTor.Attachment.ImageSize(Parser.ToInt32(dbrow[0]), Config.Web_NgRootPath, conn);
								Application[s] = f2;
								}
							else
								f2 = (Size) Application[s];

							sb.Append("<div style=\"position:relative;width:");
							sb.Append(f2.Width);
							sb.Append("px;height:");
							sb.Append(f2.Height);
							sb.Append("px;");
							foreach (Argument item in a)
								{
								sb.Append(item.Name);
								sb.Append(":");
								sb.Append(item.Value);
								sb.Append(";");
								}
							sb.Append("\"><img src=\"");
							sb.Append(f1[2]);
							sb.Append("\" border=\"0\" width=\"");
							sb.Append(f2.Width);
							sb.Append("\" height=\"");
							sb.Append(f2.Height);
							sb.Append("\" style=\"position:absolute;top:0px;left:0px\">");
							
							double d1 = Parser.ToDouble(dbrow[1]), d2 = Parser.ToDouble(dbrow[2]), d3 = Parser.ToDouble(dbrow[3]), d4 = Parser.ToDouble(dbrow[4]);
							ArrayList items = new ArrayList();
							// Places are read from the _view variant when the stables row for
							// ng_mistonamape has useview set.
							DbCommand dbcommand = new DbCommand("SELECT m.ng_mistonamape, m.ng_url, o.ng_obrazek, m.ng_zemepisnasirka0, m.ng_zemepisnadelka0, o.ng_stred, o.ng_posunstredunaosex, o.ng_posunstredunaosey " + (Parser.ToBool(Data.ExecuteScalar("SELECT useview FROM stables WHERE dbname = 'ng_mistonamape'", conn)) ? "FROM ng_mistonamape_view" : "FROM ng_mistonamape") + " m INNER JOIN ng_obmistanamape o ON m.ng_obrazek = o.id WHERE m.ng_mapa = " + id + " ORDER BY m.id", conn);
							DbDataReader dbdatareader = dbcommand.ExecuteReader();
							while (dbdatareader.Read())
								{
								double d5 = Parser.ToDouble(dbdatareader[3]), d6 = Parser.ToDouble(dbdatareader[4]);
								// Only places inside the bounds are kept: d2..d1 for the first
								// coordinate and d3..d4 for the second. The position is linear,
								// top = (d1 - d5) * height / (d1 - d2) and left = (d6 - d3) *
								// width / (d4 - d3); for example d1 = 50, d2 = 48, height 200 and
								// d5 = 49 give top 100.
								if (d5 >= d2 && d5 <= d1 && d6 >= d3 && d6 <= d4)
									{
									int obrazek;
									// Places without a marker image are dropped. Each kept entry
									// holds [0] title, [1] link, [2] image file id, [3] top, [4]
									// left, [5] anchor value, and [6] and [7] the x and y offsets.
									if ((obrazek = Parser.ToInt32(dbdatareader[2])) != 0)
										items.Add(new object[] {dbdatareader[0].ToString(), dbdatareader[1].ToString(), obrazek, (int) ((d1-d5) * f2.Height / (d1-d2)), (int) ((d6-d3) * f2.Width / (d4-d3)), dbdatareader[5], Parser.ToInt32(dbdatareader[6]), Parser.ToInt32(dbdatareader[7])});
									}
								}
							// Rows are collected first, so the reader is closed before the
							// placement loop calls Attachment.Info and ImageSize on the same
							// connection.
							dbdatareader.Close();
							dbcommand.Dispose();
							
							foreach (object[] arr in items)
								{
								int fileId = (int) arr[2];
								string[] obrazek2;
								if (Application[s2 = "mistoInfo_" + fileId] == null)
									{
									// A marker without file info is skipped and nothing is cached
									// for it, so it is looked up again on later renders.
									if ((obrazek2 = Attachment.Info(fileId, conn)) == null)
										continue;
									Application[s2] = obrazek2;
									}
								else
									obrazek2 = (string[]) Application[s2];

								Size misto;
								if (Application[s2 = "mistoSize_" + fileId] == null)
									{
									misto = DravaTor.Attachment.ImageSize(fileId, Config.Web_NgRootPath, conn);
									Application[s2] = misto;
									}
								else
									misto = (Size) Application[s2];
								
								int i1, i2; //souradnice

								// The anchor value picks which point of the marker image lies on
								// the place. The first case centres the image; the next four put a
								// right or left edge and a top or bottom edge on it. Unknown
								// values centre square images and put the bottom-left corner of
								// others on the point. Offsets are added last; e.g. centring with
								// left 120, width 20 and offset 0 gives 110.
								switch (arr[5].ToString())
									{
									case "Uprostřed":
										i1 = (int) arr[4] - misto.Width / 2 + (int) arr[6];
										i2 = (int) arr[3] - misto.Height / 2 + (int) arr[7];
										break;
									case "Vpravo nahoře":
										i1 = (int) arr[4] - misto.Width + (int) arr[6];
										i2 = (int) arr[3] + (int) arr[7];
										break;
									case "Vpravo dole":
										i1 = (int) arr[4] - misto.Width + (int) arr[6];
										i2 = (int) arr[3] - misto.Height + (int) arr[7];
										break;
									case "Vlevo nahoře":
										i1 = (int) arr[4] + (int) arr[6];
										i2 = (int) arr[3] + (int) arr[7];
										break;
									case "Vlevo dole":
										i1 = (int) arr[4] + (int) arr[6];
										i2 = (int) arr[3] - misto.Height + (int) arr[7];
										break;
									default:
										i1 = misto.Width == misto.Height ? (int) arr[4] - misto.Width / 2 + (int) arr[6] : (int) arr[4] + (int) arr[6];
										i2 = misto.Width == misto.Height ? (int) arr[3] - misto.Height / 2 + (int) arr[7] : (int) arr[3] - misto.Height + (int) arr[7];
										break;
									}

								if (((string) arr[1]).Length != 0)
									{
									sb.Append("<a href=\"");
									sb.Append(new Link((string) arr[1]).Href());
									sb.Append("\">");
									}

								sb.Append("<img src=\"");
								sb.Append(obrazek2[2]);
								sb.Append("\" border=\"0\" width=\"");
								sb.Append(misto.Width);
								sb.Append("\" height=\"");
								sb.Append(misto.Height);
								sb.Append("\" title=\"");
								sb.Append(HttpUtility.HtmlEncode((string) arr[0]));
								sb.Append("\" style=\"position:absolute;top:");
								sb.Append(i2);
								sb.Append("px;left:");
								sb.Append(i1);
								sb.Append("px\">");

								if (((string) arr[1]).Length != 0)
									{
									sb.Append("</a>");
									}
								}

							sb.Append("</div>");
							}
						}
					s1 = sb.ToString();
					}
				catch
					{
					// Any failure while building the map, whether query, file access or cast,
					// yields an empty string for this token instead of breaking the page.
					s1 = "";
					}
				}
			else if (s1.StartsWith("MapaGoogle:") || s1.StartsWith("MapGoogle:"))
				{
				StringBuilder sb = new StringBuilder();
				// Without arguments, the text after the colon is treated as an address. The output
				// is a placeholder span plus a script that geocodes the address in the browser and
				// writes into the span a map token with width 500, height 300, zoom 4 and the
				// found coordinates, or the geocoder status on failure.
				googleMap++;
				if (a.Count == 0)
					{
					sb.Append("<span id=\"googleMap");
					sb.Append(googleMap);
					sb.Append("\"></span>");
					
					sb.Append("<script type=\"text/javascript\" src=\"http://maps.google.com/maps/api/js?sensor=false\"></script>");
					
					Client.JavaScript1(sb);
					sb.Append("var geocoder = new google.maps.Geocoder(); geocoder.geocode( { 'address': '");
					sb.Append(Client.Text(s1.Substring(s1.IndexOf(':') + 1)));
					sb.Append("' }, function(results, status) { if (status == google.maps.GeocoderStatus.OK) { document.getElementById('googleMap");
					sb.Append(googleMap);
					sb.Append("').innerHTML = '[[" + s1 + "|width=\"500\",height=\"300\",zoom=\"4\",lat=\"' + results[0].geometry.location.lat() + '\",lng=\"' + results[0].geometry.location.lng() + '\"]]'; } else { document.getElementById('googleMap");
					sb.Append(googleMap);
					sb.Append("').innerHTML = 'Geocode was not successful for the following reason: ' + status; }});");
					Client.JavaScript2(sb);
					}
				else
					{
					// With arguments, width, height, zoom, lat and lng drive the map, and every
					// other argument becomes inline CSS on the div.
					int w = Parser.ToInt32(a.Value("width"));
					int h = Parser.ToInt32(a.Value("height"));
					int z = Parser.ToInt32(a.Value("zoom"));
					double y = Parser.ToDouble(a.Value("lat"));
					double x = Parser.ToDouble(a.Value("lng"));

					attachEvent2 = true;

					sb.Append("<div id=\"googleMap");
					sb.Append(googleMap);
					sb.Append("\" style=\"width:");
					sb.Append(w);
					sb.Append("px;height:");
					sb.Append(h);
					sb.Append("px;");
					foreach (Argument item in a)
						if (item.Name != "width" && item.Name != "height" && item.Name != "zoom" && item.Name != "lat" && item.Name != "lng")
							{
							sb.Append(item.Name);
							sb.Append(":");
							sb.Append(item.Value);
							sb.Append(";");
							}
					sb.Append("\"></div>");

					sb.Append("<script type=\"text/javascript\" src=\"http://maps.google.com/maps/api/js?sensor=false\"></script>");

					Client.JavaScript1(sb);
					sb.Append("function initGoogleMap");
					sb.Append(googleMap);
					string s;
					// ToString uses the current culture, so a comma decimal separator is turned
					// into a dot for JavaScript.
					sb.Append("() { var myLatlng = new google.maps.LatLng(" + y.ToString().Replace(',', '.') + ", " + x.ToString().Replace(',', '.') + "); var myOptions = { zoom: " + z + ", center: myLatlng, mapTypeId: google.maps.MapTypeId.ROADMAP }; var map = new google.maps.Map(document.getElementById(\"googleMap" + googleMap + "\"), myOptions); var marker = new google.maps.Marker({ position: myLatlng, map: map });");
					// Non-empty text after the colon adds a marker click that opens a maps search
					// on a domain picked by page language: cz for cs, de or fr for those, com
					// otherwise.
					if ((s = s1.Substring(s1.IndexOf(':') + 1).Trim()).Length != 0)
						{
						sb.Append(" google.maps.event.addListener(marker, 'click', function() { window.open('http://maps.google." + (page.Language == "cs" ? "cz" : page.Language == "de" || page.Language == "fr" ? page.Language : "com") + "/maps?q=' + urlEncode('" + Client.Text(s) + "')); });");
						urlEncode = true;
						}
					// Initialization waits for window load through attachEvent2, which
					// Dispose(Page) defines once for the page.
					sb.Append(" } attachEvent2(window, 'load', function() { initGoogleMap" + googleMap + "(); });");
					Client.JavaScript2(sb);
					}
					
				s1 = sb.ToString();
				}
			else if (s1.StartsWith("Kotva:") || s1.StartsWith("Anchor:"))
				{
				StringBuilder sb = new StringBuilder();
				sb.Append("<a name=\"");
				sb.Append(s1.Substring(s1.IndexOf(':') + 1));
				sb.Append("\"></a>");
				s1 = sb.ToString();
				}
			else if (s1.StartsWith("Objekt:") || s1.StartsWith("Object:"))
				{
				// Only SiteMap and MapaWebu are known objects; any other name leaves the token's
				// own text in the output.
				switch (s1.Substring(s1.IndexOf(':') + 1))
					{
					case "SiteMap":
					case "MapaWebu":
						s1 = SiteMap();
						break;
					}
				}
			else if (s1.StartsWith("Obrázek:") || s1.StartsWith("Obrazek:") || s1.StartsWith("Image:"))
				{
				// Every argument is copied as an attribute, and alt, border and align get defaults
				// (empty, 0, left) only when absent.
				StringBuilder sb = new StringBuilder();
				sb.Append("<img src=\"");
				sb.Append(s1.Substring(s1.IndexOf(':') + 1));
				sb.Append("\"");
				foreach (Argument item in a)
					{
					sb.Append(" ");
					sb.Append(item.Name);
					sb.Append("=\"");
					sb.Append(item.Value);
					sb.Append("\"");
					}
				if (a.Value("alt") == null) sb.Append(" alt=\"\"");
				if (a.Value("border") == null) sb.Append(" border=\"0\"");
				if (a.Value("align") == null) sb.Append(" align=\"left\"");
				sb.Append(">");
				s1 = sb.ToString();
				}
			else if (s1.StartsWith("Příloha:") || s1.StartsWith("Priloha:") || s1.StartsWith("Attachment:"))
				{
				s1 = s1.Substring(s1.IndexOf(':') + 1).Trim();
				//test, zda priloha ma presna jmena pro zobrazeni
				j = s1.IndexOf(' ');
				if (j != -1)
					{
					s2 = s1.Substring(j + 1);
					s1 = s1.Substring(0, j);
					}
				else
					s2 = "";
				int id = Parser.ToInt32(s1);
				s1 = "";
				if (id != 0)
					{
					// The attachment table is loaded once per instance under the same
					// Cache/Application policy as the page index.
					if (attachments == null)
						{
						DateTime databaselastchange = DataTableHash.LastChange("ng_prilohawebu" + dti, conn);
						if (databaselastchange == DateTime.MinValue)
							{
							if (Cache["Attachments_Cache"] != null)
								attachments = (Hashtable) Cache["Attachments_Cache"];
							else
								{
								attachments = Data.Hashtable(Data.Get("SELECT p.id, p.ng_titulek, p.ng_priloha, f1.filename AS f1_filename, f1.type AS f1_type, p.ng_detail, f2.filename AS f2_filename, p.ng_zarovnani, p.ng_sirka, p.ng_vyska, p.ng_nahore, p.ng_dole, p.ng_vlevo, p.ng_vpravo FROM ng_prilohawebu" + dti + " p INNER JOIN sfiles f1 ON f1.id = p.ng_priloha LEFT JOIN sfiles f2 ON f2.id = p.ng_detail ORDER BY p.id", conn));
								Cache.Insert("Attachments_Cache", attachments, null, DateTime.Now.AddMinutes(1), System.Web.Caching.Cache.NoSlidingExpiration);
								}
							}
						else if (Application["Attachments_LastChange"] == null || (DateTime) Application["Attachments_LastChange"] != databaselastchange)
							{
							Application["Attachments_Cache"] = attachments = Data.Hashtable(Data.Get("SELECT p.id, p.ng_titulek, p.ng_priloha, f1.filename AS f1_filename, f1.type AS f1_type, p.ng_detail, f2.filename AS f2_filename, p.ng_zarovnani, p.ng_sirka, p.ng_vyska, p.ng_nahore, p.ng_dole, p.ng_vlevo, p.ng_vpravo FROM ng_prilohawebu" + dti + " p INNER JOIN sfiles f1 ON f1.id = p.ng_priloha LEFT JOIN sfiles f2 ON f2.id = p.ng_detail ORDER BY p.id", conn));
							Application["Attachments_LastChange"] = databaselastchange;
							}
						else
							attachments = (Hashtable) Application["Attachments_Cache"];
						}
					DataRow drow = Data.DataRow(attachments, id);
					if (drow != null)
						{
						string[] priloha = Attachment.Info(Parser.ToInt32(drow["ng_priloha"]), drow["f1_filename"].ToString(), drow["f1_type"].ToString());
						if (priloha != null)
							{
							//existuje priloha
							//provest text odkazu
							if (s2.Length == 0 && priloha[1].StartsWith("image"))
								{
								//obrazek
								StringBuilder sb = new StringBuilder();
								// An image attachment without custom text becomes an img tag.
								// priloha[2] is the file URL and priloha[0] the default alt, and
								// the token's arguments take precedence over the row's alt,
								// border, title, align, width and height.
								sb.Append("<img src=\"");
								sb.Append(priloha[2]);
								sb.Append("\"");
								foreach (Argument item in a)
									{
									sb.Append(" ");
									sb.Append(item.Name);
									sb.Append("=\"");
									sb.Append(item.Value);
									sb.Append("\"");
									}
								if (a.Value("alt") == null)
									{
									sb.Append(" alt=\"");
									sb.Append(priloha[0]);
									sb.Append("\"");
									}
								if (a.Value("border") == null)
									sb.Append(" border=\"0\"");
								if (drow["ng_titulek"].ToString().Length != 0 && a.Value("title") == null)
									{
									sb.Append(" title=\"");
									// Titles pass through user.Translate and have double quotes
									// escaped so they stay inside the attribute.
									sb.Append(user.Translate(drow["ng_titulek"]).Replace("\"", "&quot;"));
									sb.Append("\"");
									}
								// The two-part stored form (e.g. "Left#cs:Vlevo") and the bare
								// second form map to the same align; any other stored value adds
								// no align.
								if (a.Value("align") == null)
									switch (drow["ng_zarovnani"].ToString())
										{
										case "Left#cs:Vlevo":
										case "Vlevo":
											sb.Append(" align=\"left\"");
											break;
										case "Right#cs:Vpravo":
										case "Vpravo":
											sb.Append(" align=\"right\"");
											break;
										case "Top#cs:Nahoru":
										case "Nahoru":
											sb.Append(" align=\"top\"");
											break;
										case "Middle#cs:Na střed":
										case "Na střed":
											sb.Append(" align=\"middle\"");
											break;
										case "Bottom#cs:Dolů":
										case "Dolů":
											sb.Append(" align=\"bottom\"");
											break;
										}
								if (drow["ng_sirka"].ToString().Length != 0 && a.Value("width") == null)
									{
									sb.Append(" width=\"");
									sb.Append(drow["ng_sirka"]);
									sb.Append("\"");
									}
								if (drow["ng_vyska"].ToString().Length != 0 && a.Value("height") == null)
									{
									sb.Append(" height=\"");
									sb.Append(drow["ng_vyska"]);
									sb.Append("\"");
									}
								// One margin is written for each nonempty margin column, and px is
								// appended only when the value parses to a nonzero integer, so
								// "10" becomes 10px while "0" stays 0.
								if (drow["ng_nahore"].ToString().Length != 0 || drow["ng_dole"].ToString().Length != 0 || drow["ng_vlevo"].ToString().Length != 0 || drow["ng_vpravo"].ToString().Length != 0)
									{
									sb.Append(" style=\"");
									if (drow["ng_nahore"].ToString().Length != 0)
										{
										sb.Append("margin-top:");
										sb.Append(drow["ng_nahore"]);
										if (Parser.ToInt32(drow["ng_nahore"]) != 0) sb.Append("px");
										sb.Append(";");
										}
									if (drow["ng_dole"].ToString().Length != 0)
										{
										sb.Append("margin-bottom:");
										sb.Append(drow["ng_dole"]);
										if (Parser.ToInt32(drow["ng_dole"]) != 0) sb.Append("px");
										sb.Append(";");
										}
									if (drow["ng_vlevo"].ToString().Length != 0)
										{
										sb.Append("margin-left:");
										sb.Append(drow["ng_vlevo"]);
										if (Parser.ToInt32(drow["ng_vlevo"]) != 0) sb.Append("px");
										sb.Append(";");
										}
									if (drow["ng_vpravo"].ToString().Length != 0)
										{
										sb.Append("margin-right:");
										sb.Append(drow["ng_vpravo"]);
										if (Parser.ToInt32(drow["ng_vpravo"]) != 0) sb.Append("px");
										sb.Append(";");
										}
									sb.Append("\"");
									}
								sb.Append(">");
								// Attachment.Link wraps the img using the detail file from
								// ng_detail and f2_filename; the LEFT JOIN lets that detail be
								// absent.
								s1 = Attachment.Link(Parser.ToInt32(drow["ng_detail"]), drow["f2_filename"].ToString(), sb.ToString());
								}
							else
								{
								//jiny typ prilohy nebo text odkazu
								StringBuilder sb = new StringBuilder();
								// Non-image files, or any attachment given custom text, become a
								// plain link whose text is the encoded custom text or, failing
								// that, priloha[0].
								sb.Append("<a href=\"");
								sb.Append(priloha[2]);
								sb.Append("\"");
								foreach (Argument item in a)
									{
									sb.Append(" ");
									sb.Append(item.Name);
									sb.Append("=\"");
									sb.Append(item.Value);
									sb.Append("\"");
									}
								if (drow["ng_titulek"].ToString().Length != 0 && a.Value("title") == null)
									{
									sb.Append(" title=\"");
									sb.Append(user.Translate(drow["ng_titulek"]).Replace("\"", "&quot;"));
									sb.Append("\"");
									}
								sb.Append(">");
								sb.Append(Html.Encode(s2.Length != 0 ? s2 : priloha[0]));
								sb.Append("</a>");
								s1 = sb.ToString();
								}
							}
						}
					}
				}
			else if (s1.StartsWith("Rám:") || s1.StartsWith("Ram:") || s1.StartsWith("Frame:"))
				{
				// Width and height default to 100 when missing or zero and are not copied with the
				// other arguments; scrolling and frameborder default to no and 0.
				int width = Parser.ToInt32(a.Value("width"));
				int height = Parser.ToInt32(a.Value("height"));

				StringBuilder sb = new StringBuilder();
				sb.Append("<iframe src=\"");
				sb.Append(s1.Substring(s1.IndexOf(':') + 1));
				sb.Append("\" width=\"");
				sb.Append(width == 0 ? 100 : width);
				sb.Append("\" height=\"");
				sb.Append(height == 0 ? 100 : height);
				sb.Append("\"");
				foreach (Argument item in a)
					if (item.Name != "width" && item.Name != "height")
						{
						sb.Append(" ");
						sb.Append(item.Name);
						sb.Append("=\"");
						sb.Append(item.Value);
						sb.Append("\"");
						}
				if (a.Value("scrolling") == null) sb.Append(" scrolling=\"no\"");
				if (a.Value("frameborder") == null) sb.Append(" frameborder=\"0\"");
				sb.Append("></iframe>");
				s1 = sb.ToString();
				}
			else if (s1.StartsWith("Video:"))
				{
				int width = Parser.ToInt32(a.Value("width"));
				int height = Parser.ToInt32(a.Value("height"));

				s1 = s1.Substring(s1.IndexOf(':') + 1);
				// The video gets the token text with tags removed and the href Link builds from
				// the same text; the size defaults to 100 as for frames.
				s1 = Attachment.Video(Html.RemoveTags(s1), new Link(s1).Href(), width == 0 ? 100 : width, height == 0 ? 100 : height, a);
				}
			else
				s1 = new Link(s1).Html(a);
	
			// Anything without a known prefix was rendered by Link(...).Html(arguments). The token
			// is replaced from its [[ (i - 2) through its ]] (k + 2), and scanning resumes right
			// after the result. Example: value "ab[[X]]cd", i = 4, k = 5 and result "YY" give
			// "abYYcd" with i = 4.
			value = value.Substring(0, i - 2) + s1 + value.Substring(k + 2);
			i += -2 + s1.Length;
			l2 = i;
			}
		}	
	}

if (searchresults)
	{
	// Error output depends on an exception stored in Session["Error"] together with
	// Session["ErrorPage"]; it is cleared after rendering so it shows once.
	if (Session["Error"] != null)
		{
		Exception ex = (Exception) Session["Error"];

		user.InitDictionary();
		
		StringBuilder sb = new StringBuilder();
		// Local requests and administrators see the message, URL and stack trace. Everyone else
		// gets the generic text, only when the page has no content of its own, plus the details in
		// a hidden div.
		if (Request.UserHostAddress == "127.0.0.1" || Config.Web_Admin)
			{
			if (value.Length != 0)
				sb.Append("\r\n");
			
			sb.Append("<h2>");
			sb.Append(user.dictionary["Error"]);
			sb.Append("</h2>\r\n");

			sb.Append("<p><b>Error Message</b>: ");
			sb.Append(HttpUtility.HtmlEncode(ex.Message));
			sb.Append("<br><br>\r\n");
			sb.Append("<b>URL</b>: <a href=\"");
			sb.Append(HttpUtility.HtmlAttributeEncode(Session["ErrorPage"].ToString()));
			sb.Append("\">");
			sb.Append(HttpUtility.HtmlEncode(Session["ErrorPage"].ToString()));
			sb.Append("</a><br><br>\r\n");
			sb.Append("<b>Stack Trace</b>: ");
			sb.Append(HttpUtility.HtmlEncode(Parser.ToString(ex.StackTrace)).Replace("\r\n", "<br>"));
			sb.Append("</p>");
			value += sb.ToString();
			}
		else
			{
			//div-vypis
			if (value.Length == 0)
				{
				sb.Append("<h2>");
				sb.Append(user.dictionary["Error"]);
				sb.Append("</h2>\r\n");
				sb.Append(user.FormatPlainText(user.dictionary["PageError"], true));
				}
			
			string url = Session["ErrorPage"].ToString();

			DravaTor.Email.Table table = new DravaTor.Email.Table();
			table.AddRow("Exception", ex.GetType().ToString());
			table.AddRow("Error Message", ex.Message);
			table.AddRow("URL", url);
			try { table.AddRow("IP", Request.UserHostAddress); } catch { }
			try { table.AddRow("Browser", Parser.ToString(Request.UserAgent)); } catch { }
			table.AddRow("Stack Trace", Parser.ToString(ex.StackTrace).Trim());
			
			// Mail is sent except for the filtered cases: missing parser cache files, viewstate
			// deserialization and missing virtual file errors, rejected form input, invalid
			// viewstate, and failures on webresource.axd.
			if (!(ex is FileNotFoundException && ex.StackTrace.TrimStart().StartsWith("at System.Web.UI.TemplateParser.GetParserCacheItem()"))
				&& !((ex is HttpException || ex is FormatException) && (ex.StackTrace.IndexOf("at System.Web.UI.LosFormatter.Deserialize(String input)") != -1 || ex.StackTrace.IndexOf("at System.Web.UI.ObjectStateFormatter.Deserialize(String inputString)") != -1 || ex.StackTrace.TrimStart().StartsWith("at System.Web.UI.Util.CheckVirtualFileExists")))
				&& ex.Message.IndexOf("A potentially dangerous Request.Form value was detected from the client") == -1
				&& ex.Message.IndexOf("Invalid viewstate") == -1 
				&& url.ToLower().IndexOf("webresource.axd") == -1)
				{
				MailMessage message = new MailMessage();
				message.From = "error@vendor.example";
				message.To = "support@vendor.example";
				message.Subject = "Web Application";
				message.Body = table.Text();

				Config.SendMessage(message);
				}

			sb.Append("<div style=\"display:none\">");
			sb.Append(HttpUtility.HtmlEncode(table.Text()));
			sb.Append("</div>");

			value += sb.ToString();
			}

		Session["Error"] = null;
		}
	else if (page.Identifier.ToLower() == "logout")
		{
		// On the logout page, a message telling the visitor to close the browser is appended, with
		// a window.close() action.
		user.InitDictionary();

		value += "<p>" + Client.ShowMessage(user.dictionary["CloseBrowser"], "window.close();") + "</p>";
		}
	
	// Config.Web_Search holds the submitted search text; an empty value means no search output at
	// all.
	string search = Config.Web_Search;
	if (search.Length != 0)
		{
		string s;
		// A search text equal to the Password app setting sets Session["Admin"] and prints a
		// greeting instead of searching.
		if ((s = Config.AppSettings("Password")) != null && s == search)
			{
			Session["Admin"] = true;
			
			if (value.Length != 0)
				value += "\r\n";
			value += "<h2>Hello</h2>";
			}
		else
			{
			StringBuilder sb = new StringBuilder();
			int found = 0;

			NETGeniumDictionary dictionary = new NETGeniumDictionary(user.Language);
			// Search normalizes the text. If nothing is left after that, no source is searched,
			// found stays 0 and the not-found message is shown.
			Search search2 = new Search(search, user.Language, DbDriver.DataView);
			if ((search = search2.Text).Length != 0)
				{
				// Each extra source view has to expose columns 0 to 3 as heading, body, link text
				// and URL. A heading match is listed without a snippet; otherwise a body match
				// adds the highlighted body.
				for (int vi = 0; vi < searchsources.Length; vi++)
					foreach (DataRowView row in searchsources[vi])
						if (search2.IsPartOf(row[0].ToString()))
							{
							if (sb.Length != 0)
								sb.Append("<br><br>");
							sb.Append(row[0]);
							sb.Append("<br><b><a href=\"");
							sb.Append(row[3]);
							sb.Append("\">");
							sb.Append(Html.Encode(row[2].ToString()));
							sb.Append("</a></b>");
							found++;
							}
						else if (search2.IsPartOf(row[1].ToString()))
							{
							if (sb.Length != 0)
								sb.Append("<br><br>");
							sb.Append(row[0]);
							sb.Append("<br>");
							sb.Append(search2.Highlight(row[1].ToString()));
							sb.Append("<br><b><a href=\"");
							sb.Append(row[3]);
							sb.Append("\">");
							sb.Append(Html.Encode(row[2].ToString()));
							sb.Append("</a></b>");
							found++;
							}

				// Each non-system page in the visitor's language is rendered into Cache for one
				// day under Pages_ plus its id, with ---- removed before Eval. A name match wins
				// over a body match for the snippet, and the link text is the page's breadcrumb
				// from Path.
				foreach (DataRowView row in userview)
					{
					if (row["ng_systemova"].ToString() == "x")
						continue;
					
					if (Cache["Pages_" + row["id"]] != null)
						s1 = (string) Cache["Pages_" + row["id"]];
					else
						{
						s1 = Eval(Text(row.Row).Replace("----", ""), evaluator);
						Cache.Insert("Pages_" + row["id"], s1, null, DateTime.Now.AddDays(1), System.Web.Caching.Cache.NoSlidingExpiration);
						}

					s3 = null;
					s2 = Name(row.Row);
					if (search2.IsPartOf(s2))
						s3 = s2;
					else if (search2.IsPartOf(s1))
						s3 = s1;
					
					if (s3 != null)
						{
						if (sb.Length != 0)
							sb.Append("<br><br>");
						sb.Append(search2.Highlight(s3));
						sb.Append("<br><b><a href=\"");
						sb.Append(Url(row.Row));
						sb.Append("\">");
						sb.Append(Html.Encode(Path(Name(row.Row), Parser.ToInt32(row["pid"]), " > ", false)));
						sb.Append("</a></b>");
						found++;
						}
					}

				//galerie
				try
					{
					// Gallery folders under Web_NgRootPath are searched. Outside admin mode a
					// folder counts only when some page in the view contains "?" plus the folder
					// name in its text. An error in one folder skips that folder, and an error
					// listing the folders skips the gallery part.
					foreach (string dir in Directory.GetDirectories(Config.Web_NgRootPath + "Gallery"))
						try
							{
							string name = System.IO.Path.GetFileName(dir);
							string descriptionPath = dir + "\\description.txt";
							
							string galerie = dictionary["Gallery"];
							bool visible = false;
							if (Config.Web_Admin)
								visible = true;
							else
								foreach (DataRowView row in userview)
									{
									if (row["ng_typ"].ToString().IndexOf("Formátovaný text") != -1)
										{
										if (row["ng_formatovanytext"].ToString().IndexOf("?" + name) == -1)
											continue;
										visible = true;
										break;
										}
									else
										if (row["ng_prostytext"].ToString().IndexOf("?" + name) != -1)
											{
											visible = true;
											break;
											}
									}

							if (visible && File.Exists(descriptionPath))
								{
								StreamReader f = new StreamReader(descriptionPath, Encoding.Default);
								while (f.Peek() >= 0)
									{
									// description.txt lines have the form file|caption. A .. line
									// names the gallery itself and appends its quoted caption to
									// the label used by that match and all later ones in the file;
									// other lines match a caption only when the named file exists.
									string row = f.ReadLine();
									if (row.Length != 0)
										{
										string[] array = row.Split('|');
										if (array.Length >= 2)
											{
											string s4 = array[0].Trim(), s5 = array[1].Trim();
											if (s4 == "..")
												{
												galerie += " " + user.InDoubleQuotes(s5, false);
												if (search2.IsPartOf(s5))
													{
													if (sb.Length != 0)
														sb.Append("<br><br>");
													sb.Append(search2.Highlight(s5));
													sb.Append("<br><b><a href=\"");
													sb.Append(Config.Web_NgRoot);
													sb.Append("Gallery/?");
													sb.Append(name);
													sb.Append("\">");
													sb.Append(Html.Encode(galerie));
													sb.Append("</a></b>");
													found++;
													}
												}
											else if (search2.IsPartOf(s5))
												if (File.Exists(dir + "\\" + s4))
													{
													if (sb.Length != 0)
														sb.Append("<br><br>");
													sb.Append(search2.Highlight(s5));
													sb.Append("<br><b><a href=\"");
													sb.Append(Config.Web_NgRoot);
													sb.Append("Gallery/Detail.aspx?");
													sb.Append(name);
													sb.Append("&amp;name=");
													sb.Append(s4);
													sb.Append("\">");
													sb.Append(Html.Encode(galerie));
													sb.Append("</a></b>");
													found++;
													}
											}
										}
									}
								f.Close();
								}
							}
						catch
							{	
							}
					}
				catch
					{	
					}
				}

			if (value.Length != 0)
				value += "\r\n";
			// Dictionary key suffix: found values 0, 1 and 2 are used as they are, 3 or 4 use 2,
			// and 5 and above use 5. Example: 4 hits read Search_2 and format it with 4.
			value += "<h2>" + user.Format(string.Format(dictionary["Search_" + (found == 3 || found == 4 ? 2 : (found > 5 ? 5 : found))], found), search) + "</h2>";

			value += "\r\n<p>" + (found != 0 ? sb.ToString() : user.Format(dictionary["Search_NotFound"], search)) + "</p>";

			// Unless the IP is excluded, logs the normalized term (cut by Parser.Substring to
			// 100), the hit count, language, time, IP, visit id and customer e-mail.
			if (!Config.Web_ExcludeIPFromLogging(Request.UserHostAddress))
				{
				DbCommand dbc = new DbCommand(conn);
				DataSaver ds = new DataSaver("ng_hledanyvyraz" + Config.Web_DatabaseTableIndex, 0, dbc);
				ds.Add("pid", Config.Web_VisitID);
				ds.Add("ng_jazyk", user.Language);
				ds.Add("ng_datum", DateTime.Now);
				ds.Add("ng_ip", Request.UserHostAddress);
				ds.Add("ng_hledanyvyraz", Parser.Substring(search, 100));
				ds.Add("ng_nalezeno", found);
				ds.Add("ng_email", Customer.Email);
				ds.Execute();
				dbc.Dispose();
				}
			}
		}
	}

return value;
}

/// <summary>
/// Site map generated from the database.
/// </summary>

public string SiteMap()
{
// An empty view gives an empty site map.
if (userview.Count == 0)
	return "";

try
	{
	// Tree images are created next to the requested page; failures are ignored so the map still
	// renders.
	Tree.CreateImages(System.IO.Path.GetDirectoryName(Request.PhysicalPath));
	}
catch
	{
	}

StringBuilder sb = new StringBuilder();
sb.Append("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"margin:0px; padding:0px; border:none;\"><tr><td style=\"margin:0px; padding:0px;\">");
// Top-level entries are the current language's pages with parent 0; Data.ArrayList returns null
// when there are none.
ArrayList list = Data.ArrayList(data.Hashtable2, page.Language, 0);
if (list != null)
	SiteMapItem(sb, list, true);
sb.Append("</td></tr></table>");

return sb.ToString();
}

void SiteMapItem(StringBuilder sb, ArrayList rows, bool isroot)
{
// Each level below the root is wrapped in a table indented by 16px. A system page (ng_systemova =
// x) is skipped together with its whole subtree, since recursion only happens for shown rows.
// Pages with children get the Minus icon, and leaves get Single.
if (!isroot)
	sb.Append("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"margin:0px 0px 0px 16px; padding:0px; border:none;\"><tr><td style=\"margin:0px; padding:0px;\">");
ArrayList list;
foreach (DataRow row in rows)
	{
	if (row["ng_systemova"].ToString() == "x")
		continue;
	
	list = Data.ArrayList(data.Hashtable2, page.Language, row["id"]);
	sb.Append("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"margin:0px; padding:0px; border:none;\"><tr><td style=\"margin:0px; padding:3px 5px 3px 0px;\" valign=\"top\"><img width=\"11\" height=\"11\" src=\"Images/");
	sb.Append(list == null ? "Single" : "Minus");
	sb.Append(".gif\" alt=\"\" style=\"margin: 0px; border: 0px;\"></td><td style=\"margin:0px; padding:0px;\"><a href=\"");
	sb.Append(Config.PageUrl(Identifier(row), Language(row)));
	sb.Append("\">");
	sb.Append(Html.Encode(row["ng_webovastranka"].ToString()));
	sb.Append("</a></td></tr></table>");
	if (list != null)
		SiteMapItem(sb, list, false);
	}
if (!isroot)
	sb.Append("</td></tr></table>");
}

/// <summary>
/// A sitemap XML is generated.
/// </summary>

public static void WriteSiteMap(string dir, string urlprefix, DbConnection conn)
{
// Both dir and urlprefix are made to end with a separator so file and page names can be appended
// directly.
if (!dir.EndsWith("\\"))
	dir += '\\';
if (!urlprefix.EndsWith("/"))
	urlprefix += '/';
// For one particular directory and prefix pair, the file is written only when the call comes from
// a request whose URL contains a specific path; otherwise the method returns without writing.
if (dir.ToLower() == "d:\\inetpub\\wwwroot\\www.vendor.example\\" && urlprefix.ToLower() == "http://www.vendor.example/")
	{
	if (System.Web.HttpContext.Current == null || System.Web.HttpContext.Current.Request.Url.ToString().ToLower().IndexOf("vendor.example/erp/") == -1)
		return;
	}

string tablename = "ng_webovastranka";
// When the connection carries form data for a table whose name starts with ng_webovastranka, that
// table is read instead.
if (conn.FormData != null && conn.FormData.Table.TableName.StartsWith(tablename))
	tablename = conn.FormData.Table.TableName;

ArrayList list = new ArrayList();
// Only active pages are listed, whatever the admin setting. Null parents become 0, and the
// distinct languages are collected and sorted so the output is grouped by language in a stable
// order.
DataTable datatable = Data.Get("SELECT id, pid, ng_systemova, ng_jazyk, ng_identifikator, ng_poradi FROM " + tablename + " WHERE ng_aktivni = 'x' ORDER BY ng_poradi", conn);
foreach (DataRow drow in datatable.Rows)
	{
	if (drow["pid"] == System.DBNull.Value)
		drow["pid"] = 0;
	if (!list.Contains(drow["ng_jazyk"].ToString()))
		list.Add(drow["ng_jazyk"].ToString());
	}
list.Sort();
Hashtable hash = Data.Hashtable(datatable);
Hashtable hash2 = Data.Hashtable(datatable, "ng_jazyk", "pid");

bool isapiRewrite4 = false;
// Rewrite mode is detected by searching the target's Web.config text for the IsapiRewrite4 key set
// to True; each row then gets ng_identifikator2 from LongIdentifier for use as its location.
if (File.Exists(dir + "Web.config") && Files.Read(dir + "Web.config").IndexOf("key=\"IsapiRewrite4\" value=\"True\"") != -1)
	{
	datatable.Columns.Add("ng_identifikator2");
	isapiRewrite4 = true;
	foreach (DataRow row in datatable.Rows)
		row["ng_identifikator2"] = LongIdentifier(row["ng_identifikator"].ToString(), Parser.ToInt32(row["pid"]), hash);
	}
	
// History rows come newest first; WriteSiteMapItem filters them per page and uses the first one as
// lastmod.
DataView view_history = Data.Get("SELECT date, changedid FROM " + tablename + "_history ORDER BY date DESC", "", "date DESC", conn);

// Overwrites sitemap.xml in dir as UTF-8, with a urlset in the sitemaps.org 0.9 namespace; pages
// are written depth-first within each language.
XmlTextWriter tw = new XmlTextWriter(dir + "sitemap.xml", Encoding.UTF8);
tw.WriteStartDocument();
tw.Formatting = Formatting.Indented;
tw.Indentation = 2;
tw.WriteStartElement("", "urlset", "http://www.sitemaps.org/schemas/sitemap/0.9");
		
ArrayList list2;
foreach (string language in list)
	{
	list2 = Data.ArrayList(hash2, language, 0);
	if (list2 != null)
		WriteSiteMapItem(list2, hash2, view_history, urlprefix, language, isapiRewrite4, tw);
	}

tw.WriteEndElement();
tw.Flush();
tw.Close();

view_history.Table.Dispose();
view_history.Dispose();
view_history = null;

datatable.Dispose();
datatable = null;
}

static void WriteSiteMapItem(ArrayList rows, Hashtable hash2, DataView view_history, string urlprefix, string language, bool IsapiRewrite4, XmlTextWriter writer)
{
ArrayList list;
foreach (DataRow row in rows)
	{
	// System pages and their descendants are left out, as in SiteMapItem.
	if (row["ng_systemova"].ToString() == "x")
		continue;
	
	list = Data.ArrayList(hash2, language, row["id"]);

	writer.WriteStartElement("url");

	writer.WriteStartElement("loc");
	// The location is the prefix plus the language folder plus either the long identifier in
	// rewrite mode or the PageUrl result, HTML-encoded before WriteString.
	if (IsapiRewrite4)
		writer.WriteString(urlprefix + language + "/" + Html.Encode(row["ng_identifikator2"].ToString()));
	else
		writer.WriteString(urlprefix + language + "/" + Html.Encode(Config.PageUrl(Identifier(row), Language(row)).ToString()));
	writer.WriteEndElement(); 

	// The shared view's RowFilter is reset for each page; since the view is sorted by date
	// descending, row 0 is this page's latest change.
	view_history.RowFilter = "changedid = " + row["id"];
	if (view_history.Count != 0)
		{
		writer.WriteStartElement("lastmod");
		writer.WriteString(Parser.ToW3CDateTime((DateTime) view_history[0]["date"]));
		writer.WriteEndElement(); 
		}	

	// Each url element is closed before the children are written, so the entries end up as
	// siblings, not nested.
	writer.WriteEndElement(); 

	if (list != null)
		WriteSiteMapItem(list, hash2, view_history, urlprefix, language, IsapiRewrite4, writer);
	}
}

/// <summary>
/// Releases all resources used by this object.
/// </summary>

public void Dispose()
{
// Releases the view and lets the connection apply a 404 flagged by the constructor. A second call
// would dereference the null userview, so this runs once per instance.
userview.Dispose();
userview = null;

if (conn != null) conn.canSet404 = true;
}

/// <summary>
/// Releases all resources used by the page object.
/// </summary>

public void Dispose(System.Web.UI.Page page)
{
this.Dispose();

// Client helpers are registered under a single key, jsFunctions, and only when a rendered map
// needed them. The urlEncode helper replaces each character found in its first array with the
// entry at the same index of the second.
if (attachEvent2 || urlEncode)
	{
	StringBuilder sb = new StringBuilder();
	Client.JavaScript1(sb, true);
	if (attachEvent2)
		sb.Append("function attachEvent2(o, type, listener) { if (o.addEventListener) { o.addEventListener(type, listener, false); return true; } if (o.attachEvent) return o.attachEvent('on' + type, listener); } ");
	if (urlEncode)
		sb.Append("function urlEncode(value) { var s = '', ch, s1 = new Array(' ', '\"', '#', '$', '%', '&', '+', ',', '/', ':', ';', '<', '=', '>', '?', '@', '[', '\\\\', ']', '^', '`', 'ß', 'á', 'ä', 'č', 'ď', 'é', 'ě', 'í', 'ň', 'ó', 'ö', 'ř', 'š', 'ť', 'ú', 'ů', 'ü', 'ý', 'ž', 'Á', 'Ä', 'Č', 'Ď', 'É', 'Ě', 'Í', 'Ň', 'Ó', 'Ö', 'Ř', 'Š', 'Ť', 'Ú', 'Ů', 'Ü', 'Ý', 'Ž'), s2 = new Array('%20', '%22', '%23', '%24', '%25', '%26', '%2b', '%2c', '%2f', '%3a', '%3b', '%3c', '%3d', '%3e', '%3f', '%40', '%5b', '%5c', '%5d', '%5e', '%60', '%c3%9f', '%c3%a1', '%c3%a4', '%c4%8d', '%c4%8f', '%c3%a9', '%c4%9b', '%c3%ad', '%c5%88', '%c3%b3', '%c3%b6', '%c5%99', '%c5%a1', '%c5%a5', '%c3%ba', '%c5%af', '%c3%bc', '%c3%bd', '%c5%be', '%c3%81', '%c3%84', '%c4%8c', '%c4%8e', '%c3%89', '%c4%9a', '%c3%8d', '%c5%87', '%c3%93', '%c3%96', '%c5%98', '%c5%a0', '%c5%a4', '%c3%9a', '%c5%ae', '%c3%9c', '%c3%9d', '%c5%bd'); for (var i = 0; i < value.length; i++) { ch = value.substr(i, 1); for (var j = 0; j < s1.length; j++) if (ch == s1[j]) { ch = s2[j]; break; } s += ch; } return s; } ");
	Client.JavaScript2(sb, true);
	page.RegisterClientScriptBlock("jsFunctions", sb.ToString());
	}

// The timing comment covers the span from the constructor to this call.
page.RegisterClientScriptBlock("Page Processing Time", "<!-- Page Processing Time = " + user.FormatTimeSpan(DateTime.Now - startTime) + " -->");
}

}
}
