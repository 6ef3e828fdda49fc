// Stand-in for the outside certificate library (Org.Mentalis.Security.Certificates), which no
// registry serves: only the members that Security.cs calls, done with the framework's
// X509Certificate2.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Org.Mentalis.Security.Certificates
{
	public class Certificate
	{
		private X509Certificate2 certificate;

		private Certificate(X509Certificate2 certificate)
		{
			this.certificate = certificate;
		}

		public static Certificate CreateFromPfxFile(string path, string password, bool exportable)
		{
			return new Certificate(new X509Certificate2(path, password, exportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet));
		}

		public static Certificate CreateFromCerFile(string path)
		{
			return new Certificate(new X509Certificate2(path));
		}

		public AsymmetricAlgorithm PrivateKey {
			get { return certificate.PrivateKey; }
		}

		public AsymmetricAlgorithm PublicKey {
			get { return certificate.PublicKey.Key; }
		}
	}
}
