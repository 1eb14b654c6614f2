using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyteTia.Tests
{
	// The stand-ins' settings, HKLM (the folder that MONO_REGISTRY_PATH names, see run.sh) and the message boxes of the tests.
	static class Fixture
	{
		public static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Fixture).Assembly.Location), "../../../../stubs"));

		public static ConnectionSettings Settings(string sConnectionType)
		{
			using (FileStream stream = File.OpenRead(Path.Combine(Stubs, sConnectionType, "ConnectionSettings.xml")))
			{
				return (ConnectionSettings)new XmlSerializer(typeof(ConnectionSettings)).Deserialize(stream);
			}
		}

		// Empties HKLM, then registers each module given as "ModuleCode Version [ExpirationDate]", installed as {ModuleCode-Version}
		public static void Registry(params string[] modules)
		{
			Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Welnotor", false);
			Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Constants.UNINSTALL_KEY, false);
			foreach (string sModule in modules)
			{
				string[] parts = sModule.Split(' ');
				string sProductCode = "{" + parts[0] + "-" + parts[1] + "}";
				using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(String.Format(Constants.MODULE_KEY, Constants.COMPANY) + "\\" + parts[0]))
				{
					key.SetValue(Constants.LATEST_VERSION_VALUE, parts[1]);
					key.SetValue(Constants.PRODUCT_CODE_VALUE, sProductCode);
					if (parts.Length > 2)
					{
						key.CreateSubKey(Constants.DATA_SUBKEY).SetValue(Constants.EXPIRATION_DATE_VALUE, parts[2]);
					}
				}
				Install(sProductCode);
			}
		}

		public static void Install(string sProductCode)
		{
			Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Constants.UNINSTALL_KEY + "\\" + sProductCode).SetValue(Constants.UNINSTALL_STRING_VALUE, "MsiExec.exe /I" + sProductCode);
		}

		// Runs the action on this thread, closing each message box or other dialog it shows; returns their texts
		public static List<string> MessageBoxes(Action action)
		{
			List<string> texts = new List<string>();
			Timer timer = new Timer();
			timer.Interval = 100;
			DateTime deadline = DateTime.Now.AddMinutes(1);
			timer.Tick += delegate
			{
				// A form left to wait forever can't be ended from here: end the run
				if (DateTime.Now > deadline)
				{
					Console.WriteLine("A form has waited for a minute: the tests stop");
					Environment.Exit(1);
				}
				foreach (Form form in new ArrayList(Application.OpenForms))
				{
					if (form.GetType().Assembly != typeof(Main).Assembly)
					{
						// Mono's MessageBox keeps its text here; another dialog (an unhandled exception's) goes by its type
						FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
						string sText = text != null ? (string)text.GetValue(form) : form.GetType().Name;
						texts.Add(sText);
						Console.WriteLine("Closed: " + sText);
						form.Close();
					}
				}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				timer.Dispose();
			}
			return texts;
		}

		public static Control Find(Form form, string sName)
		{
			return form.Controls.Find(sName, true)[0];
		}
	}
}
