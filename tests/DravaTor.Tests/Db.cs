using System;
using System.IO;
using DravaTor;

namespace DravaTor.Tests
{
	/// <summary>
	/// The local database of the README, and a folder that stands for the platform's NgRootPath.
	/// </summary>
	static class Db
	{
		public const string ConnectionString = "driver=firebird;DataSource=localhost;Database=/var/lib/firebird/3.0/data/dravator.fdb;User=dravator;Password=dravator;Charset=WIN1250";

		public static DbConnection Open()
		{
			DbConnection conn = new DbConnection(ConnectionString);
			conn.Open();
			return conn;
		}

		public static string NgRootPath()
		{
			string path = Path.Combine(Path.GetTempPath(), "dravator-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(path + "Synchro");
			return path;
		}

		public static string Unique(string prefix)
		{
			return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
		}
	}
}
