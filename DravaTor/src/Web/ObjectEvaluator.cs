namespace DravaTor.Web
{
	/// <summary>
	/// Answers a [[name|arguments]] expression before the built-in ones; null leaves it to them.
	/// </summary>
	public delegate string ObjectEvaluator(string name, Arguments args, Pages pages);
}
