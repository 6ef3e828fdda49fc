/*
 * Wraps three operations of a SOAP service, Login, Logout and StartSynchro, each sent by
 * SoapHttpClientProtocol.Invoke to the one address the constructor sets in Url. Login also reads
 * the service's reply back into its ref arguments.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace System
{
	/// <summary>
	/// SOAP client of the server's NETGeniumWebService.asmx under the given base URL.
	/// </summary>
	[WebServiceBinding(Name = "NETGeniumWebServiceSoap", Namespace = "http://tempuri.org/")]
	public class NETGeniumWebService : SoapHttpClientProtocol
	{
		public NETGeniumWebService(string url)
		{
			// The file name is appended with no separator, so the base URL must end in "/" to name
			// a file under that folder.
			Url = url + "NETGeniumWebService.asmx";
		}

		[SoapDocumentMethod("http://tempuri.org/Login")]
		public int Login(string user, string password, ref string session, ref int id, ref string loginname, ref string name, ref string language, ref bool admin)
		{
			// Invoke returns the method's return value first, then the ref parameters in declared
			// order, so results[1] to results[6] map back to session through admin.
			object[] results = Invoke("Login", new object[] { user, password, session, id, loginname, name, language, admin });
			session = (string)results[1];
			id = (int)results[2];
			loginname = (string)results[3];
			name = (string)results[4];
			language = (string)results[5];
			admin = (bool)results[6];
			return (int)results[0];
		}

		[SoapDocumentMethod("http://tempuri.org/Logout")]
		public void Logout(string session)
		{
			Invoke("Logout", new object[] { session });
		}

		[SoapDocumentMethod("http://tempuri.org/StartSynchro")]
		public void StartSynchro(int userId)
		{
			Invoke("StartSynchro", new object[] { userId });
		}
	}
}
