using System;

namespace DravaTor.Web
{
	/// <summary>
	/// One name=value pair of Arguments.
	/// </summary>
	public class Argument
	{
		public string Name;
		public string Value;

		public Argument(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}
}
