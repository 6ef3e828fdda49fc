using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DravaTor.Web
{
	/// <summary>
	/// Helpers for the page tree: the parents of a node and the images of the site map.
	/// </summary>
	public class Tree
	{
		/// <summary>
		/// Adds id and the ids of its parents (rows by id with a "pid" column) to result, each once.
		/// </summary>
		public static void SearchParents(int id, Hashtable rowsById, ArrayList result)
		{
			while (id != 0 && !result.Contains(id)) {
				result.Add(id);
				DataRow row = (DataRow)rowsById[id];
				if (row == null) break;
				id = Parser.ToInt32(row["pid"]);
			}
		}

		/// <summary>
		/// Writes Images\Single.gif and Images\Minus.gif (11 x 11) under dir when they are missing.
		/// </summary>
		public static void CreateImages(string dir)
		{
			dir = Path.Combine(dir, "Images");
			Directory.CreateDirectory(dir);
			foreach (string name in new string[] { "Single", "Minus" }) {
				string path = Path.Combine(dir, name + ".gif");
				if (File.Exists(path)) continue;
				using (Bitmap bitmap = new Bitmap(11, 11))
				using (Graphics g = Graphics.FromImage(bitmap)) {
					g.Clear(Color.White);
					if (name == "Minus") {
						g.DrawRectangle(Pens.Gray, 0, 0, 10, 10);
						g.DrawLine(Pens.Black, 2, 5, 8, 5);
					}
					else
						g.FillRectangle(Brushes.Gray, 4, 4, 3, 3);
					bitmap.Save(path, ImageFormat.Gif);
				}
			}
		}
	}
}
