/*
 * Derives and checks hex keys built from hashes. CryptString hashes text with MD5, falling back to
 * SHA1 if anything in that attempt throws, and ToHex writes the digest as uppercase hex, so every
 * check is a string comparison against such a hex value. GRK builds its input from a registration
 * name and the name GetAppName finds, and y tries four spellings of that name; x does the same
 * with a URL. Both y and x store their outcome in the shared static _runtimeKeyPresent, so
 * RuntimeKeyPresent reports whichever call ran last.
 */
using System;
using System.Reflection;
using System.Threading;


namespace KeyMaker
{
	/// <summary>
	/// Takes care of the licensing logic
	/// </summary>
	public class KeymakerLogic
	{
		/// <summary>
		/// Returns two "name = value" lines for display; p is lowercased to match the lowercasing x
		/// applies to URLs.
		/// </summary>
		public static string[] Help_Url(string p)
		{
			string[] ret = new string[2];
			ret[0] = "RegistrationNumber = plexGTP30XXX<from your purchase delivery email>";
			ret[1] = "ApplicationName = " + p.ToLower();
			return ret;
		}

		
		
		/// <summary>
		/// Like Help_Url, but the name comes from GetAppName, so it equals the name GRK hashes
		/// under option 0.
		/// </summary>
		internal static string[] Help_Assembly(Assembly assembly)
		{
			string[] ret = new string[2];
			ret[0] = "RegistrationNumber = plexGTP30XXX<from your purchase delivery email>";
			ret[1] = "ApplicationName = " + GetAppName(assembly);
			return ret;
		}
	

		/// <summary>
		/// Fixed text placed before and after a serial before it is hashed; LicenseProvider
		/// compares that hash with the user's key.
		/// </summary>
		internal static string PreRedundant = @"public";
		internal static string PostRedundant = "private";
		/// <summary>
		/// Both paths are opened under HKCU\Software by LicenseProvider: the first holds the cookie
		/// value, and the mere existence of the second marks that a cookie was once written.
		/// </summary>
		internal static string regkey = @"melriLia\{BF785843-8CC5-4b75-9E4F-21ED652EE624}";
		internal static string failsafekey = @"Microsoft\{C0E1FCE8-9468-4016-B047-059364FAABAD}";

		/// <summary>
		/// Option 0 keeps the name, 1 cuts it at the last dot, 2 appends ".exe", 3 appends ".dll";
		/// any other value acts like 0. Example: name "app.tools" and registration "R" give "R_app"
		/// under option 1 and "R_app.tools.exe" under option 2.
		/// </summary>
		private static string GRK(string registrationname, int option, Assembly aEntryAsm) 
		{
			string an = GetAppName(aEntryAsm);
			
			if(option == 1)
			{
				if(an.LastIndexOf('.') != -1)
					an = an.Substring(0,an.LastIndexOf('.'));
			}
			if(option == 2)
			{
				an += ".exe";
			}
			if(option == 3)
			{
				an += ".dll";
			}

			string s = registrationname + "_" + an;					
			
			return CryptString(s);
		}
		/// <summary>
		/// Falls back from the assembly's simple name to the domain's ApplicationName and then to
		/// its FriendlyName. Stripping ".vshost" makes a hosted debug process match the plain name,
		/// e.g. "MyApp.vshost" becomes "myapp".
		/// </summary>
		private static string GetAppName(Assembly aEntryAsm)
		{
			string appname;

			if(aEntryAsm != null && aEntryAsm.GetName() != null)
				appname = aEntryAsm.GetName().Name;
			else
				if(AppDomain.CurrentDomain != null	&& AppDomain.CurrentDomain.SetupInformation != null && AppDomain.CurrentDomain.SetupInformation.ApplicationName != null)
					appname = AppDomain.CurrentDomain.SetupInformation.ApplicationName.ToLower();
				else
					if(AppDomain.CurrentDomain != null)
						appname = AppDomain.CurrentDomain.FriendlyName.ToLower();
					else
						appname = Thread.GetDomain().FriendlyName.ToLower();
			// The assembly-name branch is not lowercased above, so this is where every branch gets
			// the same case.
			appname = appname.ToLower();
			appname = appname.Replace(".vshost", "");
			return appname;
		}

		/// <summary>
		/// Tries options 0 to 3 in order and stops at the first match; the fixed phrase compared
		/// last also yields true.
		/// </summary>
		internal static bool y(string runtimekey, string registrationname, Assembly aEntryAsm) 
		{
			_runtimeKeyPresent = GRK(registrationname, 0, aEntryAsm) == runtimekey;

			if(!_runtimeKeyPresent)
			_runtimeKeyPresent = GRK(registrationname, 1, aEntryAsm) == runtimekey;
			if(!_runtimeKeyPresent)
				_runtimeKeyPresent = GRK(registrationname, 2, aEntryAsm) == runtimekey;
			if(!_runtimeKeyPresent)
				_runtimeKeyPresent = GRK(registrationname, 3, aEntryAsm) == runtimekey;
			
			if(!_runtimeKeyPresent) _runtimeKeyPresent = runtimekey == @"I DO NOT WANT TO SEND ANY FEEDBACK TO MELRILIA AND HENCE DO NOT WANT TO USE RUNTIMEKEYS";
			return _runtimeKeyPresent;
		}
		/// <summary>
		/// The URL is lowercased before hashing, so keys match regardless of URL case; a null url
		/// throws.
		/// </summary>
		public static bool x(string url, string runtimekey, string registrationname) 
		{
			string s = registrationname + "_" + url.ToLower();
			_runtimeKeyPresent = CryptString(s) == runtimekey;
			return _runtimeKeyPresent;
		}
		public static bool RuntimeKeyPresent()
		{
			return _runtimeKeyPresent;
		}
	

		/// <summary>
		/// ASCII encoding turns every non-ASCII character into the same byte, so inputs differing
		/// only there hash alike. Output is 32 hex characters from MD5, or 40 from SHA1.
		/// </summary>
		internal static string CryptString(string s) 
		{
			System.Security.Cryptography.MD5 hasher;
			byte[] hashed;
			try
			{
			    hasher = new System.Security.Cryptography.MD5CryptoServiceProvider();
			    hashed = hasher.ComputeHash(System.Text.Encoding.ASCII.GetBytes(s));
				return ToHex(hashed);
			}
			catch
			{
				System.Security.Cryptography.SHA1CryptoServiceProvider hash = new System.Security.Cryptography.SHA1CryptoServiceProvider();
			    hashed = hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(s));
				return ToHex(hashed);
			}
			
		}
	

		/// <summary>
		/// Shared by x and y; it stays false until one of them has run.
		/// </summary>
		private static bool _runtimeKeyPresent = false;

		/// <summary>
		/// Comparison is exact and case-sensitive, and ToHex produces uppercase letters, so md5str
		/// must be uppercase to match.
		/// </summary>
		internal static bool Valid(string data, string md5str)
		{
			if(KeymakerLogic.CryptString(data) == md5str)
				return true;
			return false;
		}

		/// <summary>
		/// Each byte yields two digits, high half first, and leading zeros are kept: 175 gives t =
		/// 10 and r = 15, so "AF"; 5 gives "05".
		/// </summary>
		private static string ToHex(byte[] x)
		{
			string ret = "";

			for(int i = 0; i < x.Length; i++)
			{
				int t = (int)Math.Floor(x[i] / 16D);
				int r = x[i] % 16;
				ret += ToHex(t);
				ret += ToHex(r);
			}
			return ret;
		}
		/// <summary>
		/// Both callers pass a half byte, so only 0 to 15 arrive here.
		/// </summary>
		private static string ToHex(int x)
		{
			switch(x)
			{
				case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
					return x.ToString();
				case 10:
					return "A";
				case 11:
					return "B";
				case 12:
					return "C";
                case 13:
					return "D";
				case 14:
                    return "E";
				case 15:
					return "F";
				default:
					return "error";
			}
		}
	}
	
	
}
