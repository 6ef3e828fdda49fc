namespace DravaTor
{
	/// <summary>
	/// Class Language
	/// </summary>
	public class Language
	{
		///<summary>
		///Arabic
		///</summary>
		public const string ar = "ar";
    /// <summary>
		/// Czech
		/// </summary>
		public const string cs = "cs";
    /// <summary>
		/// German
		/// </summary>
		public const string de = "de";
		///<summary>
		///Default - English
		///</summary>
		public const string en = "en";
    /// <summary>
		/// French
		/// </summary>
		public const string fr = "fr";
    /// <summary>
		/// Convert language name from cz to cs
		/// </summary>
		/// <param name="value">string</param>
		/// <returns>string</returns>
		public static string Convert(string value)
		{
			// "cz" is taken as Czech. A value not in the built-in list falls back to en, and so
			// does null.
			if (value == "cz")
			{
				return cs;
			}
			string[] languages = Get();
			foreach (string language in languages)
			{
				if (value == language)
				{
					return value;
				}
			}
			return en;
		}
		/// <summary>
		/// Get default array of languages
		/// </summary>
		/// <returns>string[]</returns>
		public static string[] Get()
		{
			return new string[] { en, ar, cs, de, fr };
		}
		/// <summary>
		/// Get array of languages from full-path to config
		/// </summary>
		/// <param name="dir">string</param>
		/// <returns>string[]</returns>
		public static string[] Get(string dir)
		{
			// Results are the folder names under Config\Resources, so their order and content
			// depend on the disk.
			if (!dir.EndsWith("\\"))
			{
				dir = dir + "\\";
			}
			try
			{
				string[] languages = System.IO.Directory.GetDirectories(dir + "Config\\Resources");
				for (int i = 0; i < languages.Length; i++)
				{
					languages[i] = System.IO.Path.GetFileName(languages[i]);
				}
				return languages;
			}
			catch
			{
				// If the folder is missing or unreadable, a fixed list is returned in a different
				// order from Get().
				return new string[] { ar, cs, de, en, fr };
			}
		}
	}
}
