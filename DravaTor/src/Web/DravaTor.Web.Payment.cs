/*
 * Builds payment requests for two gateways and checks their replies. For the card gateway, Href
 * signs a pipe-joined list of order fields and puts the signature into a redirect URL.
 * PayMUZO.Eval rebuilds the gateway's pipe-joined reply from the query string, verifies its digest
 * against a certificate file and maps the result codes into a Response. For PayPal, BuyNow renders
 * an HTML form of hidden fields. PayPal.Eval posts the received notification back to the same
 * endpoint with a validate command and fills an IPN only when the answer is VERIFIED. Result
 * objects have internal fields and public getters only, so callers only read them.
 */
using System;
using System.Net;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace DravaTor.Web
{
	/// <summary>Platba kartou pøes platební bránu PayMuzo.</summary>
	public class PayMUZO
	{
		/// <summary>Vypsání odkazu pro zaplacení objednávky pøes platební bránu PayMuzo. Platební brána pøesmìruje zákazníka na HTTPS stránku a po zaplacení je vrácen zpátky na URL, kerou udáte.</summary>
		/// <param name="live">Pokud je true aplikace pùjde na ostrý server PayMuzo, pokud false, jde na testovací server</param>
		/// <param name="merchantnumber">Èíslo obchodníka pøidìlené PayMuzo.cz</param>
		/// <param name="itemnumber">Èíslo zpracovávané objednávky</param>
		/// <param name="amount_czk">Cena v Kè</param>
		/// <param name="returnurl">Stránka na Vašem eshopu, kam budou vráceny informace</param>
		/// <param name="privateCertificateFile">Jméno souboru s certifikátem obchodníka</param>
		/// <param name="password">Heslo k certifikátu</param>
		public static string Href(bool live, string merchantnumber, string itemnumber, double amount_czk, string returnurl, string privateCertificateFile, string password)
		{
			// The amount is sent as an integer count of hundredths, so 199.5 becomes 19950. The
			// same string goes into both the URL and the signed text, so the two always agree.
			string amount = Math.Round(amount_czk * 100).ToString();

			StringBuilder sb = new StringBuilder();
			// The live and test hosts differ only by the test. prefix, and the rest of the query
			// is identical.
			sb.Append(live ? "https://3dsecure.gpwebpay.com/csob/order.do" : "https://test.3dsecure.gpwebpay.com/csob/order.do");
			sb.Append("?MERCHANTNUMBER=");
			sb.Append(merchantnumber);
			sb.Append("&OPERATION=CREATE_ORDER&ORDERNUMBER=");
			sb.Append(itemnumber);
			sb.Append("&AMOUNT=");
			sb.Append(amount);
			// DEPOSITFLAG is fixed at 1 and appears as a literal 1 in the signed text below, so
			// changing one requires changing the other.
			sb.Append("&DEPOSITFLAG=1&URL=");
			// The return URL is URL-encoded for the query, but it is signed below in its raw form.
			sb.Append(HttpUtility.UrlEncode(returnurl));
			sb.Append("&DIGEST=");
			sb.Append(HttpUtility.UrlEncode(Security.CreateSignature(merchantnumber + "|CREATE_ORDER|" + itemnumber + "|" + amount + "|1|" + returnurl, privateCertificateFile, password)));

			return sb.ToString();
		}

		/// <summary>Objekt pro ovìøení správnosti zaplacení</summary>
		public class Response
		{
			/// <summary>
			/// The defaults describe an unverified failure. Eval sets itemnumber and errormessage
			/// first and changes the other fields only after the digest checks out.
			/// </summary>
			internal bool isverified = false;
			internal PaymentStatus paymentstatus = PaymentStatus.Error;
			internal string itemnumber = "";
			internal string errormessage = "";
			internal string errordescription = "";

			/// <summary>Pokud objekt Response byl správnì ovìøen, vrátí true.</summary>
			public bool IsVerified { get { return isverified; } }
			/// <summary>Vrací stav zaplacení</summary>
			public PaymentStatus PaymentStatus { get { return paymentstatus; } }
			/// <summary>Èíslo objednávky.</summary>
			public string ItemNumber { get { return itemnumber; } }
			/// <summary>
			/// Holds the value returned by the signature check when verification fails, or the
			/// gateway's RESULTTEXT when a verified payment was not successful. It is null after a
			/// successful payment.
			/// </summary>
			public string ErrorMessage { get { return errormessage; } }
			/// <summary>
			/// Filled only for PRCODE 28 or 30 with one of the listed SRCODE values; otherwise it
			/// stays empty.
			/// </summary>
			public string ErrorDescription { get { return errordescription; } }
		}

		/// <summary>Výètový typ stavu zaplacení</summary>
		public enum PaymentStatus
		{
			/// <summary>Zaplacení probìhlo úspìšnì</summary>
			Successful,
			/// <summary>
			/// Also the status of any reply whose digest did not verify, because Response starts
			/// out as Error.
			/// </summary>
			Error
		}
		
		/// <summary>Pøijetí dat z platební brány. Na všechny ostatní požadavky než PayMUZO vrátí null.</summary>
		/// <param name="request">implicitní objekt HttpRequest pro pøijetí dat</param>
		/// <param name="publicCertificateFile">veøejný certifikát od PayMuzo.cz</param>
		public static Response Eval(HttpRequest request, string publicCertificateFile)
		{
			// Any request that is not an order-creation reply yields null, so the return page can
			// call Eval on every hit and treat null as not a gateway reply.
			if (request.QueryString["OPERATION"] != "CREATE_ORDER") return null;

			Response ret = new Response();
			// Set before verification, so ItemNumber is filled even when the reply fails the
			// check. It is null if ORDERNUMBER is absent.
			ret.itemnumber = request.QueryString["ORDERNUMBER"];
			string digest = request.QueryString["DIGEST"];
			// The verified text is OPERATION|ORDERNUMBER, then |MERORDERNUM and |MD only when
			// present, then |PRCODE|SRCODE|RESULTTEXT. Without the optional fields this gives e.g.
			// CREATE_ORDER|42|0|0|OK. The order must match what the gateway signed, or the check
			// fails.
			ret.errormessage = Security.VerifySignature(digest, request.QueryString["OPERATION"] + "|" + request.QueryString["ORDERNUMBER"] + (request.QueryString["MERORDERNUM"] == null ? "" : "|" + request.QueryString["MERORDERNUM"]) + (request.QueryString["MD"] == null ? "" : "|" + request.QueryString["MD"]) + "|" + request.QueryString["PRCODE"] + "|" + request.QueryString["SRCODE"] + "|" + request.QueryString["RESULTTEXT"], publicCertificateFile);

			// A null result from VerifySignature counts as a valid digest. Any other value stays
			// as the error message, and the response remains unverified with status Error.
			if (ret.errormessage == null)
			{
				ret.isverified = true;
				string PRCODE = request.QueryString["PRCODE"];
				string SRCODE = request.QueryString["SRCODE"];
				// Only when both codes equal "0" is the payment successful; any other pair is an
				// error even though the reply is verified.
				if (PRCODE == "0" && SRCODE == "0")
				{
					ret.paymentstatus = PaymentStatus.Successful;
				}
				else
				{
					ret.errormessage = request.QueryString["RESULTTEXT"];
					// Detailed descriptions exist only for PRCODE 28 and 30, and an unlisted
					// SRCODE leaves ErrorDescription empty. The 1001 to 1005 entries append the
					// raw codes to their text.
					if (PRCODE == "28" || PRCODE == "30") switch (SRCODE)
					{
						case "3000": ret.errordescription = "Declined in 3D. Cardholder not authenticated in 3D. Contact your card issuer.\r\nNote: Cardholder authentication failed (wrong password, transaction canceled, authentication window was closed ...) Transaction Declined."; break;
						case "3001": ret.errordescription = "Authenticated\r\nNote: Cardholder was successfully authenticated – transaction continue with authorization."; break;
						case "3002": ret.errordescription = "Not Authenticated in 3D. Issuer or Cardholder not participating in 3D. Contact your card issuer.\r\nNote: Cardholder wasn't authenticated – Issuer or Cardholder not participating in 3D. Transaction can continue – EXCEPT transaction that was created with interregional MasterCard card (for this card type – FULL 3D successful authentication is required). Transaction with inter-reginal MasterCard card you can detect by receiving this code and transaction declination (order status DECLINED)"; break;
						case "3004": ret.errordescription = "Not Authenticated in 3D. Issuer not participating or Cardholder not enrolled. Contact your card issuer.\r\nNote: Cardholder wasn't authenticated – Cardholder not enrolled or Issuer or not participating in 3D. Transaction can continue – EXCEPT transaction that was created with inter-regional MasterCard card (for this card type – FULL 3D successful authentication is required). Transaction with inter-reginal MasterCard card you can detect by receiving this code and transaction declination (order status DECLINED)"; break;
						case "3005": ret.errordescription = "Declined in 3D. Technical problem during Cardholder authentication. Contact your card issuer.\r\nNote: Cardholder authentication unavailable – issuer not supporting 3D or technical problem in communication between associations and Issuer 3D systems. Transaction cannot continue."; break;
						case "3006": ret.errordescription = "Declined in 3D. Technical problem during Cardholder authentication.\r\nNote: Technical problem during cardholder authentication – merchant authentication failed or technical problem in communication between association and acquirer. Transaction cannot continue."; break;
						case "3007": ret.errordescription = "Declined in 3D. Acquirer technical problem. Contact the merchant.\r\nNote: Technical problem during cardholder authentication – 3D systems technical problem. Transaction cannot continue."; break;
						case "3008": ret.errordescription = "Declined in 3D. Unsupported card product. Contact your card issuer.\r\nNote: Card not supported in 3D. Transaction cannot continue."; break;
						case "1001": ret.errordescription = "Declined in AC, Card blocked. It includes reasons indicating an unauthorized use of the payment card – stolen card, suspicion of the fraud, lost card etc. The card is identified as: lost or retained.\r\nNote: PRCODE = " + PRCODE + ", SRCODE = " + SRCODE; break;
						case "1002": ret.errordescription = "Declined in AC, Declined. The reason of disapproval “Do not honor” was returned from the authorization. An issuer or financial association refused the authorization WITHOUT the indication of the reason.\r\nNote: PRCODE = " + PRCODE + ", SRCODE = " + SRCODE; break;
						case "1003": ret.errordescription = "Declined in AC, Card problem. It includes reasons: expired card, incorrect card number, setting the card – card is not allowed to be used on internet, disallowed card, invalid card, invalid card number, the amount exceeds the maximal limit of the card, invalid length of the card number, invalid expiration date, the verification of PIN code is required.\r\nNote: PRCODE = " + PRCODE + ", SRCODE = " + SRCODE; break;
						case "1004": ret.errordescription = "Declined in AC, Technical problem in authorization process. It is not possible to implement the authorization for technical reasons – technical problems in the system of the card issuer or financial associations and financial processor.\r\nNote: PRCODE = " + PRCODE + ", SRCODE = " + SRCODE; break;
						case "1005": ret.errordescription = "Declined in AC, Account problem. Reasons: Lack of the resource on the account, overdrawn limits, overdrawn maximal number of allowed usage.\r\nNote: PRCODE = " + PRCODE + ", SRCODE = " + SRCODE; break;
					}
				}
			}

			return ret;
		}
	}

	/// <summary>Platba pøes PayPal.</summary>
	public class PayPal
	{
		/// <summary>Vypsání tlaèítka pro realizaci platby pøes PayPal</summary>
		/// <param name="live">Pokud je true aplikace pùjde na ostrý server PayPal, pokud false, jde na Sandbox</param>
		/// <param name="email">E-mail na koho mít platbu pøedanou</param>
		/// <param name="itemname">Název položky</param>
		/// <param name="itemnumber">Èíslo položky</param>
		/// <param name="amount">Cena</param>
		/// <param name="currency">CZK / EUR / USD</param>
		/// <param name="returnurl">Kam se má vrátit po zaplacení; pokud je null nebo prázdný, vynechá se</param>
		/// <param name="cancelurl">Kam se má vrátit, v pøípadì nezdaøené platby</param>
		public static string BuyNow(bool live, string email, string itemname, string itemnumber, double amount, string currency, string returnurl, string cancelurl)
		{
			// Returns a complete form element rather than a URL. The caller writes it into the
			// page, and clicking the image button posts the hidden fields to the chosen endpoint.
			StringBuilder sb = new StringBuilder();

			sb.Append("<form action=\"");
			sb.Append(live ? strLive : strSandbox);
			sb.Append("\" method=\"post\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"cmd\" value=\"_xclick\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"business\" value=\"");
			// The business e-mail, item number and currency are written as given, while the item
			// name and both URLs go through HtmlEncode.
			sb.Append(email);
			sb.Append("\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"item_name\" value=\"");
			sb.Append(HttpUtility.HtmlEncode(itemname));
			sb.Append("\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"item_number\" value=\"");
			sb.Append(itemnumber);
			sb.Append("\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"amount\" value=\"");
			// Rounds to two places and forces a dot as the decimal separator whatever the current
			// culture: 12.5 formats as "12,50" under a decimal-comma culture and is then turned
			// into "12.50".
			sb.Append(string.Format("{0:0.00}", Math.Round(amount, 2)).Replace(',', '.'));
			sb.Append("\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"currency_code\" value=\"");
			sb.Append(currency);
			sb.Append("\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"button_subtype\" value=\"services\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"tax_rate\" value=\"0.000\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"no_shipping\" value=\"1\">\r\n");
			sb.Append("<input type=\"hidden\" name=\"bn\" value=\"PP-BuyNowBF:btn_buynowCC_LG.gif:NonHostedGuest\">\r\n");
			// Each URL field is left out when its value is null or empty, so the form carries only
			// the fields that have values.
			if (returnurl != null && returnurl.Length > 0)
			{
				sb.Append("<input type=\"hidden\" name=\"return\" value=\"");
				sb.Append(HttpUtility.HtmlEncode(returnurl));
				sb.Append("\">\r\n");
			}
			if (cancelurl != null && cancelurl.Length > 0)
			{
				sb.Append("<input type=\"hidden\" name=\"cancel_return\" value=\"");
				sb.Append(HttpUtility.HtmlEncode(cancelurl));
				sb.Append("\">\r\n");
			}
			sb.Append("<input type=\"image\" src=\"https://www.paypal.com/en_US/i/btn/btn_buynowCC_LG.gif\" border=\"0\" name=\"submit\" alt=\"PayPal - The safer, easier way to pay online!\">\r\n");
			sb.Append("<img alt=\"\" border=\"0\" src=\"https://www.paypal.com/en_US/i/scr/pixel.gif\" width=\"1\" height=\"1\">\r\n");
			sb.Append("</form>\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// The button form and the IPN check-back both post to the same endpoint, chosen by the
		/// live flag.
		/// </summary>
		private const string strSandbox = "https://www.sandbox.paypal.com/cgi-bin/webscr";
		private const string strLive = "https://www.paypal.com/cgi-bin/webscr";
		/// <summary>Výètový typ stavu platby v IPN</summary>
		public enum PaymentStatus
		{
			/// <summary>
			/// Eval accepts a status only when the posted text equals one of these names exactly,
			/// so they must keep their spelling, including the underscore here.
			/// </summary>
			Canceled_Reversal,
			Completed,
			Created,
			Denied,
			Expired,
			Failed,
			Pending,
			Refunded,
			Reversed,
			Processed,
			Voided,
			/// <summary>
			/// Fallback when payment_status is missing or matches none of the other names. It is
			/// also the default for an unverified notice.
			/// </summary>
			Unknown
		}

		/// <summary>Informace pro ovìøení platby pøes PayPal IPN. Objekt vytvoøíte voláním Eval(live, Request)</summary>
		public class IPN
		{
			/// <summary>
			/// Every field keeps these defaults when the notice does not verify.
			/// </summary>
			internal bool isverified = false;
			internal PaymentStatus paymentstatus = PaymentStatus.Unknown;
			internal string id = "";
			internal string receiveremail = "";
			internal string payeremail = "";
			internal string itemname = "";
			internal string itemnumber = "";
			internal string paymentcurrency = "";
			internal double paymentamount = 0;

			public bool IsVerified { get { return isverified; } }
			public PaymentStatus PaymentStatus { get { return paymentstatus; } }
			public string Id { get { return id; } }
			public string ReceiverEmail { get { return receiveremail; } }
			public string PayerEmail { get { return payeremail; } }
			public string ItemName { get { return itemname; } }
			public string ItemNumber { get { return itemnumber; } }
			public double PaymentAmount { get { return paymentamount; } }
			public string PaymentCurrency { get { return paymentcurrency; } }
		}

		/// <summary>Pøijetí platby pøes PayPal IPN a její ovìøení</summary>
		/// <param name="live">Pokud je true aplikace pùjde na ostrý server PayPal, pokud false, jde na Sandbox</param>
		/// <param name="request">vstupní parametr reprezentujíci Request s daty, které pøišli od serveru PayPal</param>
		public static IPN Eval(bool live, HttpRequest request)
		{
			// Verification sends the notification back to the same endpoint, and the method blocks
			// on this round trip.
			HttpWebRequest req = (HttpWebRequest) WebRequest.Create(live ? strLive : strSandbox);
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";

			// The raw body is read unchanged, so the echoed text is exactly what was received,
			// with the validate command appended at the end.
			byte[] param = request.BinaryRead(HttpContext.Current.Request.ContentLength);
			string strRequest = Encoding.ASCII.GetString(param);
			strRequest += "&cmd=_notify-validate";
			// With ASCII each character is one byte, so the string length equals the number of
			// bytes written.
			req.ContentLength = strRequest.Length;

			using (StreamWriter streamOut = new StreamWriter(req.GetRequestStream(), Encoding.ASCII))
				streamOut.Write(strRequest);

			string strResponse;
			// GetResponse throws a WebException on a network failure or an error HTTP status, and
			// nothing in Eval catches it.
			using (WebResponse response = req.GetResponse())
			using (StreamReader streamIn = new StreamReader(response.GetResponseStream()))
				strResponse = streamIn.ReadToEnd();
	        
			IPN ret = new IPN();
			// Only the posted notice was verified, so its values are read from the form alone.
			if (strResponse == "VERIFIED")
			{
				ret.isverified = true;
				// Enum.IsDefined is case-sensitive and needs an exact name, so the
				// case-insensitive Parse only runs on an exact match. Any other text leaves the
				// status Unknown.
				if (request.Form["payment_status"] != null && Enum.IsDefined(typeof(PaymentStatus), request.Form["payment_status"])) ret.paymentstatus = (PaymentStatus) Enum.Parse(typeof(PaymentStatus), request.Form["payment_status"], true);
				ret.id = request.Form["txn_id"];
				ret.receiveremail = request.Form["receiver_email"];
				ret.payeremail = request.Form["payer_email"];
				ret.itemname = request.Form["item_name"];
				ret.itemnumber = request.Form["item_number"];
				// Receiver, amount and currency are returned as received. Eval itself only
				// establishes that the notice is authentic.
				ret.paymentamount = Parser.ToDouble(request.Form["mc_gross"]);
				ret.paymentcurrency = request.Form["mc_currency"];
			}

			return ret;
		}
	}
}
