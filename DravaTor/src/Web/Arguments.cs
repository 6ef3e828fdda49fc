/*
 * Parses a comma-separated list of name=value pairs into Argument items held in this ArrayList,
 * and looks values up by name.
 */
using System;
using System.Text;
using System.Collections;

namespace DravaTor.Web
{
	public class Arguments: ArrayList
	{
		public Arguments()
		{
		}

		public Arguments(string value)
		{
			StringBuilder sb = new StringBuilder();
			int index;
			bool quot = false;

			foreach (char ch in value)
			{
				if (ch == '\"')
					quot = !quot;

				// Quote characters are kept in the text and switch a mode where commas and spaces
				// are copied as is, so 'a="x, y", b=2' gives a = "x, y" with its quotes, and b =
				// 2. Leading spaces are dropped, and items without '=' are discarded.
				if (ch == '\"' || quot)
					sb.Append(ch);
				else if (ch == ',')
				{
					if ((index = sb.ToString().IndexOf('=')) != -1)
						Add(new Argument(sb.ToString().Substring(0,index), sb.ToString().Substring(index + 1)));

					sb = new StringBuilder();
				}
				else if (sb.Length != 0 || ch != ' ')
					sb.Append(ch);
			}

			if (sb.Length != 0)
				if ((index = sb.ToString().IndexOf('=')) != -1)
					Add(new Argument(sb.ToString().Substring(0,index), sb.ToString().Substring(index + 1)));
		}

		public string Value(string name)
		{
			foreach (Argument attr in this)
				if (attr.Name == name)
					return attr.Value;

			return null;
		}
	}
}
