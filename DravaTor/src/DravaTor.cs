/*
 * Evaluates arithmetic expressions typed as text, loads and selects localized strings, and talks
 * to a login web service. LexicalAnalyzer turns a string into tokens and, by recursive descent,
 * into a tree of nodes whose Eval calls compute the result; its error messages come from a
 * NETGeniumDictionary chosen by language. NETGeniumDictionary picks one language part out of texts
 * marked like "#cs:...#en:..." and looks up keyed strings loaded from embedded XML.
 * NETGeniumDictionary2 reads numbered strings from text files. Both dictionaries cache loaded
 * tables in HttpContext application state when a context exists, so later instances share them.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using DravaTor;

namespace DravaTor {
	internal class CSubNode : CBNode {
		public CSubNode(CNode L, CNode R)
		{
			Left=L;
			Right=R;
		}
		/// <summary>
		/// Subtraction keeps source order: for "8-3-2" the parser builds Sub(Sub(8,3),2), which
		/// gives 3.
		/// </summary>
		public override double Eval()
		{
			return Left.Eval()-Right.Eval();
		}
	}

	internal class CMulNode : CBNode {
		/// <summary>
		/// N marks a minus written right after the operator, as in "4*-2"; the right operand is
		/// then negated when evaluated.
		/// </summary>
		public CMulNode(CNode L, CNode R, bool N)
		{
			Left=L;
			Right=R;
			Negative=N;
		}
		public override double Eval()
		{
			// With Negative set, "4*-2" evaluates as 4*(-2) = -8.
			return Left.Eval()*(Negative ? -Right.Eval() : Right.Eval());
		}
	}

	internal class CDivNode : CBNode {
		/// <summary>
		/// The dictionary and the whole expression text are kept only to build the division-by-zero
		/// message.
		/// </summary>
		public CDivNode(CNode L, CNode R, bool N, System.NETGeniumDictionary dictionary, string text)
		{
			Left=L;
			Right=R;
			Negative=N;
			Dictionary=dictionary;
			Text=text;
		}
		public override double Eval()
		{
			// The check runs before the sign is applied; negating zero still compares equal to
			// zero, so "1/-0" also throws.
			if (Right.Eval()==0)
				throw new Exception(Dictionary.Join(" ",Dictionary["LA_DivisionByZero"],"("+Text+")"));
			return Left.Eval()/(Negative ? -Right.Eval() : Right.Eval());
		}
	}

	internal class CModNode : CBNode {
		/// <summary>
		/// The modulo uses the C# double % operator, so the result takes the sign of the left
		/// operand: 7 % -2 gives 1 and -7 % 2 gives -1.
		/// </summary>
		public CModNode(CNode L, CNode R, bool N)
		{
			Left=L;
			Right=R;
			Negative=N;
		}
		public override double Eval()
		{
			return Left.Eval()%(Negative ? -Right.Eval() : Right.Eval());
		}
	}

	internal class CNumNode : CNode {
		protected double Val;
		public CNumNode(double V)
		{
			Val=V;
		}
		public override double Eval()
		{
			return Val;
		}
	}

	/// <summary>
	/// Error is returned for a character no state accepts, and Null at the end of the input.
	/// </summary>
	internal enum Token { Add, Sub, Mul, Div, Mod, LP, RP, Null, Error, String, Double }

	public class LexicalAnalyzer {
		private System.NETGeniumDictionary dictionary;
		private Token token;
		private string text;
		private int position;
		/// <summary>
		/// Read as the character at position text.Length, so the state machine sees an end marker
		/// and can close a pending number or identifier.
		/// </summary>
		private char ch8=Convert.ToChar(8);
		private string identifier="";
		private double number=0;

		public LexicalAnalyzer(string language)
		{
			dictionary=new System.NETGeniumDictionary(language);
		}
		/// <summary>
		/// Advances position before reading, so a state that sees a character that ends its token
		/// steps position back by one and the next call reads that character again. Numbers are
		/// built digit by digit and either '.' or ',' is a decimal separator. Example "12.5e-1":
		/// state 7 gives 12, '.' enters state 8 and '5' adds 0.5, 'e' enters 9, '-' sets the sign
		/// in 10, '1' sets exponent 1 in 11, and the end marker gives 12.5*10^-1 = 1.25.
		/// </summary>
		private Token NextToken()
		{
			char ch;
			int state=0;
			int exponent=0;
			int exponentSign=1;
			double fraction=0.1;
			position++;
			while (position<=text.Length) {
				ch=(position==text.Length ? ch8 : text[position]);
				switch (state) {
					case 0:
						// Spaces, newlines and tabs are skipped by falling through to position++;
						// any other control character, such as a carriage return, becomes
						// Token.Error.
						if (ch==' ' || ch=='\n' || ch=='\t')
							break;
						if (ch=='+')
							return Token.Add;
						if (ch=='-')
							return Token.Sub;
						if (ch=='*')
							return Token.Mul;
						if (ch=='/')
							return Token.Div;
						if (ch=='%')
							return Token.Mod;
						if (ch=='(')
							return Token.LP;
						if (ch==')')
							return Token.RP;
						if (Char.IsLetter(ch) || ch=='_') {
							identifier=ch.ToString();
							state=6;
						} else if (ch=='0') {
							number=0;
							state=13;
						} else if (ch=='.' || ch==',') {
							number=0;
							fraction=0.1;
							// State 12 handles a number that starts with the separator, such as
							// ".25", and requires a digit after it.
							state=12;
						} else if (Char.IsDigit(ch)) {
							state=7;
							number=ch-'0';
						} else if (ch==ch8)
							return Token.Null;
						else
							return Token.Error;
						break;
					case 6:
						if (Char.IsLetter(ch) || Char.IsDigit(ch) || ch=='_')
							identifier+=ch;
						else {
							position--;
							return Token.String;
						}
						break;
					case 7:
						if (Char.IsDigit(ch))
							number=number*10+ch-'0';
						else if (ch=='.' || ch==',') {
							fraction=0.1;
							state=8;
						} else if (ch=='e' || ch=='E') {
							exponent=0;
							exponentSign=1;
							state=9;
						} else {
							position--;
							return Token.Double;
						}
						break;
					case 8:
						if (Char.IsDigit(ch)) {
							number+=fraction*(ch-'0');
							fraction/=10;
						} else if (ch=='e' || ch=='E') {
							exponent=0;
							exponentSign=1;
							state=9;
						} else {
							position--;
							return Token.Double;
						}
						break;
					case 9:
						if (ch=='+' || ch=='-') {
							exponentSign=(ch=='-' ? -1 : 1);
							state=10;
						} else if (Char.IsDigit(ch)) {
							exponent=ch-'0';
							state=11;
						} else
							return Token.Error;
						break;
					case 10:
						if (Char.IsDigit(ch)) {
							exponent=ch-'0';
							state=11;
						} else
							return Token.Error;
						break;
					case 11:
						if (Char.IsDigit(ch))
							exponent=10*exponent+ch-'0';
						else {
							position--;
							// The exponent is applied only once its digits end; a bare "e" or "e+"
							// with no digit returns Token.Error instead.
							number*=Math.Pow(10,exponent*exponentSign);
							return Token.Double;
						}
						break;
					case 12:
						if (Char.IsDigit(ch)) {
							state=8;
							// ".25": the first digit gives 0.2 and state 8 adds 5*0.01, giving
							// 0.25.
							number=0.1*(ch-'0');
							fraction=0.01;
						} else
							return Token.Error;
						break;
					case 13:
						if (ch=='.' || ch==',') {
							fraction=0.1;
							state=8;
						} else {
							position--;
							return Token.Double;
						}
						break;
				}
				position++;
			}
			return Token.Null;
		}
		/// <summary>
		/// A leading minus applies to the whole first term, so "-2*3" becomes -(2*3); a minus is
		/// accepted here only at the start of an expression or right after '('.
		/// </summary>
		private CNode E()
		{
			if (token==Token.Sub) {
				token=NextToken();
				return EC(new CUMinNode(T()));
			}
			return EC(T());
		}
		/// <summary>
		/// Adds one +/- term at a time and recurses with the new node as the left operand, so
		/// chains group from the left. A minus right after the operator swaps the node kind: "5+-2"
		/// becomes 5-2 and "5--2" becomes 5+2.
		/// </summary>
		private CNode EC(CNode op)
		{
			switch (token) {
				case Token.Add:
					token=NextToken();
					if (token==Token.Sub) {
						token=NextToken();
						return EC(new CSubNode(op,T()));
					}
					return EC(new CAddNode(op,T()));
				case Token.Sub:
					token=NextToken();
					if (token==Token.Sub) {
						token=NextToken();
						return EC(new CAddNode(op,T()));
					}
					return EC(new CSubNode(op,T()));
				default:
					return op;
			}
		}
		private CNode T()
		{
			return TC(F());
		}
		/// <summary>
		/// Handles *, / and % with the same left grouping as EC, binding tighter because each right
		/// operand is a single F; a following minus sets the node's Negative flag.
		/// </summary>
		private CNode TC(CNode op)
		{
			switch (token) {
				case Token.Mul:
					token=NextToken();
					if (token==Token.Sub) {
						token=NextToken();
						return TC(new CMulNode(op,F(),true));
					}
					return TC(new CMulNode(op,F(),false));
				case Token.Div:
					token=NextToken();
					if (token==Token.Sub) {
						token=NextToken();
						return TC(new CDivNode(op,F(),true,dictionary,text));
					}
					return TC(new CDivNode(op,F(),false,dictionary,text));
				case Token.Mod:
					token=NextToken();
					if (token==Token.Sub) {
						token=NextToken();
						return TC(new CModNode(op,F(),true));
					}
					return TC(new CModNode(op,F(),false));
				default:
					return op;
			}
		}
		/// <summary>
		/// Parses one factor: a number, a parenthesized expression, or a named function with one
		/// argument. Empty parentheses, "()" or "f()", count as 0.
		/// </summary>
		private CNode F()
		{
			CNode node;
			switch (token) {
				case Token.Double:
					node=new CNumNode(number);
					token=NextToken();
					return node;
				case Token.LP:
					token=NextToken();
					if (token==Token.RP)
						node=new CNumNode(0);
					else {
						node=E();
						if (token!=Token.RP)
							throw new Exception(dictionary.Join(" ",dictionary["LA_RightParenthesisExpected"],"("+text+")"));
					}
					token=NextToken();
					return node;
				case Token.String:
					// The identifier is copied before NextToken runs, because reading a later
					// identifier overwrites it.
					string function=identifier;
					token=NextToken();
					if (token!=Token.LP)
						throw new Exception(dictionary.Join(" ",dictionary["LA_LeftParenthesisExpected"],"("+text+")"));
					token=NextToken();
					if (token==Token.RP)
						node=new CNumNode(0);
					else {
						node=E();
						if (token!=Token.RP)
							throw new Exception(dictionary.Join(" ",dictionary["LA_RightParenthesisExpected"],"("+text+")"));
					}
					token=NextToken();
					// Names are matched case-insensitively, and the argument is evaluated now,
					// while parsing, so a division by zero inside "abs(1/0)" throws before the
					// rest is read. "power" returns the argument squared and "square" returns its
					// square root.
					switch (function.ToLower()) {
						case "abs":
							return new CNumNode(Math.Abs(node.Eval()));
						case "arccos":
							return new CNumNode(Math.Acos(node.Eval()));
						case "arcsin":
							return new CNumNode(Math.Asin(node.Eval()));
						case "arctan":
							return new CNumNode(Math.Atan(node.Eval()));
						case "ceiling":
							return new CNumNode(Math.Ceiling(node.Eval()));
						case "cos":
							return new CNumNode(Math.Cos(node.Eval()));
						case "exp":
							return new CNumNode(Math.Exp(node.Eval()));
						case "floor":
							return new CNumNode(Math.Floor(node.Eval()));
						case "log10":
							return new CNumNode(Math.Log10(node.Eval()));
						case "power":
							return new CNumNode(Math.Pow(node.Eval(),2));
						case "round":
							// MathExt.Round rounds halves away from zero; the conversion to
							// decimal throws OverflowException for NaN, infinity or values out of
							// decimal range.
							return new CNumNode(MathExt.Round(node.Eval()));
						case "sin":
							return new CNumNode(Math.Sin(node.Eval()));
						case "square":
							return new CNumNode(Math.Sqrt(node.Eval()));
						case "tan":
							return new CNumNode(Math.Tan(node.Eval()));
					}
					throw new Exception(string.Format(dictionary["LA_UnknownFunction"],function));
				default:
					throw new Exception(dictionary.Join(" ",dictionary["LA_SyntaxError"],"("+text+")"));
			}
		}
		/// <summary>
		/// Null or empty input gives 0. Parsing stops at the first token that cannot continue an
		/// expression, and later tokens are never read, so "2 3" and "2)" both give 2.
		/// </summary>
		public double ToDouble(string value)
		{
			if (value==null || value.Length==0)
				return 0;
			text=value;
			// Starts at -1 because NextToken increments position before reading the first
			// character.
			position=-1;
			token=NextToken();
			return E().Eval();
		}
		/// <summary>
		/// Any parse or evaluation exception is swallowed and 0 is returned, so an invalid
		/// expression cannot be told apart from one whose value is 0.
		/// </summary>
		public double ToDouble_NoError(string value)
		{
			try {
				return ToDouble(value);
			} catch {}
			return 0;
		}
		public int ToInt32(string value)
		{
			// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
			return (int)ToDouble(value);
		}
		public int ToInt32_NoError(string value)
		{
			try {
				return ToInt32(value);
			} catch {}
			return 0;
		}
	}
}
namespace System {
	public class MathExt {
		public static decimal Round(decimal d)
		{
			return Round(d,0); // C# Round() doesn't work correctly
		}
		public static decimal Round(decimal d, int decimals)
		{
			decimal f=Convert.ToDecimal(Math.Pow(10,decimals));
			int s=Math.Sign(d);
			// Adds half a unit in the direction of the sign and then truncates, which rounds
			// halves away from zero. Round(2.345m,2): 234.5+0.5 = 235, truncated and divided by
			// 100 gives 2.35. Round(-2.5m,0): -2.5-0.5 = -3. A negative decimals value rounds to
			// tens, hundreds and so on.
			return decimal.Truncate(d*f+(decimal)0.5*s)/f;
		}
		public static double Round(double value)
		{
			// The double-to-decimal cast throws OverflowException for NaN, infinity or magnitudes
			// beyond decimal.
			return (double)Round((decimal)value);
		}
		public static double Round(double value, int decimals)
		{
			return (double)Round((decimal)value,decimals);
		}
	}

	public class TelreVex {
		public const int LoginSuccessful=0;
		public const int LoginFailed=1;
		public const int LoginFailed_NotEnoughLicences=2;
		/// <summary>
		/// Its fields are filled by reference in Login, and it is replaced by a fresh object on
		/// Logout().
		/// </summary>
		public DravaTorUser CurrentUser;
		internal NETGeniumWebService webservice;
		internal string url;

		public TelreVex(string url)
		{
			// An empty url selects the default local address; any other url gets a trailing '/' so
			// page names can be appended directly. A null url throws when Length is read.
			if (url.Length==0)
				url="http://localhost/NETGenium/";
			else {
				if (!url.EndsWith("/"))
					url += "/";
			}
			// The assignment inside the call stores the normalized url in the field and also
			// passes it to the web service.
			webservice=new NETGeniumWebService(this.url=url);
			CurrentUser=new DravaTorUser();
		}
		/// <summary>
		/// The web service writes session, id, login name, name, language and admin flag straight
		/// into CurrentUser through ref parameters, and UpdateCulture runs whatever the result.
		/// Only a successful login touches the cookie.
		/// </summary>
		public int Login(string user, string password, HttpContext context)
		{
			int result=webservice.Login(user,password,
				ref CurrentUser.session,ref CurrentUser.id,
				ref CurrentUser.loginname,ref CurrentUser.name,
				ref CurrentUser.language,ref CurrentUser.admin);
			CurrentUser.UpdateCulture();
			if (result == LoginSuccessful) {
				// prihlaseni uspesne, aktualizace hodnoty loginname v cookie
				ArrayList list=DravaTorUser.Cookie(context);
				// The stored login names are kept most recent first. A new name is inserted at the
				// front; an existing name that is not first is moved there; if it is already first
				// the cookie is left unchanged. An empty list is handled by the first test, which
				// short-circuits before list[0] is read.
				if (!list.Contains(CurrentUser.loginname) || list[0].ToString() != CurrentUser.loginname) {
					if (!list.Contains(CurrentUser.loginname))
						list.Insert(0,CurrentUser.loginname);
					else if (list[0].ToString() != CurrentUser.loginname) {
						list.Remove(CurrentUser.loginname);
						list.Insert(0,CurrentUser.loginname);
					}
					// The names are stored '#'-separated and the cookie's one-month expiry is
					// renewed on each write.
					context.Response.Cookies["loginname"].Value=Parser.Join("#",list);
					context.Response.Cookies["loginname"].Expires=DateTime.Now.AddMonths(1);
				}
			}
			return result;
		}
		public void Logout()
		{
			webservice.Logout(CurrentUser.session);
			CurrentUser=new DravaTorUser();
		}
		/// <summary>
		/// Ends only the given session; CurrentUser is kept as it is.
		/// </summary>
		public void Logout(string SessionID)
		{
			webservice.Logout(SessionID);
		}
        /// <summary>
        /// The result is the base url followed by "ViewPage.aspx?viewpage=", the id and the
        /// URL-encoded session of CurrentUser, so it is only meaningful after a successful Login.
        /// </summary>
        public string ViewPageUrl(int id)
		{
			StringBuilder url=new StringBuilder();
			url.Append(this.url);
			url.Append("ViewPage.aspx?viewpage=");
			url.Append(id);
			url.Append("&session=");
			url.Append(HttpUtility.UrlEncode(CurrentUser.session));
			return url.ToString();
		}
	}

	public class NETGeniumDictionary {
		/// <summary>
		/// One language part of a marked text: Index is where its "#xx:" marker starts, Language is
		/// the two characters after '#', and Index2 is where the next marker starts.
		/// </summary>
		private class Term {
			public int Index=0;
			public int Index2=0; // index2==0=konec, jinak pozice dalsiho vyskytu znacky
			public string Language=null;
			public Term(int index, string language)
			{
				Index=index;		// pozice znacky
				Language=language;	// null=jazyk neni uveden
			}
			/// <summary>
			/// For a marked part the text starts four characters after Index, skipping "#xx:". For
			/// "#cs:Cesky#en:English" the cs part gives Substring(4, 9-4) = "Cesky" and the en part
			/// gives Substring(13) = "English". An unmarked part skips only a leading "xx:" made of
			/// two letters, so "en:Hello" gives "Hello".
			/// </summary>
			public string Value(ref string value)
			{
				int pos;
				if (Language==null)
					pos=(value.IndexOf(':')==2 && Char.IsLetter(value[0]) && Char.IsLetter(value[1]) ? 3 : 0);
				else
					pos=Index+4;
				if (Index2==0)
					return value.Substring(pos);
				return value.Substring(pos,Index2-pos);
			}
		}
		/// <summary>
		/// Created lazily by Terms or Translate; "#..:" takes any two characters as the language
		/// code.
		/// </summary>
		private static Regex r;
		private string language;
		private Hashtable envalues;
		private Hashtable values;

		/// <summary>
		/// Splits value into Term entries, one per marker, and adds an unmarked entry for any text
		/// before the first marker. Null or empty input gives an empty list, and text with no
		/// marker gives one unmarked entry.
		/// </summary>
		private static ArrayList Terms(ref string value)
		{
			ArrayList list=new ArrayList();
			if (value==null || value.Length==0)
				return list;
			// text neobsahuje znacky
			if (value.IndexOf('#')==-1) {
				list.Add(new NETGeniumDictionary.Term(0,null));
				return list;
			}
			NETGeniumDictionary.Term item=null;
			if (r==null)
				r=new Regex("#..:",RegexOptions.Singleline);
			// Each search starts one character past the previous marker; when a new marker is
			// found, it also closes the previous part by setting that part's Index2.
			for (int start=0; start < value.Length; start=item.Index+1) {
				Match m=r.Match(value,start);
				if (!m.Success)
					break;
				if (item!=null)
					item.Index2=m.Index;
				item=new Term(m.Index,value.Substring(m.Index+1,2));
				if (list.Count==0 && item.Index != 0) {
					Term defTerm=new Term(0,null);
					defTerm.Index2=item.Index;
					list.Add(defTerm);
				}
				list.Add(item);
			}
			if (list.Count==0)
				list.Add(new Term(0,null));
			return list;
		}

		/// <summary>
		/// Vybere z value jazykove pasmo v jazyce language.
		/// </summary>
		/// <param name="value">Vstupni text, ktery muze obsahovat jazykova pasma ve tvaru #cs:Cesky#en:English</param>
		/// <param name="language">Pozadovany jazyk. Je-li null, vrati se value beze zmeny.</param>
		/// <returns></returns>
		public static string Translate(string value, string language)
		{
			// Unlike Terms, this list holds only marked parts, so text before the first marker is
			// never matched by language and is used only as the fallback below.
			if (language == null || value==null || value.Length==0)
				return value;
			// pokud je na vstupu text bez znacek, koncime
			if (value.IndexOf('#')==-1)
				return new NETGeniumDictionary.Term(0,null).Value(ref value);
			ArrayList list=null;
			NETGeniumDictionary.Term term=null;
			if (r==null)
				r=new Regex("#..:",RegexOptions.Singleline); // regularni vyraz pro nalezeni znacky jazyka (na zacatku, uprostred nebo na konci)
			// z value vytvorime pole (kolekci) termu, provedeme lexikalni analyzu a zaroven aktualizujeme posledni nenulovy term
			for (int start=0; start < value.Length; start=term.Index+1) {
				Match m=r.Match(value,start);
				if (!m.Success)
					break;
				if (term!=null)
					term.Index2=m.Index;
				term=new Term(m.Index,value.Substring(m.Index+1,2));
				if (list==null)
					list=new ArrayList();
				list.Add(term);
			}
			if (list==null)
				return new Term(0,null).Value(ref value); // je jen jedna cast bez znacek
			// list=kolekce polozek, v kazde polozce je pozice znacky, znacka, pozice dalsi napr. #cs:Cesky#en:English
			for (int i=0; i < list.Count; i++) {
				term=(Term)list[i];
				// A request for "cs" also accepts a part marked "cz".
				if (term.Language==language || (language=="cs" && term.Language=="cz"))
					return term.Value(ref value);
			}
			// With no matching language, the first part is returned if it starts at position 0;
			// otherwise the unmarked text before it is. For "Default#de:Standard" asked for "fr",
			// that gives "Default".
			term=(Term)list[0];
			int index;
			if ((index=term.Index)==0)
				return term.Value(ref value);
			term=new Term(0,null);
			term.Index2=index;
			return term.Value(ref value);
		}
		/// <summary>
		/// Returns every part, in the order written, with the separator between them:
		/// "#cs:Ano#en:Yes" with " / " gives "Ano / Yes". Null or empty input gives an empty
		/// string.
		/// </summary>
		public static string TranslateToAllLanguages(string separator, string value)
		{
			StringBuilder result=new StringBuilder();
			ArrayList list=Terms(ref value);
			foreach (NETGeniumDictionary.Term item in list) {
				if (result.Length != 0)
					result.Append(separator);
				result.Append(item.Value(ref value));
			}
			return result.ToString();
		}
		/// <summary>
		/// Pairs each part of the first text with the part of the second that has the same
		/// language; when there is none, the second text's first part is used. A second text with a
		/// single part is appended to every language. "#cs:Ano#en:Yes" and "#cs:Ne#en:No" joined
		/// with "/" give "cs:Ano/Ne#en:Yes/No". The first part has no leading '#', and Term.Value
		/// strips the "cs:" prefix when it is read as an unmarked part.
		/// </summary>
		public static string JoinTerms(string separator, object multilanguageTerm1, object multilanguageTerm2)
		{
			string list1=multilanguageTerm1.ToString();
			string list2=multilanguageTerm2.ToString();
			StringBuilder result=new StringBuilder();
			ArrayList terms1=Terms(ref list1);
			ArrayList terms2=Terms(ref list2);
			foreach (NETGeniumDictionary.Term term1 in terms1) {
				if (result.Length != 0)
					result.Append("#");
				if (term1.Language != null)
					result.Append(term1.Language+":");
				result.Append(term1.Value(ref list1));
				if (terms2.Count != 0) {
					if (terms2.Count == 1)
						result.Append(separator+((Term)terms2[0]).Value(ref list2)); // bez prepnuti jazyka -> stejny text
					else {
						bool notExist=true;
						foreach (NETGeniumDictionary.Term term2 in terms2) {
							if (term2.Language == term1.Language) {
								result.Append(separator+term2.Value(ref list2));
								notExist=false;
								break;
							}
						}
						if (notExist)
							result.Append(separator+((Term)terms2[0]).Value(ref list2));
					}
				}
			}
			return result.ToString(); // [multilanguageTerm1,separator,multilanguageTerm2]
		}

		/// <summary>
		/// English strings are always loaded, because the indexer falls back to them. Both tables
		/// come from application state when cached there; otherwise they are read from embedded
		/// XML, where each element of the document's second top-level node holds a key child and a
		/// value child. Hashtable.Add throws if a key appears twice.
		/// </summary>
		public NETGeniumDictionary(string language)
		{
			this.language=language;
			string key="Resources/en/InternalStrings";
			if (HttpContext.Current!=null && HttpContext.Current.Application!=null && HttpContext.Current.Application[key]!=null)
				envalues=(Hashtable)HttpContext.Current.Application[key];
			else {
				Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NETGenium.Resources.en.xml");
				System.Xml.XmlDocument document=new System.Xml.XmlDocument();
				document.Load(s);
				s.Close();
				s=null;
				envalues=new Hashtable();
				foreach (System.Xml.XmlElement element in document.ChildNodes[1].ChildNodes)
					envalues.Add(element.ChildNodes[0].InnerText,element.ChildNodes[1].InnerText);
				if (HttpContext.Current!=null && HttpContext.Current.Application!=null)
					HttpContext.Current.Application[key]=envalues;
			}
			// For English both fields point to the same table.
			if (language=="en") {
				values=envalues;
				return;
			}
			key="Resources/"+language+"/InternalStrings";
			if (HttpContext.Current!=null && HttpContext.Current.Application!=null && HttpContext.Current.Application[key]!=null) {
				values=(Hashtable)HttpContext.Current.Application[key];
				return;
			}
			// A "cz" request reads the "cs" resource but is cached under its own "cz" key. A
			// language with no resource uses the English table and caches nothing.
			Stream strm=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NETGenium.Resources."+(language=="cz" ? "cs" : language)+".xml");
			if (strm==null) {
				values=envalues;
				return;
			}
			System.Xml.XmlDocument d=new System.Xml.XmlDocument();
			d.Load(strm);
			strm.Close();
			strm=null;
			values=new Hashtable();
			foreach (System.Xml.XmlElement e in d.ChildNodes[1].ChildNodes)
				values.Add(e.ChildNodes[0].InnerText,e.ChildNodes[1].InnerText);
			if (HttpContext.Current!=null && HttpContext.Current.Application!=null)
				HttpContext.Current.Application[key]=values;
		}
		public string Language {
			get {
				return language;
			}
		}
        /// <summary>
        /// Looks up the chosen language first, then English, and otherwise returns the key with
        /// "_NOT_TRANSLATED" appended, for example "LA_SyntaxError_NOT_TRANSLATED", so a missing
        /// string never throws.
        /// </summary>
        public string this[string key]
		{
			get {
				if (values.Contains(key))
					return (string)values[key];
				if (language!="en" && envalues.Contains(key))
					return (string)envalues[key];
				return key+"_NOT_TRANSLATED";
			}
		}
		public static char Unicode_NBSP { 
			get {
				return '\u00A0';
			}
		}
		public static char Unicode_LRE {
			get {
				return '\u200E'; // LEFT_TO_RIGHT_MARK
			}
		}
		public static char Unicode_RLE {
			get {
				return '\u200F'; // RIGHT_TO_LEFT_MARK
			}
		}
		/// <summary>
		/// Pokud je language="ar" pak se vrati v opacnem poradi: [value[n],separator,value[n-1],...,separator,value[0]],
		/// jinak se vrati v poradi: [value[0],separator,value[1],...,value[n]].
		/// </summary>
		/// <param name="separator">oddělovač</param>
		/// <param name="value">hodnoty</param>
		/// <returns>spojený řetězec</returns>
		public string Join(string separator, params object[] value)
		{
			// Values whose ToString is empty are skipped along with their separator, so Join("
			// ","a","","b") gives "a b". For "ar", slashes in the separator become backslashes, ":
			// " becomes " :", and the separator is wrapped in left-to-right marks.
			StringBuilder result=new StringBuilder();
			string s;
			bool reversed=(language=="ar");
			if (reversed) {
				separator=separator.Replace('/','\\');
				if (separator==": ")
					separator=" :";
				separator=Unicode_LRE+separator+Unicode_LRE;
			}
			for (int i=0; i<value.Length; i++) {
				s=(value[(reversed ? value.Length-1-i : i)]).ToString();
				if (s.Length!=0) {
					if (result.Length!=0)
						result.Append(separator);
					result.Append(s);
				}
			}
			return result.ToString();
		}
	}

	public class NETGeniumDictionary2 {
		private string language;
		private string name;
		/// <summary>
		/// Position i holds the string numbered i in the resource file; numbers that were never
		/// defined, or were defined empty, stay null.
		/// </summary>
		private string[] items;

		public string Language {
			get {
				return language;
			}
		}
		public int Count {
			get {
				return items==null ? 0 : items.Length;
			}
		}
		public string this[int index] {
			get {
				// Returns the number followed by "_NOT_TRANSLATED", such as "5_NOT_TRANSLATED",
				// for negative or too-large indexes and for null entries.
				if (index < 0 || items==null || index >= items.Length || items[index]==null)
					return index.ToString()+"_NOT_TRANSLATED";
				return items[index];
			}
			set {
				// Only existing non-null entries can be replaced. The array may be the one cached
				// in application state, so a change is seen by every instance that shares it.
				if (index < 0 || items==null || index >= items.Length || items[index]==null)
					return;
				items[index]=value;
			}
		}

		public NETGeniumDictionary2(string language)
		{
			Init(null,language,"Strings");
		}
		public NETGeniumDictionary2(string language, string name)
		{
			Init(null,language,name);
		}
		public NETGeniumDictionary2(string dir, string language, string name)
		{
			Init(dir,language,name);
		}
		/// <summary>
		/// The cache key combines language and name. On a cache miss the requested language is
		/// read, then English; the result is cached even when both reads fail, and then Count is 0.
		/// </summary>
		private void Init(string dir, string language, string name)
		{
			this.language=language;
			this.name=name;

			string key="Resources/"+language+"/"+name;
			if (HttpContext.Current!=null && HttpContext.Current.Application!=null && HttpContext.Current.Application[key]!=null)
				items=(string[])HttpContext.Current.Application[key];
			else {
				items=Get(dir,language);
				if (items==null)
					items=Get(dir,"en");
				if (HttpContext.Current!=null && HttpContext.Current.Application!=null)
					HttpContext.Current.Application[key]=items;
			}
		}
		/// <summary>
		/// Reads dir\lang\name.txt, with "cz" mapped to "cs", and returns null when the file is
		/// absent or any exception occurs. This lets Init fall back to English.
		/// </summary>
		private string[] Get(string dir, string language)
		{
			if (dir==null)
				dir=Config.RootPath+"Config\\Resources\\";
			if (!dir.EndsWith("\\"))
				dir+="\\";
			string filename=dir+(language=="cz" ? "cs" : language)+"\\"+name+".txt";
			if (!File.Exists(filename))
				return null;
			try {
				ArrayList list=new ArrayList();
				string s;
				int pos;
				int pos2;
				int index;
				int maxIndex=0;
				StreamReader sr=new StreamReader(filename,System.Text.Encoding.UTF8);
				try {
					while (sr.Peek()>=0) {
						s=sr.ReadLine().Trim();
						if ((pos=s.IndexOf("=\""))==-1) // neni to radek definujici polozku v Resources
							continue;				// souboru (tzn.: c="Jedna")
						// The text before =" is the item number; the array is sized by the highest
						// number plus one, even when that item is empty.
						index=Parser.ToInt32(s.Substring(0,pos));
						if (index+1 > maxIndex)
							maxIndex=index+1;
						// A line ending in its opening quote, such as 4="" or 4="abc with no
						// closing quote, adds no value. For 3="Jedna", pos is 1 and pos2 is 8, so
						// Substring(3,5) gives "Jedna".
						if ((pos2=s.LastIndexOf('\"')) == pos+1)
							continue;
						list.Add(new object[2] {index,s.Substring(pos+2,pos2-pos-2)});
					}
				} finally {
					sr.Close();
				}
				string[] items=new string[maxIndex];
				// When a number appears twice, the later line wins. A negative number throws here
				// and makes the whole file count as missing.
				foreach (object[] o in list)
					items[(int)o[0]]=o[1].ToString();
				return items;
			} catch {
			}
			return null;
		}
		/// <summary>
		/// Pokud je language="ar" pak se vrati v opacnem poradi: [value[n],separator,value[n-1],...,separator,value[0]],
		/// jinak se vrati v poradi: [value[0],separator,value[1],...,value[n]].
		/// </summary>
		/// <param name="separator">oddělovač</param>
		/// <param name="value">hodnoty</param>
		/// <returns>spojený řetězec</returns>
		public string Join(string separator, params object[] value)
		{
			// Works like NETGeniumDictionary.Join: empty values are skipped, and for "ar" the
			// order is reversed and the separator is adjusted the same way.
			StringBuilder result=new StringBuilder();
			string s;
			bool reversed=(language=="ar");
			if (reversed) {
				separator=separator.Replace('/','\\');
				if (separator==": ")
					separator=" :";
				separator=NETGeniumDictionary.Unicode_LRE+separator+NETGeniumDictionary.Unicode_LRE;
			}
			for (int i=0; i<value.Length; i++) {
				s=(value[(reversed ? value.Length-1-i : i)]).ToString();
				if (s.Length!=0) {
					if (result.Length!=0)
						result.Append(separator);
					result.Append(s);
				}
			}
			return result.ToString();
		}
	}
}
