using System;

namespace DravaTor.Finance
{
	/// <summary>
	/// VAT rates by country code and date: standard and reduced rate.
	/// </summary>
	public class VAT
	{
		// country, in force from (yyyy-MM-dd), standard rate, reduced rate; newest last per country
		static readonly string[] rates = {
			"AT 1995-01-01 20 10", "BE 1996-01-01 21 6", "CZ 2004-05-01 19 5", "CZ 2008-01-01 19 9", "CZ 2010-01-01 20 10", "CZ 2012-01-01 20 14",
			"CZ 2013-01-01 21 15", "CZ 2024-01-01 21 12", "DE 1998-04-01 16 7", "DE 2007-01-01 19 7", "ES 2012-09-01 21 10",
			"FR 2014-01-01 20 10", "GB 2011-01-04 20 5", "HU 2012-01-01 27 18", "IT 2013-10-01 22 10", "NL 2019-01-01 21 9",
			"PL 2011-01-01 23 8", "SK 2011-01-01 20 10", "SK 2025-01-01 23 19"
		};

		/// <summary>
		/// The countries, separated by ';'.
		/// </summary>
		public static string ngvat()
		{
			string list = "";
			foreach (string rate in rates) {
				string country = rate.Substring(0, 2);
				if (!list.EndsWith(country)) list += (list.Length == 0 ? "" : ";") + country;
			}
			return list;
		}

		/// <summary>
		/// The standard rate of country args[0] on date args[1] (today when not given).
		/// </summary>
		public static string ngvat(string[] args)
		{
			if (args.Length == 0) return ngvat();
			return Rates(args[0], args.Length > 1 ? Parser.ToDate(args[1]) : DateTime.Today)[0].ToString();
		}

		/// <summary>
		/// {standard, reduced} in force on the date; {0, 0} for an unknown country or an earlier date.
		/// </summary>
		public static int[] Rates(string country, DateTime date)
		{
			int[] result = new int[2];
			country = country.Trim().ToUpper();
			foreach (string rate in rates) {
				string[] parts = rate.Split(' ');
				if (parts[0] == country && DateTime.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) <= date) {
					result[0] = int.Parse(parts[2]);
					result[1] = int.Parse(parts[3]);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// The Czech VAT (DPH).
	/// </summary>
	public class DPH
	{
		/// <summary>
		/// The Czech standard rate on date args[0] (today when not given).
		/// </summary>
		public static string ngdph(string[] args)
		{
			string[] vatArgs = new string[args.Length + 1];
			vatArgs[0] = "CZ";
			args.CopyTo(vatArgs, 1);
			return VAT.ngvat(vatArgs);
		}
	}
}
