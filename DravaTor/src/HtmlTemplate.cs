using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;

namespace DravaTor
{
  /// <summary>
  /// Class HtmlTemplate
  /// </summary>
  public class HtmlTemplate
  {
    /// <summary>
    /// Read File from full-path
    /// </summary>
    /// <param name="path">string</param>
    /// <returns>string</returns>
    public static string Read(string path)
    {
      // Plain newlines are turned into spaces and repeated spaces are collapsed. The style and
      // print script are added before that, so they go through the same steps.
      string value = "<style type=text/css>p { margin: 0px; }</style>" + Files.Read(path) + Client.JavaScript("window.print();");
      value = value.Replace("\r\n", " ");
      Html.RemoveDoubleSpaces(ref value);
      value = value.Replace("<span style='display:none'>", "");
      return value;
    }
    /// <summary>
    /// Get Tr html for iteration from value
    /// </summary>
    /// <param name="value">string (html)</param>
    /// <returns>string (html) or null</returns>
    public static string Tr(string value)
    {
      // "#*#.#" marks the row to repeat. The result is the whole enclosing <tr>…</tr>, and the 5
      // covers the length of "</tr>".
      int i = value.IndexOf("#*#.#");
      if (i != -1)
      {
        int
          startIndex = value.Substring(0, i).ToLower().LastIndexOf("<tr"),
          endIndex = value.ToLower().IndexOf("</tr>", i);
        if (startIndex != -1 && endIndex != -1)
        {
          return value.Substring(startIndex, endIndex - startIndex + 5);
        }
      }
      return null;
    }
    /// <summary>
    /// Replace html attribute height with xheight to mask it in html
    /// </summary>
    /// <param name="value">string (html)</param>
    /// <returns>string</returns>
    public static string MaskHeight(string value)
    {
      // The replace is case-sensitive, and " height=" needs a leading space. Upper-case forms pass
      // through, and so do line-height, min-height and max-height.
      return System.Text.RegularExpressions.Regex.Replace(value.Replace(" height=", " xheight="), "(?<![-\\w])height:", "xheight:");
    }
  }
}
