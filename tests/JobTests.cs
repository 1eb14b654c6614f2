/*
 * Drives the updater's jobs end to end. Each test first rewrites HKLM through Fixture.Registry,
 * then calls Program or Main. It then checks registry values, Component.Update flags, closed
 * message boxes and downloaded files. Manifests are read with the http and ftp connection settings
 * found under the fixture folder. Tests that run Main first point the current directory at a
 * folder that holds ConnectionSettings.xml. The tests share static state: Program.LogFile,
 * Program.NoPrompt and the thread's UI culture. The assembly attribute in Fixture turns off
 * parallel runs, so tests do not change that state under one another.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace CyteTia.Tests
{
	// One test for each job of shared/JOBS.md, against the stand-ins that run.sh starts
	public class JobTests
	{
		[Fact]
		public void CheckOverHttpFlagsMissingAndNewerModules()
		{
			// With no modules registered, the run counts as a full install, and the first
			// top-level component is flagged.
			Fixture.Registry();
			Assert.False(RegistryKeys.IsUpdate(Constants.COMPANY));
			Manifest manifest = Program.GetManifest(Fixture.Settings("http"));
			Assert.True(Program.UpdatesAvailable(manifest.Components, Constants.COMPANY));
			Assert.True(manifest.Components[0].Update);

			// AX03, a dependency of AX01, is newer on the server
			Fixture.Registry("AX01 2.1.0", "AX02 1.5.0", "AX03 3.0.1");
			Assert.True(RegistryKeys.IsUpdate(Constants.COMPANY));
			manifest = Program.GetManifest(Fixture.Settings("http"));
			Assert.True(Program.UpdatesAvailable(manifest.Components, Constants.COMPANY));
			// The parent stays unflagged at its registered version, while only its dependency is
			// flagged.
			Assert.False(manifest.Components[0].Update);
			Assert.True(manifest.Components[0].Components[0].Update);

			// The runtime, a dependency of AX01 too, is missing until installed
			Fixture.Registry("AX01 2.1.0", "AX02 1.5.0", "AX03 3.0.2");
			manifest = Program.GetManifest(Fixture.Settings("http"));
			Assert.True(Program.UpdatesAvailable(manifest.Components, Constants.COMPANY));
			// Registering the runtime's product code under the uninstall key is enough for the
			// next check to find nothing to update, and no module key is touched.
			Fixture.Install(manifest.Components[0].Components[1].ProductCode);
			Assert.False(Program.UpdatesAvailable(manifest.Components, Constants.COMPANY));
		}

		[Fact]
		public void CheckOverFtpReadsTheSameManifest()
		{
			// Serializing both manifests back to XML compares every field at once. The Contains
			// check ensures the two texts are not equal merely because both reads came back empty.
			XmlSerializer serializer = new XmlSerializer(typeof(Manifest));
			StringWriter http = new StringWriter();
			StringWriter ftp = new StringWriter();
			serializer.Serialize(http, Program.GetManifest(Fixture.Settings("http")));
			serializer.Serialize(ftp, Program.GetManifest(Fixture.Settings("ftp")));
			Assert.Contains("<ModuleCode>AX03</ModuleCode>", ftp.ToString());
			Assert.Equal(http.ToString(), ftp.ToString());
		}

		[Fact]
		public void InstallDownloadsAndInstallsTheFlaggedPackages()
		{
			Fixture.Registry();
			// The package is expected in the temp folder under its file name. Deleting it first
			// means the final byte comparison shows a fresh download.
			string sPackage = Path.GetTempPath() + "AXRuntime.exe";
			File.Delete(sPackage);
			Directory.SetCurrentDirectory(Path.Combine(Fixture.Stubs, "http"));
			Program.LogFile = new StreamWriter(new MemoryStream());
			// NoPrompt is set so the run needs no answer from the user, and it is cleared again
			// once Application.Run returns.
			Program.NoPrompt = true;

			Main main = new Main();
			bool bExitEnabled = false;
			string sStatus = null;
			// The button state and status text are captured when the form is first shown, by which
			// point the install has finished. The Exit click then ends Application.Run so the
			// assertions can follow.
			main.Shown += delegate
			{
				bExitEnabled = Fixture.Find(main, "btnExit").Enabled;
				sStatus = Fixture.Find(main, "lblStatus").Text;
				((Button)Fixture.Find(main, "btnExit")).PerformClick();
			};
			// No message box or other dialog may appear during the whole run.
			Assert.Empty(Fixture.MessageBoxes(delegate { Application.Run(main); }));
			Program.NoPrompt = false;

			Assert.True(bExitEnabled);
			Assert.Equal("Installation complete.", sStatus);
			Assert.True(main.IsDisposed);
			Assert.Equal(File.ReadAllBytes(Path.Combine(Fixture.Stubs, "server/illustrations/AXRuntime.exe")), File.ReadAllBytes(sPackage));
		}

		[Fact]
		public void SkipRefreshesTheExpirationDates()
		{
			// The dates are relative to today: AX02 expires in 10 days, while AX03 and AX04 expire
			// in a year.
			Fixture.Registry("AX01 2.0.0", "AX02 1.0.0 " + Date(10), "AX03 3.0.0 " + Date(365), "AX04 1.0.0 " + Date(365));
			Manifest manifest = new Manifest();
			manifest.StringTable = new StringTable();
			manifest.StringTable.SkipInstall = new LocalizedString[] { new LocalizedString() };
			manifest.StringTable.SkipInstall[0].Value = "Expired";
			manifest.Components = new Component[] { Flagged("AX01", null), Flagged("AX02", null), Flagged("AX03", Date(20)), Flagged("AX04", null), Flagged("AX05", null) };
			// AX04 becomes the only component not flagged, and AX05 has no module key at all.
			manifest.Components[3].Update = false;

			Assert.Empty(Fixture.MessageBoxes(delegate { Program.UpdateExpirationDates(manifest); }));
			// AX01 had no date, so it gets today plus DaysToExpiration (60). AX02 keeps its 10
			// days although 60 are offered, so an earlier existing date is kept. AX03's absolute
			// date of 20 days replaces its year. AX04, not flagged, keeps its year, and AX05 gains
			// no key.
			Assert.Equal(Date(60), Expiration("AX01"));
			Assert.Equal(Date(10), Expiration("AX02"));
			Assert.Equal(Date(20), Expiration("AX03"));
			Assert.Equal(Date(365), Expiration("AX04"));
			Assert.Null(RegistryKeys.GetModuleInfo("AX05", Constants.COMPANY));

			// An expiration date already passed is told
			Fixture.Registry("AX01 2.0.0 " + Date(-1));
			// With only AX01 registered, and its date set to yesterday, the run shows
			// SkipInstall's text exactly once.
			Assert.Equal(new[] { "Expired" }, Fixture.MessageBoxes(delegate { Program.UpdateExpirationDates(manifest); }));
		}

		[Fact]
		public void UninstallRunsEachModulesUninstallString()
		{
			Fixture.Registry("AX01 2.0.0", "AX02 1.0.0");
			// AX02 keeps its module key but loses its uninstall entry. UninstallPackage therefore
			// returns false for AX02, while AX01's uninstall string gives true.
			Registry.LocalMachine.DeleteSubKeyTree(Constants.UNINSTALL_KEY + "\\{AX02-1.0.0}");
			Assert.True(Program.UninstallPackage(RegistryKeys.GetModuleInfo("AX01", Constants.COMPANY)));
			Assert.False(Program.UninstallPackage(RegistryKeys.GetModuleInfo("AX02", Constants.COMPANY)));

			Splash splash = new Splash();
			Program.RemoveAllModules(splash);
			// The label keeps the last status shown. The pattern accepts either module as the last
			// one and expects the module code in lower case.
			Assert.Matches("^Removing module ax0[12]\\.\\.\\.$", splash.Controls[0].Text);
		}

		[Fact]
		public void BlockAutoUpdateFollowsTheRegistry()
		{
			Fixture.Registry();
			// Updates are not blocked when the main key is missing or the value is 0; the value 1
			// blocks them.
			Assert.False(RegistryKeys.BlockAutoUpdate(Constants.COMPANY));
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(String.Format(Constants.MAIN_KEY, Constants.COMPANY)))
			{
				key.SetValue(Constants.BLOCK_VALUE, 0);
				Assert.False(RegistryKeys.BlockAutoUpdate(Constants.COMPANY));
				key.SetValue(Constants.BLOCK_VALUE, 1);
				Assert.True(RegistryKeys.BlockAutoUpdate(Constants.COMPANY));
			}
		}

		[Fact]
		public void LanguagePicksTheCulturesTexts()
		{
			LocalizedString[] strings = new LocalizedString[] { new LocalizedString(), new LocalizedString() };
			strings[0].culture = "en";
			strings[0].Value = "Exit";
			strings[1].culture = "fr";
			strings[1].Value = "Quitter";
			// fr-CA picks the fr entry. de-DE has no matching entry and also gets the English
			// text.
			Assert.Equal("Quitter", Program.GetLocalizedString(strings, new CultureInfo("fr-CA")));
			Assert.Equal("Exit", Program.GetLocalizedString(strings, new CultureInfo("en-CA")));
			Assert.Equal("Exit", Program.GetLocalizedString(strings, new CultureInfo("de-DE")));

			// Changing the thread's UI culture switches both Program.rm's strings and the texts of
			// a newly built Main. It is set back to en-CA because other tests compare English
			// texts.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-CA");
			Assert.Equal("Installation terminée.", Program.rm.GetString("InstallComplete"));
			Assert.Equal("Quitter", Fixture.Find(new Main(), "btnExit").Text);
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-CA");
			Assert.Equal("Installation complete.", Program.rm.GetString("InstallComplete"));
			Assert.Equal("Exit", Fixture.Find(new Main(), "btnExit").Text);
		}

		/// <summary>
		/// Formats today plus the given number of days as yyyy-MM-dd, the form in which expiration
		/// values are stored.
		/// </summary>
		static string Date(int iDays)
		{
			return DateTime.Today.AddDays(iDays).ToString("yyyy-MM-dd");
		}

		static string Expiration(string sModuleCode)
		{
			return RegistryKeys.GetModuleInfo(sModuleCode, Constants.COMPANY).ExpirationDate;
		}

		/// <summary>
		/// Builds a component flagged for update, with 60 days to expiration and an optional
		/// absolute date.
		/// </summary>
		static Component Flagged(string sModuleCode, string sAbsoluteExpirationDate)
		{
			Component component = new Component();
			component.ModuleCode = sModuleCode;
			component.DaysToExpiration = 60;
			component.AbsoluteExpirationDate = sAbsoluteExpirationDate;
			component.Update = true;
			return component;
		}
	}
}
