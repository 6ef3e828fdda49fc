using System;
using System.Collections;
using System.IO;
using System.IO.Compression;

namespace DravaTor
{
	internal class Zip
	{
		/// <summary>
		/// Packs the files into a new zip file in the temp folder and returns its path; flat keeps
		/// only the file names, otherwise the full paths name the entries.
		/// </summary>
		public static string ZipFiles(ArrayList files, bool flat)
		{
			string path = Path.GetTempFileName() + ".zip";
			using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
				foreach (object file in files) {
					string name = file.ToString();
					if (File.Exists(name))
						zip.CreateEntryFromFile(name, flat ? Path.GetFileName(name) : name.TrimStart('/', '\\'));
				}
			}
			return path;
		}
	}
}
