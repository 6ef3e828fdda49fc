using System;

namespace DravaTor.Web
{
	/// <summary>
	/// One name=value pair of Arguments; a value given in quotes is the text between them.
	/// </summary>
	public class Argument
	{
		public string Name;
		public string Value;

		public Argument(string name, string value)
		{
			Name = name;
			Value = value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2) : value;
		}
	}
}
