using System.Text;

namespace DravaTor
{
  /// <summary>
  /// Class DomLib
  /// </summary>
  public class DomLib
  {
    /// <summary>
    /// HTTP Request UserAgent in lower case or "msie"
    /// </summary>
    public static string UserAgent
    {
      // Outside a request there is no user agent, so "msie" is returned and every IE check answers
      // true.
      get { return (System.Web.HttpContext.Current != null) ? Parser.ToString(System.Web.HttpContext.Current.Request.UserAgent).ToLower() : "msie"; }
    }

    private static bool domLib_isOpera(string value)
    {
      return (value.IndexOf("opera") != -1);
    }

    private static bool domLib_isOperaMini(string value)
    {
      return (value.IndexOf("opera mini") != -1);
    }

    private static bool domLib_isSafari(string value)
    {
      return (value.IndexOf("safari") != -1);
    }
    private static bool domLib_isKonq(string value)
    {
      return (value.IndexOf("konqueror") != -1);
    }

    private static bool domLib_isKHTML(string value)
    {
      return (domLib_isKonq(value) || domLib_isSafari(value) || value.IndexOf("khtml") != -1);
    }

    /// <summary>
    /// Safari, Chrome and Opera agents may also carry "msie", so KHTML and Opera agents are ruled
    /// out before the token counts.
    /// </summary>
    private static bool domLib_isIE(string value)
    {
      return (!domLib_isKHTML(value) && !domLib_isOpera(value) && value.IndexOf("msie") != -1);
    }

    private static bool domLib_isIE56(string value)
    {
      // Each version check first requires IsIE, so a KHTML or Opera agent with "msie 6" in it is
      // never counted as IE 6.
      return (domLib_isIE(value) && (value.IndexOf("msie 5") != -1 || value.IndexOf("msie 6") != -1));
    }

    private static bool domLib_isIE8(string value)
    {
      return (domLib_isIE(value) && value.IndexOf("msie 8") != -1);
    }

    private static bool domLib_isIE9(string value)
    {
      return (domLib_isIE(value) && value.IndexOf("msie 9") != -1);
    }

    private static bool domLib_isGecko(string value)
    {
      return (value.IndexOf("gecko/") != -1);
    }

    internal static bool IsW3CValidator { get { return (UserAgent.IndexOf("w3c_validator") != -1); } }

    /// <summary>
    /// UserAgent Compare msie
    /// </summary>
    public static bool IsIE { get { return domLib_isIE(UserAgent); } }
    /// <summary>
    /// UserAgent Compare msie 5, 6
    /// </summary>
    public static bool IsIE56 { get { return domLib_isIE56(UserAgent); } }
    /// <summary>
    /// UserAgent Compare msie 8
    /// </summary>
    public static bool IsIE8 { get { return domLib_isIE8(UserAgent); } }
    /// <summary>
    /// UserAgent Compare msie 9
    /// </summary>
    public static bool IsIE9 { get { return domLib_isIE9(UserAgent); } }
    /// <summary>
    /// UserAgent Compare mozilla (firefox, netscape, seamonkey)
    /// </summary>
    public static bool IsGecko { get { return domLib_isGecko(UserAgent); } }
    /// <summary>
    /// UserAgent Compare opera
    /// </summary>
    public static bool IsOpera { get { return domLib_isOpera(UserAgent); } }
    /// <summary>
    /// UserAgent Compare opera mini
    /// </summary>
    public static bool IsOperaMini { get { return domLib_isOperaMini(UserAgent); } }
    /// <summary>
    /// UserAgent Compare safari, google chrome
    /// </summary>
    public static bool IsSafari { get { return domLib_isSafari(UserAgent); } }
    /// <summary>
    /// HTML attribute cursor hand or pointer
    /// </summary>
    public static string Hand { get { return IsIE ? "hand" : "pointer"; } }
    /// <summary>
    /// .click() or .onclick()
    /// </summary>
    public static string Click { get { return IsIE ? ".click();" : ".onclick();"; } }
    /// <summary>
    /// HTML attribute ondragstart or ondraggesture
    /// </summary>
    public static string OnDragStart { get { return IsIE ? "ondragstart" : IsGecko ? "ondraggesture" : null; } }
    /// <summary>
    /// Enable client validation if uplevel browser
    /// </summary>
    public static bool ClientValidation
    {
      // Any runtime with a major version above 2 turns client validation on for every browser, not
      // only IE.
      get { return IsIE || System.Environment.Version.Major > 2; }
    }
    /// <summary>
    /// Setup presentation
    /// </summary>
    /// <param name="value">System.Web.UI.Page</param>
    public static void Setup(System.Web.UI.Page value)
    {
      // The page is forced to "Uplevel" only when client validation is off, so a non-IE browser
      // still gets client script.
      if (!ClientValidation)
      {
        value.ClientTarget = "Uplevel";
      }
    }
    /// <summary>
    /// RenderMobilePage() method for Mobile site
    /// </summary>
    /// <returns>string</returns>
    public static string RenderMobilePage()
    {
      // Source text for a page's Render override, for pasting into a mobile page. It buffers the
      // output and then passes it to the overload below.
      return
        "protected override void Render(HtmlTextWriter output)\r\n" +
        "{\r\n" +
        "\tSystem.Text.StringBuilder sb = new System.Text.StringBuilder();\r\n" +
        "\tSystem.Web.UI.MobileControls.Adapters.MobileTextWriter writer = (System.Web.UI.MobileControls.Adapters.MobileTextWriter) this.Adapter.CreateTextWriter(new System.IO.StringWriter(sb));\r\n" +
        "\tbase.Render(writer);\r\n" +
        "\tDravaTor.DomLib.RenderMobilePage(output, sb);\r\n" +
        "}";
    }
    /// <summary>
    /// Mobile site rendering
    /// </summary>
    /// <param name="output">HtmlTextWriter</param>
    /// <param name="sb">StringBuilder</param>
    public static void RenderMobilePage(System.Web.UI.HtmlTextWriter output, System.Text.StringBuilder sb)
    {
      if (IsOpera)
      {
        // For Opera, a line break before <br> is dropped and each pair of <br> becomes an empty
        // paragraph. Other browsers get the buffer unchanged.
        output.Write(sb.Replace("\r\n<br>", "<br>").Replace("<br><br>", "<p></p>"));
      }
      else
      {
        output.Write(sb);
      }
    }
  }
}
