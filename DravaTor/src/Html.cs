using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DravaTor
{
  /// <summary>
  /// Class Html
  /// </summary>
  public class Html
  {
    private static Regex[] rUnsafeTags;
    private static Regex rBetweenTags;
    private static Regex rTag;
    private static Regex rTr;

    /// <summary>
    /// Class Key
    /// </summary>
    public class Key
    {
      /// <summary>
      /// key1 matches "&lt;name" and key2 matches "&lt;/name". Both are case-insensitive.
      /// </summary>
      private Key2 key1;
      private Key2 key2;
      private bool active = false;
      /// <summary>
      /// Create Key class
      /// </summary>
      /// <param name="value">string</param>
      public Key(string value)
      {
        key1 = new Key2("<" + value, false);
        key2 = new Key2("</" + value, false);
      }
      /// <summary>
      /// For next run value
      /// </summary>
      /// <param name="value">char</param>
      public void Eval(char value)
      {
        // Every character feeds both matchers. "</name" turns the state off even though "<name"
        // alone would not match at the slash.
        if (key1.Eval(value))
        {
          active = true;
        }
        if (key2.Eval(value))
        {
          active = false;
        }
      }
      /// <summary>
      /// bool
      /// </summary>
      public bool Active
      {
        get
        {
          return active;
        }
      }
    }
    internal class Key2
    {
      private char[] chars;
      private bool caseSensitive;
      private int i = 0;
      /// <summary>
      /// Class Key2
      /// </summary>
      /// <param name="value">string</param>
      /// <param name="caseSensitive">bool</param>
      public Key2(string value, bool caseSensitive)
      {
        chars = new char[value.Length];
        for (int i = 0; i < value.Length; i++)
        {
          chars[i] = caseSensitive ? value[i] : char.ToLower(value[i]);
        }
        this.caseSensitive = caseSensitive;
      }
      /// <summary>
      /// For next run value
      /// </summary>
      /// <param name="value">char</param>
      /// <returns>bool</returns>
      public bool Eval(char value)
      {
        if (chars.Length == 0)
        {
          return false;
        }
        // A mismatch resets to 0 without checking the current char again, so "<<script" fails to
        // match on the second '<'.
        if (chars[i] == (caseSensitive ? value : char.ToLower(value)))
        {
          i++;
        }
        else
        {
          i = 0;
        }
        // The matcher resets after a full match so it can detect the next one.
        if (i == chars.Length)
        {
          i = 0;
          return true;
        }
        return false;
      }
    }
    /// <summary>
    /// Wraps value in nobr tag
    /// </summary>
    /// <param name="value">string</param>
    /// <returns>string</returns>
    public static string InNobr(string value)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("<nobr>");
      sb.Append(value);
      sb.Append("</nobr>");
      return sb.ToString();
    }
    /// <summary>
    /// Kodlayır HTML üçün mənbəni
    /// </summary>
    /// <param name="value">string</param>
    /// <returns>string</returns>
    public static string Encode(string value)
    {
      // Undoes a double encode: an input that already held "&amp;" or "&nbsp;" goes back to one
      // level.
      return HttpUtility.HtmlEncode(value).Replace("&amp;amp;", "&amp;").Replace("&amp;nbsp;", "&nbsp;");
    }
    /// <summary>
    /// HTML-dəki mətn
    /// </summary>
    /// <param name="value">String</param>
    /// <returns>string</returns>
    public static string ToText(string value)
    {
      if (rBetweenTags == null)
      {
        rBetweenTags = new Regex(">.+?<", RegexOptions.Singleline);
      }
      if (rTag == null)
      {
        rTag = new Regex("<.+?>", RegexOptions.Singleline);
      }
      int i = 0;
      Match m;
      while (i < value.Length && (m = rBetweenTags.Match(value, i)).Success)
      {
        bool b = true;
        // A span between '>' and '<' that holds only whitespace is collapsed to "><", so
        // indentation between tags is not left as text.
        for (int j = 1; j < m.Length - 1; j++)
        {
          if (!char.IsWhiteSpace(m.Value, j))
          {
            b = false;
          }
        }
        if (b && m.Length > 2)
        {
          value = value.Substring(0, m.Index) + "><" + value.Substring(m.Index + m.Length);
          i = m.Index + 2;
        }
        else
        {
          i = m.Index + m.Length;
        }
      }
      i = 0;
      while (i < value.Length && (m = rTag.Match(value, i)).Success)
      {
        // Checks are case-sensitive and catch only all-lower or all-upper tags. "<br" also matches
        // any tag that starts with "br".
        if (m.Value.StartsWith("<br") || m.Value.StartsWith("<BR") || m.Value == "</li>" || m.Value == "</LI>")
        {
          // i skips past the inserted CRLF so the loop does not match the same tag again.
          value = value.Substring(0, m.Index + m.Length) + "\r\n" + value.Substring(m.Index + m.Length);
          i = m.Index + m.Length + 2;
        }
        else if (
          m.Value.StartsWith("</h") || m.Value.StartsWith("</H") ||
          m.Value == "</p>" || m.Value == "</P>" ||
          m.Value == "</ul>" || m.Value == "</UL>" ||
          m.Value == "</ol>" || m.Value == "</OL>" ||
          m.Value == "</td>" || m.Value == "</TD>" ||
          m.Value == "</tr>" || m.Value == "</TR>" ||
          m.Value == "</table>" || m.Value == "</TABLE>")
        {
          value = value.Substring(0, m.Index + m.Length) + "\r\n\r\n" + value.Substring(m.Index + m.Length);
          i = m.Index + m.Length + 4;
        }
        else
        {
          i = m.Index + m.Length;
        }
      }
      // Tags come off before decoding, so an encoded "&lt;" becomes a literal '<' in the text.
      value = HttpUtility.HtmlDecode(RemoveTags(value)).Trim();
      i = 0;
      // Runs of three or more line breaks shrink to two, so one blank line is the most kept. The
      // loop walks forward by whole CRLF pairs.
      while (i < value.Length && (i = value.IndexOf("\r\n\r\n\r\n", i)) != -1)
      {
        i += 4;
        int j = i + 2;
        for (int x = j; x < value.Length; x += 2)
        {
          if (value[x] == '\r' && x + 1 < value.Length && value[x + 1] == '\n')
          {
            j = x + 2;
          }
          else
          {
            break;
          }
        }
        value = value.Substring(0, i) + value.Substring(j);
      }
      return value;
    }
    /// <summary>
    /// Remove Double Spaces
    /// </summary>
    /// <param name="value">string</param>
    public static void RemoveDoubleSpaces(ref string value)
    {
      int i = 0;
      // Each run of spaces shrinks to one. Tabs and other whitespace are left alone.
      while (i < value.Length && (i = value.IndexOf("  ", i)) != -1)
      {
        i++;
        int j = i + 1;
        for (int x = j; x < value.Length; x++)
        {
          if (value[x] == ' ')
          {
            j = x + 1;
          }
          else
          {
            break;
          }
        }
        value = value.Substring(0, i) + value.Substring(j);
      }
    }
    /// <summary>
    /// HTML sətrindən teqləri atır
    /// </summary>
    /// <param name="value">string</param>
    /// <returns>string</returns>
    public static string RemoveTags(string value)
    {
      if (value == null || value.Length == 0)
      {
        return value;
      }
      Key title = new Key("title");
      Key style = new Key("style");
      Key script = new Key("script");
      StringBuilder sb = new StringBuilder();
      bool inTag = false;
      foreach (char c in value)
      {
        // The matchers see every char, including '<' and '>', so the contents of title, style and
        // script are skipped until their closing tag.
        title.Eval(c);
        style.Eval(c);
        script.Eval(c);
        if (c == '<')
        {
          inTag = true;
        }
        else if (c == '>')
        {
          inTag = false;
        }
        else if (!inTag && !title.Active && !style.Active && !script.Active)
        {
          sb.Append(c);
        }
      }
      return sb.ToString();
    }
    /// <summary>
    /// HTML-də etibarsız teqləri atır
    /// </summary>
    /// <param name="value">string</param>
    /// <returns>string</returns>
    public static string RemoveUnsafeTags(string value)
    {
      RemoveUnsafeTags(ref value);
      return value;
    }
    /// <summary>
    /// HTML-də etibarsız teqləri atır
    /// </summary>
    /// <param name="value">string</param>
    public static void RemoveUnsafeTags(ref string value)
    {
      Match m;
      Regex r;
      int i;
      if (rUnsafeTags == null)
      {
        // The regexes are built lazily into a static field. Two threads arriving at once may each
        // build one, which is harmless.
        rUnsafeTags =
        new Regex[]{
          new Regex("<script[^>]*>", RegexOptions.IgnoreCase), // start script
          new Regex("</script>", RegexOptions.IgnoreCase), // stop script
          new Regex("<iframe[^>]*>", RegexOptions.IgnoreCase), // start iframe
          new Regex("</iframe>", RegexOptions.IgnoreCase), // stop iframe
          new Regex(ActiveTags, RegexOptions.IgnoreCase), // other active tags
          new Regex(EventHandlers, RegexOptions.IgnoreCase), // onclick=... inside a tag
          new Regex(ScriptUrls, RegexOptions.IgnoreCase) // javascript: or vbscript: inside a tag
        };
      }
      Regex[] rs = rUnsafeTags;
      int length;
      // A removal may join a tag that an earlier expression looks for, so all of them run again
      // until nothing more is removed.
      do
      {
        length = value.Length;
        for (int j = 0; j < rs.Length; j++)
        {
          r = rs[j];
          i = 0;
          // i stays 0, so every search runs again from the start. It stops when no match remains,
          // which also catches tags that form after a removal.
          while (i < value.Length && (m = r.Match(value, i)).Success)
          {
            value = value.Substring(0, m.Index) + value.Substring(m.Index + m.Length);
          }
        }
      }
      while (value.Length != length);
    }
    // Active tags other than script and iframe, and what runs script from inside a tag: an event
    // handler attribute, or a script URL as an attribute value. InsideTag looks back to the "<" of
    // the tag, over quoted attribute values that may hold ">".
    internal const string ActiveTags = "</?(object|embed|applet|frame|frameset|base|meta|link)\\b[^>]*>";
    const string InsideTag = "(?<=<[a-z](\"[^\"]*\"|'[^']*'|[^'\">])*";
    internal const string EventHandlers = "(?=on)" + InsideTag + ")\\bon\\w+\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>]*)";
    internal const string ScriptUrls = "(?=java|vb)" + InsideTag + "=\\s*[\"']?\\s*)(java|vb)script\\s*(:|&#0*58;?|&#x0*3a;?|&colon;)";
    /// <summary>
    /// HTML Attribut value
    /// </summary>
    /// <param name="value">string</param>
    /// <param name="attribute">string</param>
    /// <returns>string</returns>
    public static string GetAttribute(string value, string attribute)
    {
      // The match needs a leading space and "=" right after the name, so "name =" or a tab before
      // it is not found. Only the first occurrence is used.
      int i = value.ToLower().IndexOf(" " + attribute.ToLower() + "=");
      if (i == -1)
      {
        return null;
      }
      StringBuilder sb = new StringBuilder();
      bool quote = false;
      // Reading starts just after "=". A quoted value may contain spaces and '>'. Single quotes
      // are not treated as quotes.
      for (int x = i + attribute.Length + 2; x < value.Length; x++)
      {
        if (value[x] == '"')
        {
          quote = !quote;
        }
        else if (!quote && (value[x] == ' ' || value[x] == '>'))
        {
          break;
        }
        sb.Append(value[x]);
      }
      value = sb.ToString();
      if (value.StartsWith("\"") && value.EndsWith("\""))
      {
        return value.Substring(1, value.Length - 2);
      }
      return value;
    }
    /// <summary>
    /// Atır HTML Attribut
    /// </summary>
    /// <param name="value">string</param>
    /// <param name="attribute">string</param>
    /// <returns>string</returns>
    public static string RemoveAttribute(string value, string attribute)
    {
      int i = value.ToLower().IndexOf(" " + attribute.ToLower() + "=");
      if (i == -1)
      {
        return value;
      }
      bool quote = false;
      for (int x = i + attribute.Length + 2; x < value.Length; x++)
      {
        if (value[x] == '"')
        {
          quote = !quote;
        }
        else if (!quote && (value[x] == ' ' || value[x] == '>'))
        {
          // The cut runs from the leading space to the terminator, so the space before the next
          // attribute stays.
          return value.Substring(0, i) + value.Substring(x);
        }
      }
      // A value that is never ended by a space or '>' outside quotes leaves the input unchanged.
      return value;
    }
    /// <summary>
    /// Dəyişdirir Html
    /// </summary>
    /// <param name="value">string</param>
    /// <param name="attribute">string</param>
    /// <param name="newValue">string</param>
    /// <returns>string</returns>
    public static string ReplaceAttribute(string value, string attribute, string newValue)
    {
      int i = value.ToLower().IndexOf(" " + attribute.ToLower() + "=");
      if (i == -1)
      {
        return value;
      }
      bool quote = false;
      for (int x = i + attribute.Length + 2; x < value.Length; x++)
      {
        if (value[x] == '"')
        {
          quote = !quote;
        }
        else if (!quote && (value[x] == ' ' || value[x] == '>'))
        {
          // The old value is replaced by newValue in double quotes. newValue is not encoded.
          return value.Substring(0, i + attribute.Length + 2) + "\"" + newValue + "\"" + value.Substring(x);
        }
      }
      return value;
    }
    /// <summary>
    /// HTML Even Odd
    /// </summary>
    /// <param name="value">string</param>
    /// <param name="rTable">Regex</param>
    /// <param name="evenclass">string</param>
    /// <param name="oddclass">string</param>
    public static void ReplaceTr_EvenOdd(ref string value, Regex rTable, string evenclass, string oddclass)
    {
      if (rTr == null)
      {
        // Only a bare "<tr>" matches. Rows that already have attributes are neither counted nor
        // changed.
        rTr = new Regex("<tr>", RegexOptions.Singleline);
      }
      int i = 0;
      int j;
      int x;
      string t;
      string s;
      Match m;
      while (i < value.Length && (m = rTable.Match(value, i)).Success)
      {
        t = m.Value;
        Match tr;
        bool changed = false;
        j = 0;
        x = 0;
        while (j < t.Length && (tr = rTr.Match(t, j)).Success)
        {
          // The first row of each table is left as is, as the header. Rows 1, 3… get oddclass and
          // rows 2, 4… get evenclass.
          if (x > 0)
          {
            t = t.Substring(0, tr.Index) + (s = "<tr class=\"" + ((x % 2) == 0 ? evenclass : oddclass) + "\">") + t.Substring(tr.Index + tr.Length);
            j = tr.Index + s.Length;
            changed = true;
          }
          else
          {
            j = tr.Index + tr.Length;
          }
          x++;
        }
        if (changed)
        {
          value = value.Substring(0, m.Index) + t + value.Substring(m.Index + m.Length);
        }
        // Searching goes on after the rewritten table, whose length may have grown.
        i = m.Index + t.Length;
      }
    }
    /// <summary>
    ///  attribut for select
    /// </summary>
    /// <param name="values">string[] </param>
    /// <param name="value">string</param>
    /// <returns>string</returns>
    public static string Selected(string[] values, string value)
    {
      if (values != null)
      {
        foreach (string o in values)
        {
          if (o == value)
          {
            return " selected=\"selected\"";
          }
        }
      }
      return "";
    }
    /// <summary>
    /// attribut for radio or checkbox
    /// </summary>
    /// <param name="values">string[] </param>
    /// <param name="value">string</param>
    /// <returns>string</returns>
    public static string Checked(string[] values, string value)
    {
      if (values != null)
      {
        foreach (string o in values)
        {
          if (o == value)
          {
            return " checked=\"checked\"";
          }
        }
      }
      return "";
    }
    /// <summary>
    /// Clear content for ajax response
    /// </summary>
    /// <param name="value">string</param>
    public static void FlushAjaxContent(string value)
    {
      HttpResponse r = HttpContext.Current.Response;
      r.Clear();
      // An expiry date in the past and no-cache headers stop the response from being cached.
      r.AddHeader("Expires", "Mon, 26 Jul 1997 05:00:00 GMT");
      r.AddHeader("Last-Modified", System.DateTime.UtcNow.ToString("r"));
      r.AddHeader("Cache-Control", "no-cache, must-revalidate");
      r.AddHeader("Pragma", "no-cache");
      r.AddHeader("Content-Type", "text/plain; charset=utf-8");
      r.Write(value);
      // Response.End stops the request by throwing ThreadAbortException, so code after this call
      // does not run.
      r.End();
    }
  }
}
