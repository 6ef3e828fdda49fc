/*
 * Turns stored attachment ids into web output. Info resolves an id into a filename, type and URL,
 * and copies the file into a folder named by the encrypted id under Config.RootPath\Files so it
 * can be served directly. Link, File, Image and Url wrap that result in HTML or return the bare
 * URL. Video builds embed markup, and Eval rewrites Download.aspx links inside HTML into direct
 * URLs. The public overloads first get the name and type through DravaTor.Attachment.Info with a
 * DbConnection, then call the internal methods.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using DravaTor;
using DravaTor.Web;

namespace DravaTor.Web
{
	public class Attachment
	{
		/// <summary>
		/// Returns null for id 0 or when no source file exists. Otherwise it returns three strings:
		/// filename, type and URL.
		/// </summary>
		internal static string[] Info(int id, string filename, string type)
		{
			if (id == 0)
				return null;

			// Requests from the local machine skip the copy and get a URL under Config.Web_NgRoot.
			if (HttpContext.Current != null && HttpContext.Current.Request.UserHostAddress == "127.0.0.1")
				return new string[3] { filename, type, Config.Web_NgRoot + DravaTor.Attachment.FileUrl(id, filename) };

			// The encrypted id becomes a folder name. '+', '\' and '/' are replaced by _1_, _2_
			// and _3_ so the value works both as a path segment and in a URL.
			string idStr = Security.Encrypt(id.ToString(), Security.key_File, Security.IV).Replace("+", "_1_").Replace("\\", "_2_").Replace("/", "_3_");
			string dir = Config.RootPath + "Files\\" + idStr + "\\";

			// When the copy exists, image copies are refreshed whenever the source was written
			// later. A failed refresh is ignored and the older copy is served.
			if (System.IO.File.Exists(dir + filename))
			{
				if (DravaTor.Attachment.IsImage(Path.GetExtension(filename)))
				{
					string ispath = Config.Web_NgRootPath;

					if (!ispath.EndsWith("\\"))
						ispath += "\\";

					string src = DravaTor.Attachment.FilePath(id, ispath, filename);

					if (System.IO.File.Exists(src) && System.IO.File.GetLastWriteTime(src) > System.IO.File.GetLastWriteTime(dir + filename))
						try { System.IO.File.Copy(src, dir + filename, true); } catch {}
				}
			}

			else
			{
				// When there is no copy yet, a missing source gives null. If creating the folder
				// or copying fails, the Web_NgRoot URL is returned instead of the Files URL.
				string ispath = Config.Web_NgRootPath;

				if (!ispath.EndsWith("\\"))
					ispath += "\\";

				string path = DravaTor.Attachment.FilePath(id, ispath, filename);

				if (!System.IO.File.Exists(path))
					return null;

				try
				{
					if (!Directory.Exists(dir))
						Directory.CreateDirectory(dir);

					System.IO.File.Copy(path, dir + filename);
				}

				catch { return new string[3] { filename, type, Config.Web_NgRoot + DravaTor.Attachment.FileUrl(id, filename) }; }
			}

			// The URL base depends on Web_IsapiRewrite4. UrlEncode turns spaces into '+', which is
			// replaced by %20, so 'my file.pdf' becomes 'my%20file.pdf'.
			return new string[3] {filename, type, (Config.Web_IsapiRewrite4 ? Config.Web_Root : Config.Dots2Root) + "Files/" + idStr + "/" + HttpUtility.UrlEncode(filename).Replace("+", "%20")};
		}

		/// <summary>
		/// Wraps html in a link to Download.aspx, whose query is the encrypted 'id;filename'. For
		/// id 0, html is returned unchanged.
		/// </summary>
		internal static string Link(int id, string filename, string html)
		{
			if (id == 0)
				return html;

			StringBuilder sb = new StringBuilder();

			string ext = Path.GetExtension(filename).ToLower();
			string download_url = Security.Encrypt(id + ";" + filename, Security.key_File, Security.IV);
			// Images and other files keep the Download.aspx href, but a click opens
			// DownloadImage.aspx or DownloadFile.aspx in a small popup offset 50 pixels from the
			// window. Returning false stops the normal navigation. Only the image popup is
			// resizable. .htm and .html files open Download.aspx in a new window.
			if (DravaTor.Attachment.IsImage(ext))
			{
				sb.Append("<a href=\"");
				sb.Append(Config.Web_NgRoot);
				sb.Append("Download.aspx?");
				sb.Append(download_url);
				sb.Append("\" onclick=\"window.open('");
				sb.Append(Config.Web_NgRoot);
				sb.Append("DownloadImage.aspx?");
				sb.Append(download_url);
				sb.Append("', '', (navigator.userAgent.toLowerCase().indexOf('gecko/') != -1 ? 'left = ' + (window.top.screenX + 50) + ', top = ' + (window.top.screenY + 50) : 'left = ' + (window.top.screenLeft + 50) + ', top = ' + (window.top.screenTop + 11)) + ', width = 300, height = 100, status = no, resizable = yes').focus(); return false;\">");
				sb.Append(html);
				sb.Append("</a>");
			}
			else if (ext == ".htm" || ext == ".html")
			{
				sb.Append("<a href=\"");
				sb.Append(Config.Web_NgRoot);
				sb.Append("Download.aspx?");
				sb.Append(download_url);
				sb.Append("\" target=\"_blank\">");
				sb.Append(html);
				sb.Append("</a>");
			}
			else
			{
				sb.Append("<a href=\"");
				sb.Append(Config.Web_NgRoot);
				sb.Append("Download.aspx?");
				sb.Append(download_url);
				sb.Append("\" onclick=\"window.open('");
				sb.Append(Config.Web_NgRoot);
				sb.Append("DownloadFile.aspx?");
				sb.Append(download_url);
				sb.Append("', '', (navigator.userAgent.toLowerCase().indexOf('gecko/') != -1 ? 'left = ' + (window.top.screenX + 50) + ', top = ' + (window.top.screenY + 50) : 'left = ' + (window.top.screenLeft + 50) + ', top = ' + (window.top.screenTop + 11)) + ', width = 300, height = 100, status = no').focus(); return false;\">");
				sb.Append(html);
				sb.Append("</a>");
			}

			return sb.ToString();
		}

		public static string[] Info(int id, DbConnection conn)
		{
			string[] info = DravaTor.Attachment.Info(id, conn);
			if (info == null)
				return null;

			return Attachment.Info(id, info[0], info[1]);
		}

		public static string Link(int id, string html, DbConnection conn)
		{
			string[] info = DravaTor.Attachment.Info(id, conn);
			if (info == null)
				return html;

			return Attachment.Link(id, info[0], html);
		}

		/// <summary>
		/// File, Image and Url return an empty string whenever Info gives null, for example for an
		/// unknown id or a missing source file.
		/// </summary>
		public static string File(int id, DbConnection conn)
		{
			string[] info = Attachment.Info(id, conn);
			if (info == null)
				return "";

			StringBuilder sb = new StringBuilder();
			sb.Append("<a href=\"");
			sb.Append(info[2]);
			sb.Append("\">");
			sb.Append(info[0]);
			sb.Append("</a>");

			return sb.ToString();
		}

		public static string Image(int id, DbConnection conn)
		{
			string[] info = Attachment.Info(id, conn);
			if (info == null)
				return "";

			StringBuilder sb = new StringBuilder();
			sb.Append("<img src=\"");
			sb.Append(info[2]);
			sb.Append("\" alt=\"");
			sb.Append(info[0]);
			sb.Append("\" border=\"0\">");

			return sb.ToString();
		}

		public static string Url(int id, DbConnection conn)
		{
			string[] info = Attachment.Info(id, conn);
			if (info == null)
				return "";

			return info[2];
		}

		/// <summary>
		/// A filename containing 'youtube' and '?v=' gives an iframe. 'youtube' without '?v=' gives
		/// the encoded filename as text. Anything else gives an object with an inner embed. Width
		/// and height are written unencoded, an empty string leaves the attribute out, and both
		/// must be non-null because ToString is called on them.
		/// </summary>
		public static string Video(string filename, string url, object width, object height, Arguments args)
		{
			StringBuilder sb = new StringBuilder();

			if (filename.IndexOf("youtube") != -1)
			{
				int index = filename.IndexOf("?v=");

				if (index != -1)
				{
					sb.Append("<iframe title=\"YouTube video player\"");

					if (width.ToString().Length != 0)
					{
						sb.Append(" width=\"");
						sb.Append(width);
						sb.Append("\"");
					}

					if (height.ToString().Length != 0)
					{
						sb.Append(" height=\"");
						sb.Append(height);
						sb.Append("\"");
					}

					sb.Append(" src=\"http://www.youtube.com/embed/");
					// Everything after '?v=' becomes the embed path, so 'watch?v=abc' gives
					// .../embed/abc?wmode=transparent.
					sb.Append(HttpUtility.HtmlAttributeEncode(filename.Substring(index + 3))); 
					sb.Append("?wmode=transparent\" frameborder=\"0\" allowfullscreen");

					// Each extra argument except width and height becomes an attribute. Its value
					// is encoded; its name is written as given.
					if (args != null)
						foreach (Argument attr in args)
							if (attr.Name != "width" && attr.Name != "height")
							{
								sb.Append(" ");
								sb.Append(attr.Name);
								sb.Append("=\"");
								sb.Append(HttpUtility.HtmlAttributeEncode(attr.Value));
								sb.Append("\"");
							}

					sb.Append("></iframe>");
				}
				else
					sb.Append(HttpUtility.HtmlEncode(filename));
			}

			else
			{
				sb.Append("<object");

				if (width.ToString().Length != 0)
				{
					sb.Append(" width=\"");
					sb.Append(width);
					sb.Append("\"");
				}

				if (height.ToString().Length != 0)
				{
					sb.Append(" height=\"");
					sb.Append(height);
					sb.Append("\"");
				}

				sb.Append(">");

				string ext = null;

				// If GetExtension throws on a malformed name, ext stays null and the media player
				// branch is used.
				try { ext = Path.GetExtension(filename).ToLower(); } catch {}

				if (ext == ".swf")
				{
					sb.Append("<param name=\"movie\" value=\"");
					sb.Append(HttpUtility.HtmlAttributeEncode(url));
					sb.Append("\"></param>");
					sb.Append("<param name=\"play\" value=\"true\"></param>");
					sb.Append("<param name=\"quality\" value=\"best\"></param>");
					sb.Append("<param name=\"allowscriptaccess\" value=\"always\"></param>");
					sb.Append("<param name=\"allowfullscreen\" value=\"true\"></param>");

					sb.Append("<embed src=\"");
					sb.Append(HttpUtility.HtmlAttributeEncode(url));
					sb.Append("\" type=\"application/x-shockwave-flash\" quality=\"best\" allowscriptaccess=\"always\" allowfullscreen=\"true\"");
				}
			
				else
				{
					sb.Append("<param name=\"filename\" value=\"");
					sb.Append(HttpUtility.HtmlAttributeEncode(url));
					sb.Append("\"></param>");
					sb.Append("<param name=\"autostart\" value=\"true\"></param>");

					sb.Append("<embed src=\"");
					sb.Append(HttpUtility.HtmlAttributeEncode(url));
					sb.Append("\" type=\"application/x-mplayer2\"");
				}

				// The inner embed repeats the size attributes of the outer object.
				if (width.ToString().Length != 0)
				{
					sb.Append(" width=\"");
					sb.Append(width);
					sb.Append("\"");
				}

				if (height.ToString().Length != 0)
				{
					sb.Append(" height=\"");
					sb.Append(height);
					sb.Append("\"");
				}

				sb.Append("></embed></object>");
			}

			return sb.ToString();
		}

		public static string Video(string filename, string url, object width, object height)
		{
			return Attachment.Video(filename, url, width, height, null);
		}

		/// <summary>
		/// Scans for each 'Download.aspx?' followed by a token up to the next double quote. The
		/// token is decrypted, the part before ';' is parsed as the id, and the text from
		/// 'Download.aspx?' up to the quote is replaced by the URL from Info.
		/// </summary>
		public static string Eval(string value, DbConnection conn)
		{
			int i = 0;
			while (i < value.Length && (i = value.IndexOf("Download.aspx?", i)) != -1)
			{
				int j;

				if ((j = value.IndexOf('"', i + 1)) != -1)
				{
					try
					{
						string filename = Security.Decrypt(value.Substring(i + "Download.aspx?".Length, j - i - "Download.aspx?".Length), Security.key_File, Security.IV);
						string[] info = Attachment.Info(Parser.ToInt32(filename.Split(new char[]{';'})[0]), conn);
						value = value.Substring(0, i) + info[2] + value.Substring(j);
						// Sets i to the last character of the inserted URL, so the i++ below
						// resumes right after it. On any failure, such as a bad token or a null
						// info, the link stays as it is and scanning moves on by one character.
						i += info[2].Length - 1;
					}
					catch {}
				}

				i++;
			}

			return value;
		}
	}
}
