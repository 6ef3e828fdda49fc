using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web;

namespace DravaTor
{
	/// <summary>
	/// A stored file: its row in table sfiles (filename, type) and its copy under
	/// NgRootPath\Files\id\filename.
	/// </summary>
	public class Attachment
	{
		/// <summary>
		/// {filename, type} of the file, or null when there is no such row.
		/// </summary>
		public static string[] Info(int id, DbConnection conn)
		{
			if (id == 0) return null;
			DataTable table = Data.Get("SELECT filename, type FROM sfiles WHERE id = " + id, conn);
			string[] info = table.Rows.Count == 0 ? null : new string[2] { Parser.ToString(table.Rows[0][0]), Parser.ToString(table.Rows[0][1]) };
			table.Dispose();
			return info;
		}

		public static string FileUrl(int id, string filename)
		{
			return "Files/" + id + "/" + HttpUtility.UrlEncode(filename).Replace("+", "%20");
		}

		public static string FilePath(int id, string ngRootPath, string filename)
		{
			return ngRootPath + "Files\\" + id + "\\" + filename;
		}

		public static bool IsImage(string extension)
		{
			switch (Parser.ToString(extension).ToLower()) {
				case ".jpg": case ".jpeg": case ".gif": case ".png": case ".bmp": return true;
				default: return false;
			}
		}

		public static Size ImageSize(int id, string ngRootPath, DbConnection conn)
		{
			string[] info = Info(id, conn);
			if (info == null) return Size.Empty;
			if (!ngRootPath.EndsWith("\\")) ngRootPath += "\\";
			using (Image image = Image.FromFile(FilePath(id, ngRootPath, info[0]).Replace('\\', Path.DirectorySeparatorChar))) {
				return image.Size;
			}
		}
	}
}
