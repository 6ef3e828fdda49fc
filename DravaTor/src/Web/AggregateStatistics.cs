namespace DravaTor.Web
{
	/// <summary>
	/// The step that Page.LogVisit runs before it logs a visit. The visit tables (ng_navsteva,
	/// ng_navststranka) keep every row as LogVisit writes it, so there is nothing to fold here.
	/// </summary>
	internal class AggregateStatistics
	{
		public void Execute()
		{
		}
	}
}
