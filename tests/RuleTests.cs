/*
 * Checks the rules beneath the jobs. It covers how UpdatesAvailable treats a version dependency
 * and an uninstalled runtime, and that DownloadPackage rejects a package whose hash differs. It
 * also checks that an unreadable manifest ends Main with one message box. Main's private members
 * are reached through reflection, and each test builds the registry state or settings it needs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace CyteTia.Tests
{
	// The rules and error paths that the jobs rest on
	public class RuleTests
	{
		[Fact]
		public void UpdatesAvailableRespectsVersionDependencyAndInstalledRuntimes()
		{
			Fixture.Registry();
			Component module = new Component();
			module.package = PackageType.msi;
			module.ModuleCode = "AX09";
			module.Version = "1.0";
			module.VersionDependency = "99.0";
			Component runtime = new Component();
			runtime.package = PackageType.runtime;
			runtime.ProductCode = "{RUNTIME}";

			// A module that needs a newer CyteTia makes no update; a missing runtime does, and its dependencies are checked
			Assert.False(Program.UpdatesAvailable(new Component[] { module }, Constants.COMPANY));
			Assert.False(module.Update);
			runtime.Components = new Component[] { module };
			module.VersionDependency = null;
			Assert.True(Program.UpdatesAvailable(new Component[] { runtime }, Constants.COMPANY));
			Assert.True(runtime.Update);
			Assert.True(module.Update);

			// The runtime's product code is now installed and its dependencies are dropped. Update
			// is cleared first, so the later assertion shows that the check leaves it false.
			runtime.Update = false;
			runtime.Components = null;
			Fixture.Install("{RUNTIME}");
			Assert.False(Program.UpdatesAvailable(new Component[] { runtime }, Constants.COMPANY));
			Assert.False(runtime.Update);
		}

		[Fact]
		public void DownloadChecksThePackageHash()
		{
			ConnectionSettings settings = Fixture.Settings("http");
			Main main = new Main();
			// Main's private settings field is filled by reflection, which gives DownloadPackage
			// its server without running the form.
			typeof(Main).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, settings);
			MethodInfo download = typeof(Main).GetMethod("DownloadPackage", BindingFlags.NonPublic | BindingFlags.Instance);
			Component component = Program.GetManifest(settings).Components[1];
			Assert.True((bool)download.Invoke(main, new object[] { component }));
			// Replacing the expected hash makes the same download report failure.
			component.Hash = new string('0', 64);
			Assert.False((bool)download.Invoke(main, new object[] { component }));
		}

		[Fact]
		public void AnUnreadableManifestEndsTheRunWithItsMessage()
		{
			ConnectionSettings settings = Fixture.Settings("http");
			// The server is moved to a local address that cannot serve the manifest. The settings
			// are written to a fresh temp folder, which then becomes the current directory.
			settings.Server = "127.0.0.1:9";
			string sFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(sFolder);
			using (FileStream stream = File.Create(Path.Combine(sFolder, "ConnectionSettings.xml")))
			{
				new XmlSerializer(typeof(ConnectionSettings)).Serialize(stream, settings);
			}
			Directory.SetCurrentDirectory(sFolder);
			Program.LogFile = new StreamWriter(new MemoryStream());

			Main main = new Main();
			// Exactly one message box appears, and the disposed form shows that the run ended.
			Assert.Single(Fixture.MessageBoxes(delegate { Application.Run(main); }));
			Assert.True(main.IsDisposed);
		}
	}
}
