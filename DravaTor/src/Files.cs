using System;
using System.IO;
using System.Text;

namespace DravaTor
{
	/// <summary>
	/// Class Files
	/// </summary>
	public class Files
	{
		/// <summary>
		/// Get files from directory
		/// </summary>
		/// <param name="dir">string (directory)</param>
		/// <returns>System.Collections.ArrayList</returns>
		public static System.Collections.ArrayList Get(string dir)
		{
			System.Collections.ArrayList values = new System.Collections.ArrayList();
			Get(dir, values, false);
			return values;
		}
		/// <summary>
		/// Get files from directory
		/// </summary>
		/// <param name="dir">string (directory)</param>
		/// <param name="includeDirectories">include subdirectories</param>
		/// <returns>System.Collections.ArrayList</returns>
		public static System.Collections.ArrayList Get(string dir, bool includeDirectories)
		{
			System.Collections.ArrayList values = new System.Collections.ArrayList();
			Get(dir, values, includeDirectories);
			return values;
		}
		/// <summary>
		/// Depth first: the contents of each subdirectory are listed before the files of the
		/// current directory. A missing or unreadable directory throws out of every public Get.
		/// </summary>
		private static void Get(string dir, System.Collections.ArrayList value, bool includeDirectories)
		{
			foreach (string d in Directory.GetDirectories(dir))
			{
				if (includeDirectories)
				{
					value.Add(d);
				}
				Get(d, value, includeDirectories);
			}
			foreach (string f in Directory.GetFiles(dir))
			{
				value.Add(f);
			}
		}
		/// <summary>
		/// Delete file
		/// </summary>
		/// <param name="path">string (local path)</param>
		public static void Delete(string path)
		{
			// A missing file, a locked file or a denied delete all end quietly. The caller cannot
			// tell whether the file is gone.
			if (File.Exists(path))
			{
				try
				{
					File.Delete(path);
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// Read content from file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <param name="encoding">System.Text.Encoding</param>
		/// <returns>string</returns>
		public static string Read(string path, Encoding encoding)
		{
			// A missing or unreadable file yields "", so an empty file and a failed read look the
			// same.
			string value = "";
			if (File.Exists(path))
			{
				StreamReader sr = null;
				try
				{
					sr = new StreamReader(path, encoding);
					value = sr.ReadToEnd();
				}
				catch
				{
				}
				finally
				{
					if (sr != null)
					{
						sr.Close();
						sr = null;
					}
				}
			}
			return value;
		}
		/// <summary>
		/// Read content from file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <returns>string</returns>
		public static string Read(string path)
		{
			return Read(path, Encoding.Default);
		}
		/// <summary>
		/// Read lines from file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <param name="encoding">System.Text.Encoding</param>
		/// <returns>System.Collections.ArrayList</returns>
		public static System.Collections.ArrayList ReadLines(string path, Encoding encoding)
		{
			System.Collections.ArrayList value = new System.Collections.ArrayList();
			if (File.Exists(path))
			{
				StreamReader sr = null;
				try
				{
					sr = new StreamReader(path, encoding);
					// Peek is -1 at end of stream, so an empty file gives an empty list. Any read
					// error gives the lines read so far.
					while (sr.Peek() >= 0)
					{
						value.Add(sr.ReadLine());
					}
				}
				catch
				{
				}
				finally
				{
					if (sr != null)
					{
						sr.Close();
						sr = null;
					}
				}
			}
			return value;
		}
		/// <summary>
		/// Read lines from file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <returns>System.Collections.ArrayList</returns>
		public static System.Collections.ArrayList ReadLines(string path)
		{
			return ReadLines(path, Encoding.Default);
		}
		/// <summary>
		/// Read stream from file
		/// </summary>
		/// <param name="path">string</param>
		/// <returns>byte[]</returns>
		public static byte[] ReadStream(string path)
		{
			// Unlike Read, a missing file throws here. One Read call is trusted to fill the whole
			// array. The stream is not closed if Read throws.
			FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
			byte[] value = new byte[fs.Length];
			fs.Read(value, 0, value.Length);
			fs.Close();
			return value;
		}
		/// <summary>
		/// Write content to file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <param name="value">string (content)</param>
		/// <param name="encoding">System.Text.Encoding</param>
		public static void Write(string path, string value, Encoding encoding)
		{
			byte[] b = encoding.GetBytes(value);
			// File.Create truncates an existing file. An encoding that writes a preamble does not
			// add it here, because GetBytes returns none.
			FileStream fs = File.Create(path);
			fs.Write(b, 0, b.Length);
			fs.Close();
		}
		/// <summary>
		/// Write content to file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <param name="value">string (content)</param>
		public static void Write(string path, string value)
		{
			Write(path, value, Encoding.Default);
		}
		/// <summary>
		/// Write line to file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <param name="value">string (content)</param>
		/// <param name="encoding">System.Text.Encoding</param>
		public static void WriteLine(string path, string value, Encoding encoding)
		{
			byte[] b = encoding.GetBytes(value + "\r\n");
			// Append creates the file if it is missing. Each call adds the value plus CRLF.
			FileStream fs = File.Open(path, FileMode.Append, FileAccess.Write); ;
			fs.Write(b, 0, b.Length);
			fs.Close();
		}
		/// <summary>
		/// Write line to file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <param name="value">string (content)</param>
		public static void WriteLine(string path, string value)
		{
			WriteLine(path, value, Encoding.Default);
		}
		/// <summary>
		/// Write stream to file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <param name="value">byte[]</param>
		public static void WriteStream(string path, byte[] value)
		{
			FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
			fs.Write(value, 0, value.Length);
			fs.Close();
		}
		/// <summary>
		/// Get file size from file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <returns>double</returns>
		public static double Size(string path)
		{
			// 0 is returned both for a missing file and for one that cannot be opened, for example
			// when it is locked for reading.
			double value = 0;
			if (File.Exists(path))
			{
				FileStream fs = null;
				try
				{
					// Read access with sharing, so a read-only file or one open elsewhere is measured.
					fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					value = fs.Length;
				}
				catch
				{
				}
				finally
				{
					if (fs != null)
					{
						fs.Close();
						fs = null;
					}
				}
			}
			return value;
		}
    /// <summary>
		/// Describe file size units from value (size)
		/// </summary>
    /// <param name="value">double (size)</param>
		/// <returns>string</returns>
		public static string Size(double value)
		{
			bool negative = value < 0;
			if (negative)
			{
				value = System.Math.Abs(value);
			}
			// Bytes under 1024 are shown raw, then kB up to 1 MiB, then MB. Example: 1536 -> "1.5
			// kB" and 3145728 -> "3 MB", using MathExt.Round to 2 places.
			string text = value < 1024 ? value + " b" : (value >= 1024 && value < 1048576) ? MathExt.Round(value / 1024, 2) + " kB" : MathExt.Round(value / 1048576, 2) + " MB";
			if (negative)
			{
				text = "-" + text;
			}
			return text;
		}
    /// <summary>
    /// Get file and describe size units from file
    /// </summary>
    /// <param name="path">string (local path)</param>
    /// <returns>string</returns>
    public static string Size2(string path)
    {
      return Size(Size(path));
    }
		/// <summary>
		/// Get unique path from path
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <returns>string</returns>
		public static string UniquePath(string path)
		{
			// The stem keeps the directory part. For "a\b.txt" the name is "a\b" and the extension
			// is ".txt".
			string name = path.Substring(0, path.Length - System.IO.Path.GetExtension(path).Length);
			string ext = System.IO.Path.GetExtension(path);
			// Numbering starts at 2, so "b.txt" becomes "b (2).txt", then "b (3).txt". Each try is
			// built from the original stem, not the last try.
			int i = 2;
			while (File.Exists(path))
			{
				path = name + " (" + i + ")" + ext;
				i++;
			}
			return path;
		}
		/// <summary>
		/// Get encoding from file
		/// </summary>
		/// <param name="path">string (local path)</param>
		/// <returns>System.Text.Encoding</returns>
		public static Encoding GetEncoding(string path)
		{
			Encoding value = Encoding.Default;
			if (File.Exists(path))
			{
				FileStream fs = null;
				try
				{
					fs = new FileStream(path, FileMode.Open, FileAccess.Read);
					byte[] bom = new byte[4];
					// Fewer than 4 bytes may be read. The unread slots stay 0, which matches no
					// BOM, so the default is kept.
					fs.Read(bom, 0, 4);
					if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
					{
						value = Encoding.UTF8;
					}
					else if (bom[0] == 0xfe && bom[1] == 0xff)
					{
						value = Encoding.BigEndianUnicode;
					}
					else if (bom[0] == 0xff && bom[1] == 0xfe)
					{
						value = Encoding.Unicode;
					}
				}
				catch
				{
				}
				finally
				{
					if (fs != null)
					{
						fs.Close();
						fs = null;
					}
				}
			}
			return value;
		}
		/// <summary>
		/// Create temporary directory (new directory name encrypted from counter 0 - int)
		/// </summary>
		/// <returns>string</returns>
		public static string CreateTempDirectory()
		{
			string path;
			string dir = Config.RootPath + "Temp\\";
			int i = 0;
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
			do
			{
				// Folder names come from encrypting the counter with a fixed key, so the same
				// order of names repeats on every call. Backslashes are stripped so each name
				// stays a single path segment.
				path = dir + DbName.FileName(Security.Encrypt(i.ToString(), Security.key_File, Security.IV).Replace("\\", ""));
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
					break;
				}
				// A folder older than 8 hours is reused. Its creation time is reset first so it
				// counts as fresh, then its files are emptied.
				if (Directory.GetCreationTime(path) < System.DateTime.Now.AddHours(-8)) // 8 hours
				{
					try
					{
						Directory.SetCreationTime(path, System.DateTime.Now);
						Files.DeleteTempDirectory(path);
						// Leftovers that could not be removed keep the folder in use.
						if (Directory.GetFileSystemEntries(path).Length == 0) break;
					}
					catch
					{
					}
				}
				// A folder that exists and is newer than 8 hours counts as in use, so the next
				// counter value is tried. There is no upper limit.
				i++;
			} while (true);
			return path + "\\";
		}
		/// <summary>
		/// Delete temporary directory
		/// </summary>
		/// <param name="value">string</param>
		public static void DeleteTempDirectory(string value)
		{
			try
			{
				// Only top-level files are removed. Subfolders and the folder itself stay, and
				// every failure is ignored.
				foreach (string file in Directory.GetFiles(value))
				{
					try
					{
						File.Delete(file);
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}
	}
}
