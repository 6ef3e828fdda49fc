/*
 * Renders a browser rich-text editor as one ASP.NET control. The editor has a toolbar of image
 * buttons and font selects, an iframe in design mode, a hidden textarea for raw-HTML mode, and
 * hidden inputs that carry the root directory, language and edited text across a postback.
 * RootDirectory, Language and Text return their stored field only on the first request; on a
 * postback they read back the hidden inputs that Render wrote under ClientID-based names. In the
 * browser, blur handlers, a submit handler (non-IE) and a one-second timer copy the editor content
 * into the hidden text input, which is the field Text reads. GetFiles separately scans HTML for
 * Download.aspx links and collects the integer ids found in their decrypted query strings.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Text;
using System.Drawing;

namespace DravaTor.Controls
{
	/// <summary>
	/// The lowercase names matter: Render writes Language.ToString() into the "_language" hidden
	/// field and passes it to the dictionary, and the Language getter parses these same strings
	/// back.
	/// </summary>
	public enum Language { ar, cs, de, en, fr }

	/// <summary>
	/// ValidationProperty("Text") makes validators attached to this control check the cleaned Text
	/// value.
	/// </summary>
	[ToolboxData("<{0}:RichTextBox runat=server></{0}:RichTextBox>")]
	[ToolboxBitmap(typeof(RichTextBox), "RichTextBox.bmp")]
	[DefaultProperty("Text")]
	[ValidationProperty("Text")]
	public class RichTextBox: WebControl
	{

		public RichTextBox()
		{
		}


        /// <summary>
        /// This stays null until the setter runs, so on a first request without a set value the
        /// getter reads the form and falls to the default.
        /// </summary>
        string dir;

		[DefaultValue("")]
		[Bindable(false)]
		[Category("Appearance")]
        [Description("Relative path to the root directory of NET Genium.")]
		public string RootDirectory
		{

			get
			{

				try
				{

                    // The stored value is used only on the first request; on a postback the
                    // directory comes back from the hidden "_dir" field written by Render. A
                    // missing field makes ToString throw, and so does a control not yet on a page,
                    // and both fall back to the default below. So does a posted directory on
                    // another site (a scheme, "//" or a backslash), because it prefixes script URLs.
                    if (this.dir != null && !this.Page.IsPostBack) return this.dir;
                    string posted = this.Page.Request.Form[base.ClientID + "_dir"].ToString();
                    if (posted.IndexOf(':') != -1 || posted.StartsWith("//") || posted.IndexOf('\\') != -1) throw new ArgumentException(posted);
                    return posted;

				}
				catch
				{
					// Any exception lands here, including a null Page, a missing "_dir" field and
					// the ArgumentException thrown above. A posted value such as "../Editor/",
					// with no colon, no leading "//" and no backslash, is returned unchanged.
					return "../DravaTor/";
				}

			}

            set
            {

                // The value is stored raw; Render encodes it separately for HTML attributes and
                // for script strings.
                this.dir = value;

            }


		}


        /// <summary>
        /// Holds the enum name, for example "de", so the getter can run it through the same switch
        /// as a posted value.
        /// </summary>
        string language;

        [Bindable(false)]
        [DefaultValue("")]
        [Description("The language value.")]
        [Category("Appearance")]
        public Language Language
        {

            get
            {

                try
                {

                    // The stored value wins only on the first request; on a postback the
                    // "_language" hidden field, keyed by base.ClientID, is read instead.
                    string s = (this.language != null && !this.Page.IsPostBack ? this.language : this.Page.Request.Form[base.ClientID + "_language"].ToString());

                    // Matching is exact and case-sensitive. "cz" is accepted as an alias for cs,
                    // and every other string, including "en", "DE" or an empty value, yields en.
                    switch (s)
                    {

                        case "ar":
                            return DravaTor.Controls.Language.ar;

                        case "cs":
                        case "cz":
                            return DravaTor.Controls.Language.cs;

                        case "de":
                            return DravaTor.Controls.Language.de;

                        case "fr":
                            return DravaTor.Controls.Language.fr;

                        default:
                            return DravaTor.Controls.Language.en;

                    }

                }
                catch
                {

                    // Reached when Page is null or the "_language" field is missing from the
                    // posted form.
                    return DravaTor.Controls.Language.en;

                }

            }

            set
            {

                // Stores the enum name ("ar", "cs", "de", "en" or "fr"), which the switch above
                // maps back to the same value.
                this.language = value.ToString();

            }

        }


        string text;

		[DefaultValue("")]
		[Description("The text value.")]
		[Category("Appearance")]
		[Bindable(false)]
		public string Text
		{

			get
			{

				try
				{

                    // this.ClientID carries the "_tb" suffix, so this reads the hidden input that
                    // Render names with this.ClientID, not a field under base.ClientID.
                    string s = (this.text != null && !this.Page.IsPostBack ? this.text : this.Page.Request.Form[this.ClientID].ToString());

                    // Only the exact all-lowercase and all-uppercase forms are rewritten:
                    // "<strong>x</strong>" becomes "<b>x</b>", while "<Strong>" or "<strong
                    // class=a>" are left as they are.
                    s = s.Replace("<strong>", "<b>").Replace("</strong>", "</b>").Replace("<STRONG>", "<B>").Replace("</STRONG>", "</B>");
                    s = s.Replace("<em>", "<i>").Replace("</em>", "</i>").Replace("<EM>", "<I>").Replace("</EM>", "</I>");

                    // Strips every trailing break, not just one. For example, "a<br><BR>" loses 4
                    // characters twice and ends as "a". Forms such as "<br/>" do not match.
                    while (s.EndsWith("<br>") || s.EndsWith("<BR>"))
                        s = s.Substring(0, s.Length - 4);

                    // Html.RemoveUnsafeTags rewrites s through the ref argument and receives the
                    // text after the b/i and trailing-break normalization.
                    Html.RemoveUnsafeTags(ref s);

                    return s;

				}
				catch
				{
					// Any failure, such as a missing form field, a null Page or an exception from
					// the cleanup call, makes Text return an empty string.
					return "";
				}

			}
			set
			{

				// The stored text is used only on the first request and passes through the same
				// normalization as a posted value when read.
				this.text = value;

			}
		}


        /// <summary>
        /// Appends to sb, comma-separated, the integer taken from each Download.aspx link in value.
        /// For each link, the text after "Download.aspx?" up to the next double quote is decrypted
        /// with Security.key_File and Security.IV, cut at the first ';' and parsed with
        /// Parser.ToInt32. Links that fail any step are skipped.
        /// </summary>
        public static void GetFiles(string value, StringBuilder sb)
        {

            // IndexOf sets i to the start of the next match, or -1 to stop. The loop's i++ then
            // moves the next search one character past that start. The constant 14 used below is
            // the length of "Download.aspx?".
            for (int i = 0; i < value.Length && (i = value.IndexOf("Download.aspx?", i)) != -1; i++)
            {

                int j;

                // The link must be closed by a double quote after the match. In
                // href="Download.aspx?XYZ" the substring from i + 14 to j is "XYZ"; a link with no
                // later quote is ignored.
                if ((j = value.IndexOf('\"', i + 1)) != -1)
                {

                    try
                    {

                        string s = Security.Decrypt(value.Substring(i + 14, j - i - 14), Security.key_File, Security.IV).Split(';')[0];
                        int k = Parser.ToInt32(s);

                        // The separator depends on sb's existing length, so a caller passing a
                        // non-empty builder gets a comma before the first id added here.
                        if (sb.Length != 0)
                            sb.Append(",");
                        sb.Append(k);

                    }
                    catch
                    { }

                }

            }

        }


		/// <summary>
		/// Render raises any smaller Width to this value; an unset Width (Value 0) also becomes
		/// 470.
		/// </summary>
		public const int MinWidth = 470; // Min. allowed Width
		/// <summary>
		/// Render likewise raises any smaller Height, including an unset one, to 200.
		/// </summary>
		public const int MinHeight = 200; // Min. allowed Height

		/// <summary>
		/// Client script passed with SecurityError to Client.Try for the non-IE Cut, Copy and Paste
		/// buttons; it asks the user with confirm() and opens a page in a new window if they
		/// accept.
		/// </summary>
		public const string SecurityError = "if (confirm('The Cut, Copy, and Paste commands are disabled for security reasons.\\r\\nDo you want to see more on http://www.mozilla.org/editor/midasdemo/securityprefs.html?')) window.open('http://www.mozilla.org/editor/midasdemo/securityprefs.html', '_blank');";


		/// <summary>
		/// Appends "_tb" to the framework id. For example, base id "ctl00_Ed" becomes
		/// "ctl00_Ed_tb", which is the name of the hidden text input and the form key Text reads.
		/// The other element ids in Render use base.ClientID instead.
		/// </summary>
		public override string ClientID
		{

			get
			{

				StringBuilder sb = new StringBuilder();
				
				sb.Append(base.ClientID);
				sb.Append("_tb");

				return sb.ToString();

			}

		}


        /// <summary>
        /// The editor iframe's id, base id plus "_lbl". rtb_Execute, rtb_Insert, the colour picker
        /// URL and the timer all locate the editor through it.
        /// </summary>
        public string ClientID_ContentWindow
        {

            get
            {

                StringBuilder sb = new StringBuilder();

                sb.Append(base.ClientID);
                sb.Append("_lbl");

                return sb.ToString();

            }

        }


        /// <summary>
        /// Nothing at all is written when the control is hidden or disabled. The next postback then
        /// carries none of the hidden fields, and the three properties fall back to their defaults
        /// or empty values.
        /// </summary>
        protected override void Render(HtmlTextWriter output)
        {

            if (this.Visible && this.Enabled)
            {
                
                // Params

                string rootDirectory = this.RootDirectory;
                // Two encodings of the same directory: root goes into src attributes, and
                // rootScript goes inside single-quoted script literals.
                string root = HttpUtility.HtmlAttributeEncode(rootDirectory);
                string rootScript = HttpUtility.JavaScriptStringEncode(rootDirectory);
                // Always one of the five enum names, since the Language getter never returns
                // anything else.
                string lang = this.Language.ToString();

                // Read once and reused for the hidden input, which Init later writes into the
                // iframe document.
                string text = this.Text;

                // Controls whether key and submit handlers are attached and whether design mode
                // stays on after Init; with true, both apply.
                bool update = true;
                // Browser flags from DomLib select per-browser sizes, style tweaks and event
                // wiring throughout Render.
                bool IE = DomLib.IsIE;
                bool Gecko = DomLib.IsGecko;
                bool Opera = DomLib.IsOpera;
                bool Safari = DomLib.IsSafari;


                StringBuilder sb = new StringBuilder();

                // Javascript

                sb.Append("<script type=\"text/javascript\" src=\"");
                // Both script files are referenced ahead of the markup and the inline script that
                // call functions such as el, imsrc and rtb_Execute.
                sb.Append(root);
                sb.Append("domLib.js\"></script>");
                sb.Append("<script type=\"text/javascript\" src=\"");
                sb.Append(root);
                sb.Append("DravaTor.js\"></script>");

                // Table1

                sb.Append("<table id=\"");
                // The "_Table1" id lets the HTML-mode checkbox hide the toolbar through rows[0] of
                // this table.
                sb.Append(base.ClientID);
                sb.Append("_Table1\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\">");

                sb.Append("<tr>");

// Font

                // Font > Font

                sb.Append("<td>");

                sb.Append("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\">");

                sb.Append("<tr>");

                sb.Append("<td style=\"padding-right:2px\">");

                // DropDownList1

                // Begin

                sb.Append("<select id=\"");
                // The "_ddl" id is registered in rtb.ToolbarItems with the 'fontname' command.
                sb.Append(base.ClientID);
                sb.Append("_ddl\" onchange=\"");

                // Produces rtb_Execute('<iframe id>', 'fontname', ddl_SelectedItem_Value(this));
                // the third argument goes in as a script expression, not a quoted string.
                sb.Append(Execute(this.ClientID_ContentWindow, "fontname", "ddl_SelectedItem_Value(this)"));

                sb.Append("\" style=\"width:130px; font-family:Verdana,Arial,Helvetica; font-size:10px; margin-top:1px; margin-bottom:1px;");

                // Non-IE browsers get extra top padding and a fixed 18px height for the select.
                if (Gecko || Opera || Safari)
                    sb.Append(" padding-top:1px; height:18px;");

                sb.Append("\">");

                // Items

                sb.Append("<option value=\"Verdana\">-</option>");
                sb.Append("<option value=\"Arial\">Arial</option>");
                sb.Append("<option value=\"Arial Black\">Arial Black</option>");
                sb.Append("<option value=\"Comic Sans MS\">Comic Sans MS</option>");
                sb.Append("<option value=\"Courier New\">Courier New</option>");
                sb.Append("<option value=\"Georgia\">Georgia</option>");
                sb.Append("<option value=\"Impact\">Impact</option>");
                sb.Append("<option value=\"Lucida Console\">Lucida Console</option>");
                sb.Append("<option value=\"Symbol\">Symbol</option>");
                sb.Append("<option value=\"Tahoma\">Tahoma</option>");
                sb.Append("<option value=\"Times New Roman\">Times New Roman</option>");
                sb.Append("<option value=\"Trebuchet MS\">Trebuchet MS</option>");
                sb.Append("<option value=\"Verdana\">Verdana</option>");

                // End

                sb.Append("</select>");



                sb.Append("</td>");

                sb.Append("<td style=\"padding-right:2px\">");

                // DropDownList2

                // Begin

                sb.Append("<select id=\"");
                sb.Append(base.ClientID);
                // The "_ddl2" id is registered in rtb.ToolbarItems with 'fontsize'; option values
                // run from 0 for "-" to 6.
                sb.Append("_ddl2\" onchange=\"");

                sb.Append(Execute(this.ClientID_ContentWindow, "fontsize", "ddl_SelectedItem_Value(this)"));

                sb.Append("\" style=\"width:40px; font-family:Verdana,Arial,Helvetica; font-size:10px; margin-top:1px; margin-bottom:1px;");

                if (Gecko || Opera || Safari)
                    sb.Append(" padding-top:1px; height:18px;");

                sb.Append("\">");

                // Items

                sb.Append("<option value=\"0\">-</option>");
                sb.Append("<option value=\"1\">1</option>");
                sb.Append("<option value=\"2\">2</option>");
                sb.Append("<option value=\"3\">3</option>");
                sb.Append("<option value=\"4\">4</option>");
                sb.Append("<option value=\"5\">5</option>");
                sb.Append("<option value=\"6\">6</option>");

                // End

                sb.Append("</select>");




                sb.Append("</td>");

                // Tooltips and labels below are looked up by key in this dictionary built for the
                // current language code.
                NETGeniumDictionary dic = new NETGeniumDictionary(lang);

// Styles

                // Styles > Styles

                sb.Append("<td>");


                sb.Append("<img src=\"");
                sb.Append(root);
                // A 5x22 separator image between button groups; the same markup repeats before
                // each group.
                sb.Append("Images/RichTextBox/Separator.gif\" width=\"5\" height=\"22\" alt=\"\">");

                sb.Append("</td>");

                sb.Append("<td>");
                // Toggle buttons (bold, italic, underline, the justify and list buttons,
                // superscript, subscript, strikethrough) pick their image from this.checked on
                // mouseout and use imsrc2 on mouseup. Their ids, such as base id + "_b", are
                // listed in rtb.ToolbarItems.
                im(sb, "Bold", "b", root, " onmouseout=\"imsrc(this, this.checked ? im52 : im50);\" onmouseover=\"imsrc(this, im51);\" onmouseup=\"imsrc2(this, im51);\" onmousedown=\"imsrc(this, im52);\"", Execute("bold"), dic["Bold"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "Italic", "i", root, " onmouseout=\"imsrc(this, this.checked ? im55 : im53);\" onmouseover=\"imsrc(this, im54);\" onmouseup=\"imsrc2(this, im54);\" onmousedown=\"imsrc(this, im55);\"", Execute("italic"), dic["Italic"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "Underline", "u", root, " onmouseout=\"imsrc(this, this.checked ? im58 : im56);\" onmouseover=\"imsrc(this, im57);\" onmouseup=\"imsrc2(this, im57);\" onmousedown=\"imsrc(this, im58);\"", Execute("underline"), dic["Underline"]);
                sb.Append("</td>");

// Indenting

                // Indenting > Indenting

                sb.Append("<td>");


                sb.Append("<img src=\"");
                sb.Append(root);
                sb.Append("Images/RichTextBox/Separator.gif\" width=\"5\" height=\"22\" alt=\"\">");

                sb.Append("</td>");

                sb.Append("<td>");
                // The three justify buttons follow the toggle pattern, ids "_lj", "_cj" and "_rj".
                im(sb, "LeftJustify", "lj", root, " onmouseout=\"imsrc(this, this.checked ? im61 : im59);\" onmouseover=\"imsrc(this, im60);\" onmouseup=\"imsrc2(this, im60);\" onmousedown=\"imsrc(this, im61);\"", Execute("justifyleft"), dic["LeftJustify"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "CenterJustify", "cj", root, " onmouseout=\"imsrc(this, this.checked ? im64 : im62);\" onmouseover=\"imsrc(this, im63);\" onmouseup=\"imsrc2(this, im63);\" onmousedown=\"imsrc(this, im64);\"", Execute("justifycenter"), dic["CenterJustify"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "RightJustify", "rj", root, " onmouseout=\"imsrc(this, this.checked ? im67 : im65);\" onmouseover=\"imsrc(this, im66);\" onmouseup=\"imsrc2(this, im66);\" onmousedown=\"imsrc(this, im67);\"", Execute("justifyright"), dic["RightJustify"]);
                sb.Append("</td>");


                sb.Append("<td>");


                sb.Append("<img src=\"");
                sb.Append(root);
                sb.Append("Images/RichTextBox/Separator.gif\" width=\"5\" height=\"22\" alt=\"\">");

                sb.Append("</td>");

                sb.Append("<td>");
                // The numbered and bullet list buttons also toggle, and are listed in ToolbarItems
                // as "_nl" and "_bl".
                im(sb, "NumberedList", "nl", root, " onmouseout=\"imsrc(this, this.checked ? im70 : im68);\" onmouseover=\"imsrc(this, im69);\" onmouseup=\"imsrc2(this, im69);\" onmousedown=\"imsrc(this, im70);\"", Execute("insertorderedlist"), dic["NumberedList"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "BulletList", "bl", root, " onmouseout=\"imsrc(this, this.checked ? im73 : im71);\" onmouseover=\"imsrc(this, im72);\" onmouseup=\"imsrc2(this, im72);\" onmousedown=\"imsrc(this, im73);\"", Execute("insertunorderedlist"), dic["BulletList"]);
                sb.Append("</td>");


                sb.Append("<td>");
                // Outdent and Indent are one-shot buttons: plain imsrc on every mouse event, and
                // no ToolbarItems entry.
                im(sb, "Outdent", "o", root, " onmouseout=\"imsrc(this, im74);\" onmouseover=\"imsrc(this, im75);\" onmouseup=\"imsrc(this, im75);\" onmousedown=\"imsrc(this, im76);\"", Execute("outdent"), dic["Outdent"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "Indent", "id", root, " onmouseout=\"imsrc(this, im77);\" onmouseover=\"imsrc(this, im78);\" onmouseup=\"imsrc(this, im78);\" onmousedown=\"imsrc(this, im79);\"", Execute("indent"), dic["Indent"]);
                sb.Append("</td>");

// Color

                // Color > Color

                sb.Append("<td>");


                sb.Append("<img src=\"");
                sb.Append(root);
                sb.Append("Images/RichTextBox/Separator.gif\" width=\"5\" height=\"22\" alt=\"\">");

                sb.Append("</td>");

                sb.Append("<td>");
                // rootScript is JS-encoded and then attribute-encoded, because it sits in a JS
                // string inside an onclick attribute. The "&amp;" decodes to "&" in the URL.
                im(sb, "BackColor", "bc", root, " onmouseout=\"imsrc(this, im80);\" onmouseover=\"imsrc(this, im81);\" onmouseup=\"imsrc(this, im81);\" onmousedown=\"imsrc(this, im82);\"", "jsOpen('" + HttpUtility.HtmlAttributeEncode(rootScript) + "ColorPicker.aspx?lbl=" + ClientID_ContentWindow + "&amp;command=backcolor');", dic["BackgroundColour"]);
                sb.Append("</td>");

                sb.Append("<td>");
                // Same colour-picker call as BackColor; only the command parameter and tooltip
                // differ.
                im(sb, "ForeColor", "fc", root, " onmouseout=\"imsrc(this, im83);\" onmouseover=\"imsrc(this, im84);\" onmouseup=\"imsrc(this, im84);\" onmousedown=\"imsrc(this, im85);\"", "jsOpen('" + HttpUtility.HtmlAttributeEncode(rootScript) + "ColorPicker.aspx?lbl=" + ClientID_ContentWindow + "&amp;command=forecolor');", dic["FontColour"]);
                sb.Append("</td>");

                sb.Append("</tr>");

                sb.Append("</table>");

// Insert

                // Insert > Insert

                sb.Append("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"margin-top:2px\">");

                sb.Append("<tr>");

                sb.Append("<td>");
                // IE runs the clipboard command directly; other browsers pass it with
                // SecurityError to Client.Try. Copy and Paste below follow the same rule.
                im(sb, "Cut", "c", root, " onmouseout=\"imsrc(this, im86);\" onmouseover=\"imsrc(this, im87);\" onmouseup=\"imsrc(this, im87);\" onmousedown=\"imsrc(this, im88);\"", (IE ? Execute("cut") : Client.Try(Execute("cut"), SecurityError)), dic["Cut"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "Copy", "co", root, " onmouseout=\"imsrc(this, im89);\" onmouseover=\"imsrc(this, im90);\" onmouseup=\"imsrc(this, im90);\" onmousedown=\"imsrc(this, im91);\"", (IE ? Execute("copy") : Client.Try(Execute("copy"), SecurityError)), dic["Copy"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "Paste", "p", root, " onmouseout=\"imsrc(this, im92);\" onmouseover=\"imsrc(this, im93);\" onmouseup=\"imsrc(this, im93);\" onmousedown=\"imsrc(this, im94);\"", (IE ? Execute("paste") : Client.Try(Execute("paste"), SecurityError)), dic["Paste"]);
                sb.Append("</td>");

                

                sb.Append("<td>");


                sb.Append("<img src=\"");
                sb.Append(root);
                sb.Append("Images/RichTextBox/Separator.gif\" width=\"5\" height=\"22\" alt=\"\">");

                sb.Append("</td>");

                sb.Append("<td>");
                // A one-shot button that inserts a horizontal rule at the cursor.
                im(sb, "InsertRule", "r", root, " onmouseout=\"imsrc(this, im95);\" onmouseover=\"imsrc(this, im96);\" onmouseup=\"imsrc(this, im96);\" onmousedown=\"imsrc(this, im97);\"", Execute("inserthorizontalrule"), dic["InsertRule"]);
                sb.Append("</td>");

                sb.Append("<td>");
                // The date comes from the browser clock and locale at click time, not from the
                // server.
                im(sb, "InsertDate", "d", root, " onmouseout=\"imsrc(this, im98);\" onmouseover=\"imsrc(this, im99);\" onmouseup=\"imsrc(this, im99);\" onmousedown=\"imsrc(this, im100);\"", "rtb_Insert(el('" + this.ClientID_ContentWindow + "'), new Date().toLocaleDateString());", dic["InsertCurrentDate"]);
                sb.Append("</td>");

                sb.Append("<td>");
                // Same as the date button, but inserts toLocaleTimeString().
                im(sb, "InsertTime", "t", root, " onmouseout=\"imsrc(this, im101);\" onmouseover=\"imsrc(this, im102);\" onmouseup=\"imsrc(this, im102);\" onmousedown=\"imsrc(this, im103);\"", "rtb_Insert(el('" + this.ClientID_ContentWindow + "'), new Date().toLocaleTimeString());", dic["InsertCurrentTime"]);
                sb.Append("</td>");


                sb.Append("<td>");


                sb.Append("<img src=\"");
                sb.Append(root);
                sb.Append("Images/RichTextBox/Separator.gif\" width=\"5\" height=\"22\" alt=\"\">");

                sb.Append("</td>");

                sb.Append("<td>");
                // Superscript, subscript and strikethrough are toggles listed in ToolbarItems as
                // "_s", "_su" and "_st".
                im(sb, "Superscript", "s", root, " onmouseout=\"imsrc(this, this.checked ? im115 : im113);\" onmouseover=\"imsrc(this, im114);\" onmouseup=\"imsrc2(this, im114);\" onmousedown=\"imsrc(this, im115);\"", Execute("superscript"), dic["Superscript"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "Subscript", "su", root, " onmouseout=\"imsrc(this, this.checked ? im118 : im116);\" onmouseover=\"imsrc(this, im117);\" onmouseup=\"imsrc2(this, im117);\" onmousedown=\"imsrc(this, im118);\"", Execute("subscript"), dic["Subscript"]);
                sb.Append("</td>");

                sb.Append("<td>");
                im(sb, "StrikeThrough", "st", root, " onmouseout=\"imsrc(this, this.checked ? im121 : im119);\" onmouseover=\"imsrc(this, im120);\" onmouseup=\"imsrc2(this, im120);\" onmousedown=\"imsrc(this, im121);\"", Execute("strikethrough"), dic["Strikethrough"]);
                sb.Append("</td>");


                sb.Append("<td>");


                sb.Append("<img src=\"");
                sb.Append(root);
                sb.Append("Images/RichTextBox/Separator.gif\" width=\"5\" height=\"22\" alt=\"\">");

                sb.Append("</td>");

                sb.Append("<td>");
                // A one-shot button with no ToolbarItems entry.
                im(sb, "RemoveFormatting", "rf", root, " onmouseout=\"imsrc(this, im122);\" onmouseover=\"imsrc(this, im123);\" onmouseup=\"imsrc(this, im123);\" onmousedown=\"imsrc(this, im124);\"", Execute("removeformat"), dic["RemoveFormatting"]);
                sb.Append("</td>");


                sb.Append("</tr>");

                sb.Append("</table>");

                sb.Append("</td>");

                sb.Append("</tr>");

// HTML

                sb.Append("<tr>");

                sb.Append("<td style=\"padding-top:2px\">");

                // Only Unit.Value is used, so the unit type is ignored and fractions are cut:
                // 500.7px gives 500, 80% gives 80 and then 470, and 300px gives 470.
                int width = (this.Width.Value > MinWidth ? (int)this.Width.Value : MinWidth);
                int height = (this.Height.Value > MinHeight ? (int)this.Height.Value : MinHeight);


                // TextBox1

                sb.Append("<iframe id=\"");
                // The iframe is the WYSIWYG surface; Init turns on designMode in its document.
                sb.Append(this.ClientID_ContentWindow);
                sb.Append("\"");

                // A tabindex attribute is emitted only for a nonzero TabIndex.
                if (this.TabIndex != 0)
                {
                    sb.Append(" tabindex=\"");
                    sb.Append(this.TabIndex);
                    sb.Append("\"");
                }

                sb.Append(" style=\"font-family:Verdana,Arial,Helvetica; font-size:");
                sb.Append(Gecko || Safari ? "10px" : "xx-small");
                sb.Append("; border:#7f9db9 1px solid; padding:2px; background-color:white;\" frameBorder=\"0\" width=\"");
                // The iframe is 2px narrower on IE and 6px narrower elsewhere. With the 470
                // minimum that gives 468 or 464; the height rule below is the same.
                sb.Append(width - (IE ? 2 : 6));
                sb.Append("\" height=\"");
                sb.Append(height - (IE ? 2 : 6));
                // Empty-looking editor content is cleared, so the posted text is "". Inside this
                // attribute "&amp;nbsp;" decodes to "&nbsp;" before the script runs.
                sb.Append("\" onblur=\"var s = this.contentWindow.document.body.innerHTML; if (s == '<p>&amp;nbsp;</p>' || s == '<P>&amp;nbsp;</P>' || s == '<br>' || s == '<BR>') this.contentWindow.document.body.innerHTML = s = ''; this.ownerDocument.getElementById('");
                // The cleaned HTML is copied into the hidden "_tb" input, which is the field
                // posted back for Text.
                sb.Append(this.ClientID);
                sb.Append("').value = s;\"></iframe>");

                // TextBox2

                sb.Append("<textarea id=\"");
                sb.Append(base.ClientID);
                sb.Append("_ta\" rows=\"0\" cols=\"0\" style=\"font-family:Verdana,Arial,Helvetica; font-size:");
                sb.Append(Gecko || Safari ? "10px" : "xx-small");
                sb.Append("; border: #7f9db9 1px solid; padding: 2px; width: ");
                sb.Append(width);
                sb.Append("px; height: ");
                sb.Append(height);
                sb.Append("px; display: none;");

                // IE and Gecko shift the textarea up 1px and pull up the following row by 2px or
                // 1px respectively.
                if (IE || Gecko)
                {
                    sb.Append(" position:relative; top: -1px; margin-bottom: ");
                    sb.Append(IE ? -2 : -1);
                    sb.Append("px;");
                }

                sb.Append("\" onblur=\"el('");
                sb.Append(this.ClientID);
                // Blur copies the textarea into the hidden "_tb" input. Tab (keyCode 9) inserts
                // four spaces through ta_Insert and returns false, so focus stays in the textarea.
                sb.Append("').value = this.value;\" onkeydown=\"if (event.keyCode == 9) { ta_Insert(this, '    '); return false; }\"></textarea>");

                sb.Append("<input type=\"hidden\" name=\"");
                sb.Append(base.ClientID);
                sb.Append("_dir\" value=\"");
                // root is already attribute-encoded, and the browser decodes it before posting, so
                // RootDirectory receives the plain directory string.
                sb.Append(root.Replace("\"", "&quot;"));
                sb.Append("\">");
                sb.Append("<input type=\"hidden\" name=\"");
                sb.Append(base.ClientID);
                sb.Append("_language\" value=\"");
                // Posted back and parsed by the Language getter on the next request.
                sb.Append(lang.Replace("\"", "&quot;"));
                sb.Append("\">");
                sb.Append("<input type=\"hidden\" name=\"");
                sb.Append(this.ClientID);
                sb.Append("\" id=\"");
                sb.Append(this.ClientID);
                sb.Append("\" value=\"");
                // Only & and " are escaped. For example, a "b" & c becomes a &quot;b&quot; &amp;
                // c, which is enough inside a double-quoted attribute.
                sb.Append(text.Replace("&", "&amp;").Replace("\"", "&quot;"));
                // If the hidden value changes, onchange pushes it into the textarea when HTML mode
                // is on and into the iframe body otherwise.
                sb.Append("\" onchange=\"if (el('");
                sb.Append(base.ClientID);
                sb.Append("_chb').checked) el('");
                sb.Append(base.ClientID);
                sb.Append("_ta').value = this.value; else el('");
                sb.Append(this.ClientID_ContentWindow);
                sb.Append("').contentWindow.document.body.innerHTML = this.value;\">");

                sb.Append("</td>");

                sb.Append("</tr>");

// Bottom

                sb.Append("<tr>");

                sb.Append("<td>");

                sb.Append("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" width=\"100%\">");

                sb.Append("<tr>");

                // Checking the box hides the toolbar row and the plain-text button, copies the
                // iframe HTML into the textarea and shows the textarea. Unchecking reverses this,
                // writing the textarea back into the iframe.
                sb.Append("<td><span style=\"position:relative; left:-4px;\"><input type=\"checkbox\" id=\"");
                sb.Append(base.ClientID);
                sb.Append("_chb\" onclick=\"var rtb = el('");
                sb.Append(this.ClientID_ContentWindow);
                sb.Append("'), ta = el('");
                sb.Append(base.ClientID);
                sb.Append("_ta'); if (this.checked) { el('");
                sb.Append(base.ClientID);
                sb.Append("_Table1').rows[0].style.visibility = el('");
                sb.Append(base.ClientID);
                sb.Append("_bt').style.visibility = 'hidden'; ta.value = rtb.contentWindow.document.body.innerHTML; rtb.style.display = 'none'; ta.style.display = ''; ta.focus(); } else { el('");
                sb.Append(base.ClientID);
                sb.Append("_Table1').rows[0].style.visibility = el('");
                sb.Append(base.ClientID);
                sb.Append("_bt').style.visibility = 'visible'; ta.style.display = 'none'; rtb.style.display = ''; rtb.contentWindow.document.body.innerHTML = ta.value; rtb.contentWindow.focus(); }\"><label for=\"");
                sb.Append(base.ClientID);
                sb.Append("_chb\" style=\"font-family:Verdana,Arial,Helvetica; font-size:10px; color:#333333;\">");
                sb.Append(dic["HtmlMode"]);
                sb.Append("</label></span></td>");

                // The plain-text button replaces the iframe body with the result of innerText2 on
                // it, writes the same value into the hidden input and sets rtb.Update.
                sb.Append("<td align=\"right\"><input type=\"button\" id=\"");
                sb.Append(base.ClientID);
                sb.Append("_bt\" style=\"font-family:'Microsoft Sans Serif'; font-size:11px; height:18px; margin-left:4px; border:#848a94 1px solid; margin-top:2px;");

                // An IE-only chroma filter keyed to #ece9d8 is added to the button style.
                if (IE)
                    sb.Append(" filter:progid:DXImageTransform.Microsoft.Chroma(color=#ece9d8);");

                if (Safari)
                    sb.Append(" margin-right:0px;");

                sb.Append("\" value=\"");
                sb.Append(dic["PlainText"]);
                sb.Append("\" onclick=\"var rtb = el('");
                sb.Append(this.ClientID_ContentWindow);
                sb.Append("'); rtb.contentWindow.document.body.innerHTML = el('");
                sb.Append(this.ClientID);
                sb.Append("').value = innerText2(rtb.contentWindow.document.body); rtb.contentWindow.focus(); rtb.Update = true;\"></td>");

                sb.Append("</tr>");

                sb.Append("</table>");

                sb.Append("</td>");

                sb.Append("</tr>");

                sb.Append("</table>");


                // JavaScript

                Client.JavaScript1(sb);

                // rtb_Images receives the script-encoded root so toolbar image paths resolve from
                // the same directory.
                sb.Append("rtb_Images('");
                sb.Append(rootScript);
                sb.Append("'); ");

                if (update)
                {
                    // On IE a named per-control keydown function wraps rtb_KeyDown for this
                    // iframe; Init attaches it to the document body.
                    if (IE)
                    {
                        sb.Append("function ");
                        sb.Append(base.ClientID);
                        sb.Append("_KeyDown(e) { return rtb_KeyDown('");
                        sb.Append(this.ClientID_ContentWindow);
                        sb.Append("', e); } ");
                    }
                }

                // Init is built per control. The code between Client.Try1 and Client.Try2b
                // configures the iframe, and the part between Try2b and Try3 schedules Init again
                // after 1000 ms.
                sb.Append("function ");
                sb.Append(base.ClientID);
                sb.Append("_Init() { ");

                Client.Try1(sb);

                sb.Append("var rtb = el('");
                sb.Append(this.ClientID_ContentWindow);
                // doc.writeOK marks the document as written, so a repeated Init does not rewrite
                // the hidden input's HTML into the iframe again.
                sb.Append("'), doc = rtb.contentWindow.document; doc.designMode = 'on'; if (doc.writeOK == null) { doc.open(); doc.write(el('");
                sb.Append(this.ClientID);
                sb.Append("').value); doc.close(); doc.writeOK = true; } ");
                // Body margins are zeroed through IE's margin properties or through style on other
                // browsers.
                sb.Append(IE ? "doc.body.leftMargin = doc.body.rightMargin = doc.body.topMargin = doc.body.bottomMargin = 0; " : "doc.body.style.marginLeft = doc.body.style.marginRight = doc.body.style.marginTop = doc.body.style.marginBottom = '0px'; ");
                sb.Append("doc.body.style.fontFamily = '");
                // Font.Names are joined with commas; for example, {"Arial", "Tahoma"} gives
                // 'Arial,Tahoma'. An empty list falls back to Verdana,Arial,Helvetica.
                sb.Append(this.Font.Names.Length != 0 ? String.Join(",", this.Font.Names) : "Verdana,Arial,Helvetica");
                sb.Append("'; ");
                sb.Append("doc.body.style.fontSize = '");
                sb.Append(!this.Font.Size.IsEmpty ? this.Font.Size.ToString() : (Gecko || Safari ? "10px" : "xx-small"));
                sb.Append("'; ");

                // If createStyleSheet exists, the editor CSS and link rule are added through it
                // and contentEditable is set from update. Otherwise a style element is added to
                // the head, creating the head if needed, and the CSS is imported through
                // insertRule.
                sb.Append("if (doc.createStyleSheet) { var css = doc.createStyleSheet('");
                sb.Append(rootScript);
                sb.Append("DravaTor.css'); css.addRule('a', 'text-decoration: underline; color: #0000ee;'); doc.body.contentEditable = '");
                sb.Append(update.ToString().ToLower());
                sb.Append("'; } else { var head = doc.getElementsByTagName('head')[0]; if (!head) { head = doc.createElement('head'); doc.firstChild.appendChild(head); } var ss = doc.createElement('style'); ss.setAttribute('type', 'text/css'); head.appendChild(ss); if (doc.styleSheets[0] != null) { doc.styleSheets[0].insertRule('@import url(\\'");
                sb.Append(rootScript);
                sb.Append("DravaTor.css\\');', 0); if (doc.styleSheets[0].addRule) doc.styleSheets[0].addRule('a', 'text-decoration: underline; color: #0000ee;'); else if (doc.styleSheets[0].insertRule) doc.styleSheets[0].insertRule('a { text-decoration: underline; color: #0000ee; }', doc.styleSheets[0].cssRules.length); } doc.execCommand('useCSS', false, true); ");

                // With update false, design mode is switched back off after setup.
                if (!update)
                    sb.Append("doc.designMode = 'off'; ");

                sb.Append("} ");

                // ToolbarItems pairs 13 toolbar elements with their command names: the two selects
                // and the eleven toggle buttons.
                sb.Append("rtb.UpdateHeight = false; rtb.Update = true; rtb.ToolbarItems = new Array(new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_ddl2'), 'fontsize'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_ddl'), 'fontname'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_b'), 'bold'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_i'), 'italic'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_u'), 'underline'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_lj'), 'justifyleft'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_cj'), 'justifycenter'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_rj'), 'justifyright'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_nl'), 'insertorderedlist'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_bl'), 'insertunorderedlist'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_s'), 'superscript'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_su'), 'subscript'), new Array(el('");
                sb.Append(base.ClientID);
                sb.Append("_st'), 'strikethrough')); ");

                if (update)
                {
                    if (IE)
                    {
                        // On IE, keyup and click inside the editor set rtb.Update, which the timer
                        // below checks.
                        sb.Append("attachEvent2(doc.body, 'keydown', ");
                        sb.Append(base.ClientID);
                        sb.Append("_KeyDown); doc.body.onkeyup = doc.body.onclick = function() { el('");
                        sb.Append(this.ClientID_ContentWindow);
                        sb.Append("').Update = true; }; ");
                    }
                    else
                    {
                        // On other browsers, a handler on the first form of the page runs the
                        // Update script on submit, so the latest content is posted even without a
                        // blur.
                        sb.Append("attachEvent2(document.forms[0], 'submit', function() { ");
                        sb.Append(Update(this.ClientID_ContentWindow, base.ClientID + "_ta", this.ClientID, base.ClientID + "_chb"));
                        sb.Append(" }); ");
                    }
                }

                // Every 1000 ms rtb_Update runs for this iframe. On IE it runs only when
                // rtb.Update is set; elsewhere it runs whenever HTML mode is off.
                sb.Append("setInterval(function() { var rtb = el('");
                sb.Append(this.ClientID_ContentWindow);
                sb.Append("'); if (");

                if (IE)
                    sb.Append("rtb.Update");
                else
                {
                    sb.Append("!el('");
                    sb.Append(base.ClientID + "_chb");
                    sb.Append("').checked");
                }

                sb.Append(") rtb_Update(rtb); }, 1000);");

                Client.Try2b(sb);

                sb.Append("setTimeout('");
                sb.Append(base.ClientID);
                sb.Append("_Init();', 1000);");

                Client.Try3(sb);

                sb.Append(" } ");

                sb.Append(base.ClientID);
                // Init is called once right after its definition; later runs come only from the
                // retry timeout.
                sb.Append("_Init();");

                Client.JavaScript2(sb);

                // Done

                output.Write(sb.ToString());

            }

        }


        /// <summary>
        /// Writes one 23x22 toolbar image. Its src is root + "Images/RichTextBox/" + id + ".gif"
        /// and its element id is base id + "_" + clientID; for example, "Bold" and "b" give
        /// Bold.gif and "&lt;base&gt;_b". onclick and title are inserted unescaped inside double
        /// quotes, so callers' scripts use single quotes.
        /// </summary>
        void im(StringBuilder sb, string id, string clientID, string root, string mouseevents, string onclick, string title)
        {

            sb.Append("<img src=\"");
            sb.Append(root);
            sb.Append("Images/RichTextBox/");
            sb.Append(id);
            sb.Append(".gif\" id=\"");
            sb.Append(base.ClientID);
            sb.Append("_");
            sb.Append(clientID);
            sb.Append("\" width=\"23\" height=\"22\"");
            sb.Append(mouseevents);
            sb.Append(" style=\"cursor:");
            sb.Append(DomLib.Hand);
            sb.Append("\"");
            sb.Append(" onclick=\"");
            sb.Append(onclick);
            sb.Append("\"");
            sb.Append(" alt=\"\" title=\"");
            sb.Append(title);
            sb.Append("\">");

        }


        /// <summary>
        /// Builds a client call such as rtb_Execute('X_lbl', 'bold'); from lbl and command. A
        /// non-null inputValue is appended as a third argument, verbatim as a script expression.
        /// </summary>
        public static string Execute(string lbl, string command, string inputValue)
        {

            StringBuilder sb = new StringBuilder();

            sb.Append("rtb_Execute('");
            sb.Append(lbl);
            sb.Append("', '");
            sb.Append(command);
            sb.Append("'");

            if (inputValue != null)
            {
                sb.Append(", ");
                sb.Append(inputValue);
            }

            sb.Append(");");

            return sb.ToString();

        }


        /// <summary>
        /// A shortcut that targets this control's iframe with no value argument.
        /// </summary>
        string Execute(string command)
        {

            return Execute(this.ClientID_ContentWindow, command, null);

        }


        /// <summary>
        /// Builds script that takes the textarea value when the checkbox is checked and the iframe
        /// body HTML otherwise. It empties the result when it is only an empty paragraph or a lone
        /// break, then stores it in the hidden input. The text runs inside a script block, so
        /// '&amp;nbsp;' stays literal here, unlike the attribute form used in the iframe onblur.
        /// </summary>
        public static string Update(string lbl, string ta, string tb, string chb)
        {

            StringBuilder sb = new StringBuilder();

            sb.Append("var s = el('");
            sb.Append(chb);
            sb.Append("').checked ? el('");
            sb.Append(ta);
            sb.Append("').value : el('");
            sb.Append(lbl);
            sb.Append("').contentWindow.document.body.innerHTML;");
            sb.Append(" if (s == '<p>&nbsp;</p>' || s == '<P>&nbsp;</P>' || s == '<br>' || s == '<BR>') s = ''; el('");
            sb.Append(tb);
            sb.Append("').value = s;");

            return sb.ToString();

        }

	}

}
