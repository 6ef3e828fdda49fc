<%@ WebService Language="C#" Class="NETGeniumWebService" %>
// Stand-in for the platform's SOAP web service (NETGeniumWebService.asmx), which can't be had here.
// Login checks the user name and password against table susers of the local database and opens a
// session, Logout ends it, and StartSynchro writes to the console that it was asked.
using System;
using System.Collections;
using System.Web.Services;
using DravaTor;

[WebService(Namespace = "http://tempuri.org/")]
public class NETGeniumWebService : WebService
{
	static Hashtable sessions = Hashtable.Synchronized(new Hashtable());

	[WebMethod]
	public int Login(string user, string password, ref string session, ref int id, ref string loginname, ref string name, ref string language, ref bool admin)
	{
		DbConnection conn = new DbConnection();
		conn.Open();
		DbCommand cmd = new DbCommand("SELECT id FROM susers WHERE loginname = @loginname AND password = @password", conn);
		cmd.AddParameter("@loginname", user);
		cmd.AddParameter("@password", password);
		int userId = cmd.ExecuteScalar2();
		cmd.Dispose();
		DravaTorUser found = userId == 0 ? null : new DravaTorUser(userId, conn);
		conn.Close();
		conn.Dispose();
		if (found == null)
			return TelreVex.LoginFailed;
		sessions[session = Guid.NewGuid().ToString("N")] = userId;
		id = found.ID;
		loginname = found.LoginName;
		name = found.Name;
		language = found.Language;
		admin = found.AdministratorRights;
		Console.WriteLine("Login " + loginname + " " + session);
		return TelreVex.LoginSuccessful;
	}

	[WebMethod]
	public void Logout(string session)
	{
		if (sessions.Contains(session)) {
			sessions.Remove(session);
			Console.WriteLine("Logout " + session);
		}
	}

	[WebMethod]
	public void StartSynchro(int userId)
	{
		Console.WriteLine("StartSynchro " + userId);
	}
}
