/*
 * Tracks an evaluation period in a per-user registry cookie. StartLicProcessNORUNTIMECHECK reads
 * an XML cookie, creating one through RestartLicProcessFrom when absent, sets the static
 * registered and evaluation flags and the days left, and rewrites the cookie at most once per day.
 * GetLicense runs that check, then returns a license when registered or at runtime and otherwise
 * shows the dialog. ShowRegDialog and CheckIfReg turn a serial and key typed into EvalDialog into
 * a registration. All state is static, so the check must run before the dialog text is built.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Windows.Forms;
using KeyMaker;
using Microsoft.Win32;

namespace MelriLia.GTP
{
	internal class LicenseProvider : System.ComponentModel.LicFileLicenseProvider
	{
		/// <summary>
		/// When true, StartLicProcess runs the check at runtime as well.
		/// </summary>
		public static bool RuntimeTest = false;

		private static TimeSpan evaluationdaysleft;
		private static bool registered = false;
		private static bool evaluation = false;
		/// <summary>
		/// Step number of the last stage reached; GetLicense appends it to error messages.
		/// </summary>
		private static int errorstate = 0;

		protected override bool IsKeyValid(string key, System.Type type)
		{
			return true;
		}
		private static bool Valid(string data, string md5str)
		{
			if(KeyMaker.KeymakerLogic.CryptString(data) == md5str)
				return true;
			return false;
		}
		/// <summary>
		/// Finding the marker means a cookie existed before, so a fresh cookie dated 60 days back
		/// is written, outside the 30-day window, and the check stops with an exception.
		/// </summary>
		private static void CheckFailSafe()
		{
			RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software");
			RegistryKey rk2 = rk.OpenSubKey(KeymakerLogic.failsafekey);
			if(rk2 != null)
			{
				RestartLicProcessFrom(DateTime.Now.AddDays(-60));
				throw new Exception("reg cookie was lost eval forfeit.\n Typical scenario is that the registry keys controlling the GTP.NET evaluation has been touched in an unsupported way. \n To protect against illegal use the evaluation period has been stopped. \n Please contact melrilia to recover from this state.");
			}
		}
		/// <summary>
		/// Dates use yyMMdd; cs hashes fixed text around the four fields in this order, so changing
		/// any field breaks the match checked in StartLicProcessNORUNTIMECHECK.
		/// </summary>
		private static string CreateRegCookie(string sid, string sld,string sse, string ske)
		{
			string crc = KeymakerLogic.CryptString("torsdag" + sid + sld + sse + ske + "{CAE719FB-BE36-4b0e-81F4-5E5DC8B5CEA9}");
			return string.Format("<plex installdate=\"{0}\" lastseendate=\"{1}\" serial=\"{2}\" key=\"{3}\" cs=\"{4}\" />",sid,sld,sse,ske,crc);
		}
		private static void UpdateRegCookie(RegistryKey rk2)
		{
			UpdateRegCookie(rk2,"","");
		}
		/// <summary>
		/// Keeps installdate, sets lastseendate to today, and replaces serial and key only when
		/// both new values are non-empty. With no stored value, LoadXml gets an empty string and
		/// throws.
		/// </summary>
		private static void UpdateRegCookie(RegistryKey rk2, string serial, string key)
		{
			string newcookie = "";
			if(rk2.GetValue("regcookie") != null)
				newcookie = rk2.GetValue("regcookie").ToString();
				
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(newcookie);
			string idate = doc.DocumentElement.GetAttribute("installdate");
			string ldate = DateTime.Today.ToString("yyMMdd");
			string oserial = doc.DocumentElement.GetAttribute("serial");
			string okey = doc.DocumentElement.GetAttribute("key");
			if(serial != "" && key != "")
			{
				oserial = serial;
				okey = key;
			}
			newcookie = CreateRegCookie(idate, ldate, oserial, okey);
			rk2.SetValue("regcookie", newcookie);
		}

		/// <summary>
		/// Serials longer than two characters starting "LZ" get an "x" in front, e.g. "LZ123"
		/// becomes "xLZ123", and that form is both checked and stored. A non-matching pair changes
		/// nothing.
		/// </summary>
		private static void CheckIfReg(string aSerial, string aKey)
		{
			if(aSerial.Length > 2 && aSerial.StartsWith("LZ"))
				aSerial = "x" + aSerial;
			if(Valid(KeymakerLogic.PreRedundant + aSerial + KeymakerLogic.PostRedundant, aKey))
			{
				registered=true;
				UpdateRegCookie(GetRegCookieRegKey(), aSerial, aKey);
				MessageBox.Show("Thank you for registering!");
			}
		}
		/// <summary>
		/// If opening the full path fails, each segment is opened or created in turn. On an
		/// exception a message is shown and the key last reached is returned, possibly null.
		/// </summary>
		private static RegistryKey GetRegCookieRegKey()
		{
			RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software");
			RegistryKey rk2 = rk.OpenSubKey(KeymakerLogic.regkey, true);
			if(rk2 == null)
			{
				try
				{
					string[] split = KeymakerLogic.regkey.Split('\\');
					for(int i = 0; i < split.Length; i++)
					{
						rk2 = rk.OpenSubKey(split[i], true);
						if(rk2 == null)
							rk2 = rk.CreateSubKey(split[i]);
					
						rk = rk2;
					}
				}
				catch(Exception e)
				{
					MessageBox.Show("Reg:" + e.Message + KeymakerLogic.regkey);
				}
			}
			return rk2;
		}
		/// <summary>
		/// Besides writing the cookie, this creates the marker subkey, so a cookie later found
		/// missing is caught by CheckFailSafe.
		/// </summary>
		private static void RestartLicProcessFrom(DateTime aDate)
		{
			RegistryKey rk2 = GetRegCookieRegKey();

			string newcookie = "";

			RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software");

			errorstate = 5003;
				
			rk2 = rk.CreateSubKey(KeymakerLogic.regkey);
			errorstate = 5100;
			rk.CreateSubKey(KeymakerLogic.failsafekey);
			errorstate = 5200;
			newcookie = CreateRegCookie(aDate.ToString("yyMMdd"), DateTime.Today.ToString("yyMMdd"),"nan","0123456789012345");
			errorstate = 6000;
			rk2.SetValue("regcookie", newcookie);
		}
		/// <summary>
		/// At runtime without RuntimeTest nothing is checked and the flags keep their current
		/// values.
		/// </summary>
		private static void StartLicProcess()
		{
			if(System.ComponentModel.LicenseManager.UsageMode == LicenseUsageMode.Runtime && !RuntimeTest)
				return;

			StartLicProcessNORUNTIMECHECK();
		}

		private static void StartLicProcessNORUNTIMECHECK()
		{
			errorstate = 1000;
			RegistryKey rk2 = GetRegCookieRegKey();

			string newcookie = "";
			if(rk2 != null && rk2.GetValue("regcookie") != null)
				newcookie = rk2.GetValue("regcookie").ToString();
			errorstate = 2000;
			// No cookie: a marker already present makes CheckFailSafe throw; otherwise the
			// evaluation starts today.
			if(newcookie == "")
			{
				errorstate = 3000;
				CheckFailSafe();
				errorstate = 4000;
				RestartLicProcessFrom(DateTime.Now);
			}
			errorstate = 8000;
			newcookie = "";
			// Read again because the branch above may have just written the cookie.
			if(rk2 != null && rk2.GetValue("regcookie") != null)
				newcookie = rk2.GetValue("regcookie").ToString();
			errorstate = 9000;
			if(newcookie == "")
				CheckFailSafe();
			
			errorstate = 9100;
			XmlDocument doc = new XmlDocument();
			
			try
			{
				doc.LoadXml(newcookie);
				errorstate = 9101;
				string installdate = doc.DocumentElement.GetAttribute("installdate");
				string lastdate = doc.DocumentElement.GetAttribute("lastseendate");
				string serial = doc.DocumentElement.GetAttribute("serial");
				string key = doc.DocumentElement.GetAttribute("key");
				string cs = doc.DocumentElement.GetAttribute("cs");
					

				errorstate = 9110;
				registered = Valid(KeymakerLogic.PreRedundant + serial + KeymakerLogic.PostRedundant, key);

				errorstate = 9120;
				// A registered copy returns here, skipping the checksum, the date checks and the
				// daily update.
				if(registered)
					return;
				
				errorstate = 9130;
				if(!Valid("torsdag" + installdate + lastdate + serial + key + "{CAE719FB-BE36-4b0e-81F4-5E5DC8B5CEA9}", cs))
					throw new Exception("reg cookie tampered, eval forfit");
			
				errorstate = 9140;
				DateTime ldate = DateTime.ParseExact(lastdate, "yyMMdd", null);
			
				errorstate = 9150;
				// A last-seen or install date later than today is rejected.
				if(ldate > DateTime.Today)
					throw new Exception("clock tampering, eval forfit");
			
				errorstate = 9160;
				DateTime idate = DateTime.ParseExact(installdate, "yyMMdd", null);
				if(idate > DateTime.Today)
					throw new Exception("clock tampering, eval forfit");
			
				errorstate = 9170;
				// Example: installed on the 1st and today is the 21st, so the limit (31st) is
				// later and 10 days remain. On the 30th day after install the test fails and
				// evaluation stays false.
				if(idate.AddDays(30) > DateTime.Today)
				{
					evaluationdaysleft = new TimeSpan(idate.AddDays(30).Ticks - DateTime.Today.Ticks);
					evaluation = true;
				}
				errorstate = 9180;
				// Updating lastseendate each day keeps the future-date check above working.
				if(ldate != DateTime.Today)
					UpdateRegCookie(rk2);
			}
			catch(Exception e)
			{
				// Every failure above, parsing included, is rethrown with this prefix before its
				// own message.
				throw new Exception("cannot read reg cookie, eval forfit: " + e.Message);
			}			
			
					
		}

		/// <summary>
		/// Registered wins over evaluation, which wins over the default text; the entered pair is
		/// then checked.
		/// </summary>
		public static void ShowRegDialog()
		{
			string state = "Please un-install or aquire license A.S.A.P";
			if(evaluation)
				state = "Evaluation, days left " + evaluationdaysleft.Days;
			if(registered)
				state = "Registered copy";
			
			EvalDialog.ShowIt(state);
			CheckIfReg(EvalDialog.Serial, EvalDialog.Key);
		}
		private static bool beenHere = false;
		private static Timer timer = null;
		private static bool currentlyNagging = false;
		/// <summary>
		/// While neither registered nor evaluating, the timer starts at 200000 ms and drops 3000 ms
		/// per nag while above 10000, reaching 8000 ms after 64 nags; otherwise it is stopped and
		/// dropped. currentlyNagging keeps a tick from reopening the dialog while it is shown.
		/// </summary>
		private static void Nag()
		{
			currentlyNagging = true;
			ShowRegDialog();
			if(!registered && !evaluation)
			{
				if(timer == null)
				{
					timer = new Timer();
					timer.Tick +=new EventHandler(NagTick);
					timer.Interval = 200000;
				}
				if(timer.Interval > 10000)
					timer.Interval -= 3000;
				timer.Enabled = true;
			}
			else
				if(timer != null)
				{
					timer.Enabled = false;
					timer = null;
				}
			currentlyNagging = false;
		}
		private static void NagTick(object sender, EventArgs ea)
		{
			if(!currentlyNagging)
				Nag();
		}

		/// <summary>
		/// A failed check is shown with errorstate and not rethrown. Otherwise the dialog shows at
		/// most once until a failed check resets beenHere; later calls return null.
		/// </summary>
		public override License GetLicense(LicenseContext context, System.Type type, object instance, bool allowExceptions)
		{
			try
			{
				StartLicProcess();
			}
			catch(Exception e)
			{
				beenHere = false;
				MessageBox.Show(e.Message + errorstate.ToString());
			}
			if(registered || (LicenseManager.UsageMode == LicenseUsageMode.Runtime))
			{
				phLic ret11 = new phLic("Whatever");
				return ret11;
			}
			
			if(beenHere)
				return null;
			
			Nag();
			
			beenHere = true;
			return null;
			
		}

		/// <summary>
		/// License object returned by GetLicense; its key is the fixed text passed in and Dispose
		/// does nothing.
		/// </summary>
		private class phLic : License
		{
			private string lic = "";
			public override string LicenseKey
			{
				get
				{
					return lic;
				}
			}
			internal phLic(string aLic)
			{
				lic = aLic;
			}
			public override void Dispose()
			{}
		}

		/// <summary>
		/// Runs the check regardless of usage mode.
		/// </summary>
		internal static void InitEvaluation()
		{
			StartLicProcessNORUNTIMECHECK();
		}
	}
}
