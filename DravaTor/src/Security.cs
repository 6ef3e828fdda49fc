/*
 * Wraps DES for strings, with Base64 output and input, and for whole files, which are encrypted in
 * place via a temp file. The keys are either the static 8-byte arrays here or keys built from
 * strings by Key. GetTempPassword derives a numeric string from encrypted random bytes. The
 * signature methods sign and check SHA1 hashes with RSA keys from certificate files loaded through
 * Org.Mentalis.Security.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DravaTor
{
	public class Security
	{
		/// <summary>
		/// Internal key and IV arrays, 8 bytes each as DES requires, shared by callers in this
		/// assembly.
		/// </summary>
		internal static byte[] IV = { 0x10, 0x21, 0x32, 0x43, 0x54, 0x65, 0x76, 0x87 };
		internal static byte[] key_Password = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
		internal static byte[] key_File = { 0x12, 0x23, 0x34, 0x45, 0x56, 0x67, 0x78, 0x89 };
		internal static byte[] key_Zip = { 0x13, 0x24, 0x35, 0x46, 0x57, 0x68, 0x79, 0x8A };

		public static string GetTempPassword () { return GetTempPassword (null); }

		public static string GetTempPassword (string random)
		{
			// The text to encrypt comes from the cryptographic generator, not from the clock.
			byte[] bytes = new byte[16];
			new RNGCryptoServiceProvider ().GetBytes (bytes);
			string s = Security.Encrypt ((random != null ? random : "") + Convert.ToBase64String (bytes), key_Password, IV);

			// Each ciphertext character becomes its decimal code, the codes are concatenated in
			// groups of four, and the groups are summed: codes 65,66,67,68,69 give 65666768 + 69 =
			// 65666837.
			string s2 = "";
			for (int i = 0; i < s.Length; i++) {
				if (i != 0 && i % 4 == 0)
					s2 += ",";
				s2 += Convert.ToInt32 (s [i]).ToString ();
			}

			string[] parts = s2.Split (',');
			double result = 0;

			for (int i = 0; i < parts.Length; i++)
				result += double.Parse (parts [i]);

			return result.ToString ();
		}

		public static string Encrypt (string value, byte[] key, byte[] IV)
		{
			byte[] valueBytes = System.Text.Encoding.UTF8.GetBytes (value);
			// FlushFinalBlock writes the padded last block; without it, the buffer read on the
			// next lines would lack that block.
			using (ICryptoTransform encryptor = new DESCryptoServiceProvider ().CreateEncryptor (key, IV)) {
				MemoryStream memoryStream = new MemoryStream ();
				using (CryptoStream cryptoStream = new CryptoStream (memoryStream, encryptor, CryptoStreamMode.Write)) {
					cryptoStream.Write (valueBytes, 0, valueBytes.Length);
					cryptoStream.FlushFinalBlock ();
					value = Convert.ToBase64String (memoryStream.ToArray ());
					cryptoStream.Close ();
				}
				memoryStream.Close ();
			}
			return value;
		}

		public static string Encrypt (string value, string key, string IV) { return Encrypt (value, Key (key), Key (IV)); }

		/// <summary>
		/// Encrypts into a temp file and copies it over the original only if no exception occurred.
		/// The temp file is deleted either way, and the exception is rethrown after cleanup.
		/// </summary>
		public static void EncryptFile (string path, byte[] key, byte[] IV)
		{
			FileStream inData = new FileStream (path, FileMode.Open, FileAccess.Read);
			string tempPath = Path.GetTempFileName ();
			byte[] bufferIn = new byte[4096];
			ICryptoTransform encryptor = new DESCryptoServiceProvider ().CreateEncryptor (key, IV);
			FileStream outData = new FileStream (tempPath, FileMode.Create, FileAccess.Write);
			Exception error = null;
			CryptoStream cryptoStream = null;
			try {
				cryptoStream = new CryptoStream (outData, encryptor, CryptoStreamMode.Write);
				int pos = 0;
				// Loops until the bytes read reach the input file's length.
				while (pos < inData.Length) {
					int l;
					cryptoStream.Write (bufferIn, 0, l = inData.Read (bufferIn, 0, bufferIn.Length));
					pos += l;
				}
			}
			catch (Exception ex) {
				error = ex;
			}
			finally {
				// Closing the crypto stream writes the final padded block, which has to happen
				// before the temp file is copied.
				if (cryptoStream != null) {
					cryptoStream.Close ();
					cryptoStream = null;
				}
			}
			inData.Close ();
			outData.Close ();
			encryptor.Dispose ();
			if (error == null)
				File.Copy (tempPath, path, true);
			File.Delete (tempPath);
			if (error != null)
				throw error;
		}

		public static void EncryptFile (string path, string key, string IV) { EncryptFile (path, Key (key), Key (IV)); }

		public static string Decrypt (string value, byte[] key, byte[] IV)
		{
			// Null and empty input both throw.
			if (value == null || value.Length == 0)
				throw new ArgumentNullException ("value is null");
			
			byte[] valueBytes = Convert.FromBase64String (value);
			using (ICryptoTransform decryptor = new DESCryptoServiceProvider ().CreateDecryptor (key, IV)) {
				MemoryStream memoryStream = new MemoryStream ();
				using (CryptoStream cryptoStream = new CryptoStream (memoryStream, decryptor, CryptoStreamMode.Write)) {
					cryptoStream.Write (valueBytes, 0, valueBytes.Length);
					cryptoStream.FlushFinalBlock ();
					value = System.Text.Encoding.UTF8.GetString (memoryStream.ToArray ());
					cryptoStream.Close ();
				}
				memoryStream.Close ();
			}
			return value;
		}

		public static string Decrypt (string value, string key, string IV) { return Decrypt (value, Key (key), Key (IV)); }

		public static void DecryptFile (string path, byte[] key, byte[] IV)
		{
			FileStream inData = new FileStream (path, FileMode.Open, FileAccess.Read);
			string tempPath = Path.GetTempFileName ();
			byte[] buffer = new byte[4096];
			ICryptoTransform decryptor = new DESCryptoServiceProvider ().CreateDecryptor (key, IV);
			FileStream outData = new FileStream (tempPath, FileMode.Create, FileAccess.Write);
			Exception error = null;
			CryptoStream cryptoStream = null;
			try {
				cryptoStream = new CryptoStream (inData, decryptor, CryptoStreamMode.Read);
				// Reads as many full 4096-byte blocks as the ciphertext holds, then the remainder;
				// e.g. 10000 bytes give two full reads and one of 1808. Each write uses the count
				// that read returned, since padding makes the plaintext shorter.
				long len = inData.Length / buffer.Length;
				for (int i = 0; i < len; i++)
					outData.Write (buffer, 0, cryptoStream.Read (buffer, 0, buffer.Length));
				len = inData.Length % buffer.Length;
				if (len > 0)
					outData.Write (buffer, 0, cryptoStream.Read (buffer, 0, (int)len));
			}
			catch (Exception ex) {
				error = ex;
			}
			finally {
				if (cryptoStream != null) {
					cryptoStream.Close ();
					cryptoStream = null;
				}
			}
			inData.Close ();
			outData.Close ();
			decryptor.Dispose ();
			if (error == null)
				File.Copy (tempPath, path, true);
			File.Delete (tempPath);
			if (error != null)
				throw error;
		}

		public static void DecryptFile (string path, string key, string IV) { DecryptFile (path, Key (key), Key (IV)); }

		/// <summary>
		/// Cycles the string's characters into 8 bytes, keeping each char's low byte: "abc" gives a
		/// b c a b c a b. An empty string keeps the built-in default bytes, and null throws.
		/// </summary>
		private static byte[] Key (string value)
		{
			byte[] key = {0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08};
			int n = 0;
			if (value.Length != 0) {
				for (int i = 0; i < key.Length; i++) {
					key [i] = (byte)value [n];
					n++;
					if (n == value.Length)
						n = 0;
				}
			}
			return key;
		}

		/// <summary>
		/// Encodes with code page 1250, hashes with SHA1 and signs with PKCS#1 using the PFX file's
		/// private key, returning Base64. VerifySignature encodes the same way, so the two have to
		/// agree.
		/// </summary>
		public static string CreateSignature (string value, string privateCertificateFile, string password)
		{
			byte[] plainText = System.Text.Encoding.GetEncoding (1250).GetBytes (value);
			Org.Mentalis.Security.Certificates.Certificate cert = Org.Mentalis.Security.Certificates.Certificate.CreateFromPfxFile (privateCertificateFile, password, true);
			var sha1 = new SHA1CryptoServiceProvider ();
			byte[] hash = sha1.ComputeHash (plainText);
			RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter (
				cert.PrivateKey
			);
			rsaFormatter.SetHashAlgorithm ("SHA1");
			byte[] signedHashValue = rsaFormatter.CreateSignature (hash);
			return Convert.ToBase64String (signedHashValue);
		}

		/// <summary>
		/// Returns null when the signature matches, "Digest Not Verified" when it does not, and any
		/// exception's message otherwise, so callers test for null.
		/// </summary>
		public static string VerifySignature (string digest, string message, string publicCertificateFile)
		{
			try {
				Org.Mentalis.Security.Certificates.Certificate cert = Org.Mentalis.Security.Certificates.Certificate.CreateFromCerFile (publicCertificateFile);
				RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey;
				byte[] plainText = System.Text.Encoding.GetEncoding (1250).GetBytes (message);
				var sha1 = new SHA1CryptoServiceProvider ();
				byte[] hash = sha1.ComputeHash (plainText);
				RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter (rsa);
				rsaDeformatter.SetHashAlgorithm ("SHA1");
				return rsaDeformatter.VerifySignature (hash, Convert.FromBase64String (digest)) ? null : "Digest Not Verified";
			}
			catch (Exception e) {
				return e.Message;
			}
		}

	}
}
