using System;
using System.Web;
using System.Text;

namespace DravaTor.Web
{
	/// <summary>Pro vygenerování jednotlivých kódù pro hlídání návštìvnosti, jako napø. Google Analytics.</summary>
	public class TrackingCodes
	{
		/// <summary>Vrací kód s elementem MetaName ("google-site-verification"), který slouží k ovìøení vlastnictví domény v Google správì.</summary>
		/// <param name="content">hashovaný string poskytnutý Googlem pro ovìøení</param>
		public static string GoogleSiteVerification(string content)
		{
			StringBuilder sb = new StringBuilder();
			// Starts with a new line and two tabs so the tag sits on its own indented line in the
			// page head.
			sb.Append("\r\n\t\t<meta name=\"google-site-verification\" content=\"");
			sb.Append(content);
			sb.Append("\">");
			return sb.ToString();
		}

		/// <summary>Vrací kód pro hlídání návštìvnosti pomocí Google Analytics.</summary>
		/// <param name="accountNumber">variabilní parametr s èísly úètù ve tvaru UA-123456-1</param>
		public static string GoogleAnalytics(params string[] accountNumber)
		{
			StringBuilder sb = new StringBuilder();

			// For a local request nothing is appended and the method returns an empty string.
			if (HttpContext.Current.Request.UserHostAddress != "127.0.0.1")
			{
				Client.JavaScript1(sb);
				// The loader picks the ssl host for pages served over https and the www host
				// otherwise.
				sb.Append("var gaJsHost = ((\"https:\" == document.location.protocol) ? \"https://ssl.\" : \"http://www.\"); document.write(unescape(\"%3Cscript src='\" + gaJsHost + \"google-analytics.com/ga.js' type='text/javascript'%3E%3C/script%3E\"));");
				Client.JavaScript2(sb);
				Client.JavaScript1(sb);
				// Each account gets its own tracker variable: the first is pageTracker, later ones
				// pageTracker_1, pageTracker_2 and so on. With ("UA-1-1", "2-1") the output holds
				// two trackers, for UA-1-1 and UA-2-1. An empty list still emits an empty script
				// block.
				for (int i = 0; i < accountNumber.Length; i++)
				{
					if (i != 0) sb.Append(" ");
					sb.Append("var pageTracker");
					if (i > 0)
					{
						sb.Append("_");
						sb.Append(i);
					}
					sb.Append(" = _gat._getTracker(\"UA-");
					// The UA- prefix is stripped when present and written back, so ids work with
					// or without it.
					sb.Append(accountNumber[i].StartsWith("UA-") ? accountNumber[i].Substring(3) : accountNumber[i]);
					sb.Append("\"); pageTracker");
					if (i > 0)
					{
						sb.Append("_");
						sb.Append(i);
					}
					sb.Append("._trackPageview();");
				}
				Client.JavaScript2(sb);
			}

			return sb.ToString();
		}

		/// <summary>Vrací kód pro sledování konverze Google Adwords.</summary>
		/// <param name="conversionId">èíslo konverze, které poskytne Google.com</param>
		/// <param name="language">kód jazyka – pro èeštinu "cs"</param>
		/// <param name="label">štítek, který poskytne Google.com</param>
		public static string GoogleAdwords(long conversionId, string language, string label)
		{
			StringBuilder sb = new StringBuilder();
			// This comment is emitted even for local requests.
			sb.Append("<!-- Google Code for Conversion Page -->");

			if (HttpContext.Current.Request.UserHostAddress != "127.0.0.1")
			{
				sb.Append("<script language=\"JavaScript\" type=\"text/javascript\"><!-- ");
				sb.Append("var google_conversion_id = ");
				sb.Append(conversionId);
				sb.Append("; ");
				sb.Append("var google_conversion_language = '");
				sb.Append(language);
				sb.Append("'; var google_conversion_format = '1'; ");
				sb.Append("var google_conversion_color = 'ffffff'; ");
				sb.Append("var google_conversion_label = '");
				// The label goes through Client.Text inside the script string, but is URL-encoded
				// where it goes into the noscript image URL below.
				sb.Append(Client.Text(label));
				sb.Append("'; //--></script>");
				// The noscript image reports the same conversion id and label for visitors with
				// scripts disabled.
				sb.Append("<script language=\"JavaScript\" src=\"http://www.googleadservices.com/pagead/conversion.js\"></script>");
				sb.Append("<noscript>");
				sb.Append("<img height=\"1\" width=\"1\" border=\"0\" src=\"http://www.googleadservices.com/pagead/conversion/");
				sb.Append(conversionId);
				sb.Append("/?label=");
				sb.Append(HttpUtility.UrlEncode(label));
				sb.Append("&amp;script=0\"/>");
				sb.Append("</noscript>");
			}

			return sb.ToString();
		}

		/// <summary>Vrací kód pro sledování konverze Sklik.cz.</summary>
		public static string Sklik(string id, string format)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<!-- Měřicí kód Sklik.cz -->");

			if (HttpContext.Current.Request.UserHostAddress != "127.0.0.1")
			{
				// A fixed 113 by 14 iframe whose address embeds id and format as given.
				sb.Append("<iframe width=\"113\" height=\"14\" frameborder=\"0\" scrolling=\"no\" src=\"http://out.sklik.cz/c/");
				sb.Append(id);
				sb.Append("/c.html?format=");
				sb.Append(format);
				sb.Append("\"></iframe>");
			}

			return sb.ToString();
		}

		/// <summary>Vrací kód pro sledování návštìvnosti.</summary>
		public static string mYx(string code)
		{
			StringBuilder sb = new StringBuilder();

			if (HttpContext.Current.Request.UserHostAddress != "127.0.0.1")
			{
				// Two script blocks are needed. A browser runs scripts inserted by document.write
				// before the next script element, so the second block, which sets the code and
				// calls init, runs after both loaded scripts.
				Client.JavaScript1(sb);
				sb.Append("var myxHost = (('https:'==document.location.protocol)?'https://secure.myxheat.com':'http://myx.siteone.cz');");
				sb.Append("document.write(unescape(\"%3Cscript src='\" + myxHost + \"/js/swfobject.js' type='text/javascript'%3E%3C/script%3E\"));");
				sb.Append("document.write(unescape(\"%3Cscript src='\" + myxHost + \"/js/myx.js' type='text/javascript'%3E%3C/script%3E\"));");
				Client.JavaScript2(sb);
				sb.Append("<noscript><a href=\"http://www.myx.cz\">Heat maps</a></noscript>");
				Client.JavaScript1(sb);
				sb.Append("SiteOneMYX.code = '");
				sb.Append(code);
				sb.Append("';");
				sb.Append("SiteOneMYX.init();");
				Client.JavaScript2(sb);
			}
			
			return sb.ToString();
		}
	}
}
