/*
 * Tests the evaluation licence from end to end. RunProgram runs the registration program's form
 * and reads the EvalDialog it shows, InstalledDaysAgo rewinds the recorded install date through
 * the provider's own call, and the registry cookie is read and altered directly. Each test that
 * depends on the install date sets that date itself. The tamper test ends by writing a valid
 * cookie again, so the registry is left readable.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using KeyMaker;
using MelriLia.GTP;
using Microsoft.Win32;
using Xunit;

namespace GanttTests
{
	/// <summary>
	/// The registration program and the evaluation check, behind the check as it stands. The
	/// test command gives them a throwaway HOME, where Mono keeps its registry.
	/// </summary>
	public class LicenceTests
	{
		static Type Provider
		{
			// The provider type is looked up by name in Form1's assembly and is reached only
			// through reflection here.
			get { return typeof(Form1).Assembly.GetType("MelriLia.GTP.LicenseProvider"); }
		}
		static string Label(Form f, string name)
		{
			return f.Controls[name].Text;
		}
		/// <summary>
		/// Runs the registration program; the dialog's state text is returned after typing the
		/// serial and key and pressing Close.
		/// </summary>
		static string RunProgram(string serial, string key)
		{
			string state = null;
			// The state label is read before the serial and key are typed, so it holds the state
			// the dialog opened with.
			Timer t = Ui.WhenShown<EvalDialog>(delegate(EvalDialog d)
			{
				state = Label(d, "StateLabel");
				d.Controls["SerialNoText"].Text = serial;
				d.Controls["KeyText"].Text = key;
				((Button)d.Controls["CloseButton"]).PerformClick();
			});
			Form1 f = new Form1();
			// Blocks until the form closes; in the meantime the timer does the typing and clicks
			// Close.
			Application.Run(f);
			t.Dispose();
			Assert.True(f.IsDisposed);
			return state;
		}
		/// <summary>
		/// Moves the install date back through the code's own call; the check's state starts
		/// afresh as in a new process.
		/// </summary>
		static void InstalledDaysAgo(int days)
		{
			Ui.CallOn(Provider, null, "RestartLicProcessFrom", DateTime.Now.AddDays(-days));
			// Clearing the static evaluation flag makes the next check run again instead of
			// keeping the earlier result.
			Provider.GetField("evaluation", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
		}
		static RegistryKey CookieKey()
		{
			return Registry.CurrentUser.OpenSubKey(@"Software\melriLia\{BF785843-8CC5-4b75-9E4F-21ED652EE624}", true);
		}

		[Fact]
		public void EvaluationCountsDownExpiresAndRefusesATamperedCookie()
		{
			// A first run records the install date as today, leaving all 30 days.
			Assert.Equal("Evaluation, days left 30", RunProgram("LZ1234", "0123456789ABCDEF"));
			string cookie = CookieKey().GetValue("regcookie").ToString();
			Assert.Contains("serial=\"nan\"", cookie);

			InstalledDaysAgo(12);
			// Installed 12 days ago: 30 - 12 = 18 days left.
			Assert.Equal("Evaluation, days left 18", RunProgram("", ""));

			InstalledDaysAgo(31);
			// After the 30 days, the dialog shows the expiry text whatever is typed.
			Assert.Equal("Please un-install or aquire license A.S.A.P", RunProgram("x", "y"));

			RegistryKey k = CookieKey();
			// Inserting a digit into the stored install date makes InitEvaluation refuse the
			// cookie. Because it is called through reflection, its exception arrives wrapped in
			// TargetInvocationException.
			k.SetValue("regcookie", k.GetValue("regcookie").ToString().Replace("installdate=\"", "installdate=\"9"));
			TargetInvocationException e = Assert.Throws<TargetInvocationException>(delegate { Ui.CallOn(Provider, null, "InitEvaluation"); });
			Assert.Contains("reg cookie tampered, eval forfit", e.InnerException.Message);
			// Writes a valid cookie again so later runs can read it.
			InstalledDaysAgo(31);
		}

		[Fact(Skip = "Mono 6.8 from Debian 12 finds xdg-open but never starts it (ShellExecuteEx_internal keeps the first try's failure): Process.Start fails with 'Cannot find the specified file'")]
		public void TheLinkHandsTheProductPageToTheDesktopOpener()
		{
			string dir = Path.Combine(Path.GetTempPath(), "opener" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string log = Path.Combine(dir, "log");
			File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$@\" > " + log + "\n");
			// The script writes whatever arguments it gets to the log, and PATH is prefixed with
			// its directory so it is found first.
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
			try
			{
				EvalDialog d = new EvalDialog();
				LinkLabel link = (LinkLabel)d.Controls["linkLabel1"];
				Ui.CallOn(typeof(LinkLabel), link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
				// Polls up to 50 times at 100 ms, about 5 seconds, for the opener to run.
				for (int i = 0; i < 50 && !File.Exists(log); i++)
					System.Threading.Thread.Sleep(100);
				Assert.Equal("http://www.melrilia.example/gtpnet.htm", File.ReadAllText(log).Trim());
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void KeymakerPublicCalls()
		{
			string[] help = KeymakerLogic.Help_Url("MyApp.EXE");
			// The application name comes back lower-cased on the second line.
			Assert.Equal("ApplicationName = myapp.exe", help[1]);
			Assert.StartsWith("RegistrationNumber = ", help[0]);
			Assert.False(KeymakerLogic.x("http://host/app", "0123456789ABCDEF0123456789ABCDEF", "someone"));
			Assert.False(KeymakerLogic.RuntimeKeyPresent());
		}

		class DesignContext : LicenseContext
		{
			/// <summary>
			/// Reports design time, so a Gantt built under this context takes its design-mode
			/// licence path.
			/// </summary>
			public override LicenseUsageMode UsageMode
			{
				get { return LicenseUsageMode.Designtime; }
			}
		}

		[Fact]
		public void GanttRunsAnywhereAtRunTimeAndNagsAnExpiredCopyInDesignMode()
		{
			InstalledDaysAgo(31);
			// At run time, an expired install still constructs a Gantt.
			using (Gantt runtime = new Gantt())
				Assert.NotNull(runtime.Grid);

			string nag = null;
			Timer t = Ui.WhenShown<EvalDialog>(delegate(EvalDialog d)
			{
				nag = Label(d, "StateLabel");
				d.Close();
			});
			LicenseContext old = LicenseManager.CurrentContext;
			LicenseManager.CurrentContext = new DesignContext();
			try
			{
				// In design mode, the expired copy shows the dialog, which the timer reads and
				// closes, and the constructor throws LicenseException.
				Assert.Throws<LicenseException>(delegate { new Gantt(); });
			}
			finally
			{
				// The global licence context is restored even when the assertion fails.
				LicenseManager.CurrentContext = old;
				t.Dispose();
			}
			Assert.Equal("Please un-install or aquire license A.S.A.P", nag);
		}
	}
}
