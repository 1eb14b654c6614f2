using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;

namespace CyteTia
{
	internal static class Program
	{
		public static int Language = 0;
		public static bool QuietMode = false;
		public static bool NoPrompt = false;
		public static string CommandLine = "";
		public static StreamWriter LogFile = null;
		public static SingleAssemblyComponentResourceManager rm = new SingleAssemblyComponentResourceManager(typeof(CyteTia.Properties.Resources));

		[DllImport("user32")]
		private static extern void SetForegroundWindow(IntPtr hWnd);

		public static bool IsElevated
		{
			get
			{
				return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
			}
		}

		public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Any chain, name or availability error rejects the server certificate.
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		public static string GetLocalizedString(LocalizedString[] strings, System.Globalization.CultureInfo culture)
		{
			foreach (LocalizedString localizedString in strings)
			{
				// Entries match by prefix of the culture name, so an entry for "fr" matches
				// "fr-CA". Entries with a null culture never match.
				if (localizedString.culture != null && localizedString.culture ==  culture.Name.Substring(0, localizedString.culture.Length))
				{					
					return localizedString.Value;
				}
			}

			// Without a match the first entry is the fallback, so the array must not be empty.
			return strings[0].Value;
		}

		public static string GetLocalizedString(LocalizedString[] strings)
		{
			return GetLocalizedString(strings, System.Threading.Thread.CurrentThread.CurrentUICulture);
		}


		// Shortcut functions to create FTP and HTTP web requests from connection settings
		//
		public static FtpWebRequest CreateFtpWebRequest(ConnectionSettings settings, string sServer, string sLocation, string sFile, bool bUseBinary, string sMethod)
		{
			// Format the absolute URL
			string sURL = "";
			sURL += (sServer != null) ? sServer + "/" : settings.Server + "/";
			sURL += (sLocation != null) ? sLocation + "/" : settings.Location + "/";
			sURL += sFile;

			// Create the request
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create(settings.ConnectionType.ToString() + "://" + sURL);
			request.KeepAlive = true;
			request.EnableSsl = settings.Secure;

			// Set server certificate validation callback
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

			// Send credentials
			request.Credentials = new NetworkCredential(settings.UserName, settings.Password);
			request.UseBinary = bUseBinary;
			request.Method = sMethod;
			return request;
		}

		public static HttpWebRequest CreateHttpWebRequest(ConnectionSettings settings, string sServer, string sLocation, string sFile, string sMethod)
		{
			// Format the absolute URL
			string sURL = "";
			sURL += (sServer != null) ? sServer + "/" : settings.Server + "/";
			sURL += (sLocation != null) ? sLocation + "/" : settings.Location + "/";
			sURL += sFile;

			// Create the request
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(settings.ConnectionType.ToString() + "://" + sURL);
			request.UserAgent = "Welnotor Update";
			request.KeepAlive = true;

			// Set server certificate validation callback
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

			// Send credentials
			request.Credentials = new NetworkCredential(settings.UserName, settings.Password);
			request.Method = sMethod;
			return request;
		}


		// Retrieve the list of updates from the server manifest.
		//
		public static Manifest GetManifest(ConnectionSettings settings)
		{
			XmlSerializer manifestSerializer = new XmlSerializer(typeof(Manifest));
			XmlReaderSettings readerSettings = new XmlReaderSettings();
			// A manifest containing a DTD is rejected with an exception rather than processed, and
			// no external resources are resolved.
			readerSettings.DtdProcessing = DtdProcessing.Prohibit;
			readerSettings.XmlResolver = null;

			// Retrieve the file list
			try 
			{
				if (settings.ConnectionType == ConnectionType.ftp)
				{
					FtpWebRequest request = CreateFtpWebRequest(settings, null, null, settings.Manifest, true, WebRequestMethods.Ftp.DownloadFile);
					FtpWebResponse response = (FtpWebResponse)request.GetResponse();
					return (Manifest)manifestSerializer.Deserialize(XmlReader.Create(response.GetResponseStream(), readerSettings));
				}
				else if (settings.ConnectionType == ConnectionType.http)
				{
					HttpWebRequest request = CreateHttpWebRequest(settings, null, null, settings.Manifest, "GET");
					HttpWebResponse response = (HttpWebResponse)request.GetResponse();
					return (Manifest)manifestSerializer.Deserialize(XmlReader.Create(response.GetResponseStream(), readerSettings));
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message);
				// Null means the manifest could not be fetched, and OnLoad then skips all update
				// logic. A connection type that is neither ftp nor http yields an empty manifest
				// instead.
				return null;
			}
			return new Manifest();
		}

		// Compare the versions
		//
		static bool IsModuleNewer(string sRemoteVersion, string sLocalVersion)
		{
			// Both strings must parse as System.Version, or an exception is thrown. Parts compare
			// numerically, so "1.2.10" is newer than "1.2.9".
			Version remoteVersion = new Version(sRemoteVersion);
			Version localVersion = new Version(sLocalVersion);

			// System.Version is a sealed class which implements IComparable
			return (remoteVersion.CompareTo(localVersion) > 0);
		}


		// Iterate the component list and flag the components that are newer than registry data.
		//
		public static bool UpdatesAvailable(Component[] components, string sCompany)
		{
			bool bUpdatesAvailable = false;

			if (components == null)
			{
				return false;
			}

			// Iterate the components to find installs
			for (int i = 0; i < components.Length; i++)
			{
				switch (components[i].package)
				{
					case PackageType.runtime:
						// A runtime component is only checked for presence by product code. No
						// version is compared.
						if (RegistryKeys.IsInstalled(components[i].ProductCode) == false)
						{
							components[i].Update = true;
							bUpdatesAvailable = true;
						}
						break;
					
					case PackageType.msi:
						ModuleInfo moduleInfo = RegistryKeys.GetModuleInfo(components[i].ModuleCode, sCompany);

						// Set for download if the package doesn't exist (!= TRUE) or if number is greater
						if ((moduleInfo == null) || IsModuleNewer(components[i].Version, moduleInfo.Version))
						{
							// Only update if CyteTia is newer than the version dependency
							if (components[i].VersionDependency == null || IsModuleNewer(CyteTiaAssembly.Version.ToString(), components[i].VersionDependency))
							{
								components[i].Update = true;
								bUpdatesAvailable = true;
							}
						}
						break;	
				}

				// Iterate for dependencies
				if (UpdatesAvailable(components[i].Components, sCompany))
				{
					bUpdatesAvailable = true;
				}
			}

			return bUpdatesAvailable;
		}

		// Refresh the expiration date in EVVORIX\Expires only if the expiration date is older than the new expiration date. This is called
		// when the user chooses to skip the update on the update confirmation screen.
		//
		public static void UpdateExpirationDates(Manifest manifest)
		{
			bool bFlashMessage = false;

			if (manifest.Components == null)
			{
				return;
			}

			for (int i = 0; i < manifest.Components.Length; i++)
			{
				// Only do this for the modules targeted for update
				if (manifest.Components[i].Update)
				{
					ModuleInfo moduleInfo = RegistryKeys.GetModuleInfo(manifest.Components[i].ModuleCode, Constants.COMPANY);
					if (moduleInfo != null)
					{
						// Take today's date and add the component's required days for expiration (eg. today's date + 60 days)
						// Compare the new expiration date to the existing expiration date and choose which one is the oldest
				
						// Get the current module expiration date
						DateTime currentExpirationDate;
						if (moduleInfo.ExpirationDate != null)
						{
							// Dates are stored as yyyy-MM-dd. Any other format throws
							// FormatException.
							currentExpirationDate = DateTime.ParseExact(moduleInfo.ExpirationDate, "yyyy-MM-dd", null);
						}
						else
						{
							// A module with no stored date is treated as expiring one year from
							// today, so any sooner new date replaces it.
							currentExpirationDate = DateTime.Today.AddYears(1);
						}

						// If the expiration date in the registry is passed an CyteTia run needs to happen anyway. Flag it.
						if (currentExpirationDate < DateTime.Today)
						{
							bFlashMessage = true;
						}

						// Start with the relative expiration date (todays date + days to expiration)
						DateTime newExpirationDate = DateTime.Today.AddDays(manifest.Components[i].DaysToExpiration);

						// If an absolute expiration date is present it overrides the relative date if it is sooner in the future
						if (manifest.Components[i].AbsoluteExpirationDate != null && manifest.Components[i].AbsoluteExpirationDate.Length != 0)
						{
							DateTime absoluteExpiration = DateTime.ParseExact(manifest.Components[i].AbsoluteExpirationDate, "yyyy-MM-dd", null);
							// The earlier of the two dates wins. With 60 days to expiration and an
							// absolute date 30 days away, the new date is 30 days away.
							if (newExpirationDate > absoluteExpiration)
							{
								newExpirationDate = absoluteExpiration;
							}
						}

						// Refresh the expiration date only if the new expiration date is sooner than the existing expiration date
						if (currentExpirationDate > newExpirationDate)
						{
							RegistryKeys.SetExpirationDate(moduleInfo, newExpirationDate, Constants.COMPANY);
						}
					}
				}
			}

			// If at least one expiration date in the registry is passed flash a message to let the user know the app needs to run immediately.
			if (bFlashMessage)
			{
				MessageBox.Show(GetLocalizedString(manifest.StringTable.SkipInstall));
			}
		}

		// Restarts the current EXE as a subprocess with elevated rights
		public static void RestartElevated(string sArguments)
		{
			ProcessStartInfo psiStart = new ProcessStartInfo();
			psiStart.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
			psiStart.FileName = Path.GetFileName(Application.ExecutablePath);
			psiStart.Arguments = sArguments;
			// The "runas" verb asks for elevation through the UAC prompt.
			psiStart.Verb = "runas";
			psiStart.WindowStyle = ProcessWindowStyle.Normal;
			try
			{
				Process.Start(psiStart);
			}
			catch (Exception)
			{
				// A declined elevation prompt surfaces as an exception and is ignored, so callers
				// carry on and close normally.
				return;
			}
		}


		// Uninstall a component package
		public static bool UninstallPackage(ModuleInfo module)
		{
			if (module == null)
				return false;

			string sUninstallString = RegistryKeys.GetUninstallString(module);
			ProcessStartInfo psiStart = new ProcessStartInfo();
			if (sUninstallString != null)
			{
				// Replace with silent (/q) and uninstall (/X)
				sUninstallString = sUninstallString.Replace("/I", "/X");
				
				// Break apart the file and argument list
				psiStart.FileName = sUninstallString.Substring(0, sUninstallString.IndexOf(' '));
				// The argument part keeps its leading space. /q is appended to make the uninstall
				// silent.
				psiStart.Arguments = sUninstallString.Substring(sUninstallString.IndexOf(' ')) + " /q";
				Process process = Process.Start(psiStart);
				process.WaitForExit();

				// Only a zero exit code counts as success.
				return (process.ExitCode == 0);
			}
			return false;
		}


		// Uses ARP registry data to uninstall installed packages
		// Instead of doing a Windows uninstall with the packages we download, which may have changed since
		// it was installed, find the InstallSource directory and installer file of the installed package.
		public static void RemoveAllModules(Splash splash)
		{
			ArrayList modules = RegistryKeys.GetAllModuleInfo(Constants.COMPANY);

			foreach (ModuleInfo module in modules)
			{
				splash.SetStatus(String.Format("Removing module {0}...", module.Name));
				UninstallPackage(module);
			}

			return;
		}

		static bool IsAlreadyRunning(string sAppName, int iInstances)
		{
			Process[] appList = Process.GetProcessesByName(sAppName);

			// Warning: iInstances must be set to 2 if we are counting the original CyteTia process, which counts as an instance
			if (appList.Length > iInstances)
			{
				// Normally CyteTia restarts itself with elevation, so the original process cannot give us the MainWindowHandle
				IntPtr hMainWnd = appList[0].MainWindowHandle;
				if (hMainWnd == IntPtr.Zero)
				{
					// If the first process has no window, the window of another listed process is
					// brought forward instead.
					hMainWnd = appList[iInstances].MainWindowHandle;
				}

				if (hMainWnd != IntPtr.Zero)
				{
					SetForegroundWindow(hMainWnd);
				}
				return true;
			}

			return false;
		}

		public static bool CompanyModulesRunning()
		{
			Process[] aProcesses;

			// Check for any processes with the name "AX##.EXE"
			aProcesses = Process.GetProcesses();

			foreach (Process process in aProcesses)
			{
				// ProcessName excludes the ".exe" extension, so the name must start with the
				// prefix and be exactly 4 characters long.
				if (process.ProcessName.IndexOf(Constants.COMPANY_PREFIX, StringComparison.InvariantCultureIgnoreCase) == 0 && process.ProcessName.Length == 4)
				{
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Windows Forms and the message boxes require a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Split command line arguments
			string[] arguments = Environment.GetCommandLineArgs();
			// An elevated restart passes /np, and the standard process that launched it may still
			// be running, so the check is skipped then. The match is a raw, case-sensitive search
			// of the whole command line.
			if ((Environment.CommandLine.IndexOf("/np") < 0) && (Program.IsAlreadyRunning("CyteTia", 1)))
			{
				return;
			}

			// Create the common data folder if it doesn't exist
			Directory.CreateDirectory(String.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.COMPANY));

			// Create the log file
			LogFile = new System.IO.StreamWriter(String.Format("{0}\\{1}\\CyteTia_{2}_{3}.log", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.COMPANY, Environment.UserName, IsElevated ? "elevated" : "standard"));
			LogFile.WriteLine(String.Format("Company: {0}", Constants.COMPANY));
			LogFile.WriteLine(String.Format("Command line: {0}", Environment.CommandLine));

			// Retrieve parameters
			for (int argumentIndex = 1; argumentIndex < arguments.Length; argumentIndex++)
			{
				// Uninstall all company modules
				if (String.Compare(arguments[argumentIndex], "/u", true) == 0)
				{
					// Removing modules requires elevation. The non-elevated process relaunches
					// itself with only /u and exits.
					if (!IsElevated)
					{
						Program.RestartElevated("/u");
						return;
					}
					else
					{
						Splash splash = new Splash();
						splash.Show();
						Program.RemoveAllModules(splash);
						splash.Close();
						return;
					}
				}
				else if (String.Compare(arguments[argumentIndex], "/l:en", true) == 0)
				{
					System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-CA");
					Language = 0;
				}
				else if (String.Compare(arguments[argumentIndex], "/l:fr", true) == 0)
				{
					System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-CA");
					Language = 1;
				}
				else if (String.Compare(arguments[argumentIndex], 0, "/c:", 0, 3, true) == 0)
				{
					// The culture name is taken from the argument after the three-character
					// prefix, for example "/c:fr-CA".
					System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(arguments[argumentIndex].Substring(3));
				}
				else if (String.Compare(arguments[argumentIndex], "/q", true) == 0)
				{
					QuietMode = true;
				}
				else if (String.Compare(arguments[argumentIndex], "/np", true) == 0)
				{
					NoPrompt = true;
				}
				// Rebuild the command line, since we may need it to elevate
				CommandLine = CommandLine + arguments[argumentIndex] + " ";
			}

			// Check to see if auto-update has been blocked by the registry
			bool bBlockAutoUpdate = RegistryKeys.BlockAutoUpdate(Constants.COMPANY);
			LogFile.WriteLine(String.Format("Block auto-update: {0}", bBlockAutoUpdate));
			if (bBlockAutoUpdate == true)
			{
				if (QuietMode == false)
				{
					MessageBox.Show(rm.GetString("UpdateBlockedText"));
				}
				// The log is closed here because the form's close handler, which normally closes
				// it, never runs on this path.
				LogFile.Close();
				return;
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Display the update form
			Application.Run(new Main());
		}
	}

	public class ModuleInfo
	{
		public string Name;
		public string Version;
		public string ProductCode;
		/// <summary>
		/// The constructor leaves this null, and UpdateExpirationDates treats null as one year from
		/// today.
		/// </summary>
		public string ExpirationDate;

		public ModuleInfo(string sName, string sVersion, string sProductCode)
		{
			Name = sName;
			Version = sVersion;
			ProductCode = sProductCode;
		}
	}

	/// <summary>
	/// Summary description for Main.
	/// </summary>
	public class Main : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ProgressBar progressIndicator;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label lblVersion;
		
		private ConnectionSettings settings;
		private Manifest manifest;
		private int iComponent;
		private int iTotalComponents;
		private long lTotalSize;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			SingleAssemblyComponentResourceManager resources = new SingleAssemblyComponentResourceManager(typeof(Main));
			this.progressIndicator = new System.Windows.Forms.ProgressBar();
			this.lblStatus = new System.Windows.Forms.Label();
			this.btnExit = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.lblVersion = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// progressIndicator
			// 
			resources.ApplyResources(this.progressIndicator, "progressIndicator");
			this.progressIndicator.Name = "progressIndicator";
			this.progressIndicator.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			// 
			// lblStatus
			// 
			resources.ApplyResources(this.lblStatus, "lblStatus");
			this.lblStatus.Name = "lblStatus";
			// 
			// btnExit
			// 
			resources.ApplyResources(this.btnExit, "btnExit");
			this.btnExit.Name = "btnExit";
			this.btnExit.UseVisualStyleBackColor = true;
			this.btnExit.Click += new System.EventHandler(this.OnExitClick);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.lblVersion);
			resources.ApplyResources(this.panel1, "panel1");
			this.panel1.Name = "panel1";
			// 
			// lblVersion
			// 
			resources.ApplyResources(this.lblVersion, "lblVersion");
			this.lblVersion.Name = "lblVersion";
			// 
			// Main
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.btnExit);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.progressIndicator);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Main";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnClose);
			this.Load += new System.EventHandler(this.OnLoad);
			this.Shown += new System.EventHandler(this.OnShown);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		// If this flag is set to true the app will exit on close.
		private bool bExitApp = true;

		public Main()
		{
			InitializeComponent();
			lblVersion.Text = CyteTiaAssembly.Version.ToString();
		}

		// One time initialization
		private void OnLoad(object sender, System.EventArgs e)
		{
			// Connection settings
			try
			{
				XmlSerializer settingsParser = new XmlSerializer(typeof(ConnectionSettings));
				XmlTextReader settingsReader = new XmlTextReader("ConnectionSettings.xml");
				settingsReader.DtdProcessing = DtdProcessing.Prohibit;
				settingsReader.XmlResolver = null;
				this.settings = (ConnectionSettings)settingsParser.Deserialize(settingsReader);
				settingsReader.Close();
			}
			catch (Exception exception)
			{
				Program.LogFile.WriteLine(String.Format("ConnectionSettings.xml exception:{0}{1}", Environment.NewLine, exception.Message));
				this.settings = new ConnectionSettings();
				this.settings.ConnectionType = ConnectionType.http;
				this.settings.Secure = false;
				// These defaults are used whenever ConnectionSettings.xml is missing or cannot be
				// parsed.
				this.settings.Server = "updates.example";
				this.settings.Location = Constants.SETTINGS_LOCATION;
				this.settings.Manifest = Constants.SETTINGS_MANIFEST;
			}

			Program.LogFile.WriteLine(String.Format("Connection type: {0}", this.settings.ConnectionType));
			Program.LogFile.WriteLine(String.Format("Connection secure: {0}", this.settings.Secure));
			Program.LogFile.WriteLine(String.Format("Connection server: {0}", this.settings.Server));
			Program.LogFile.WriteLine(String.Format("Connection location: {0}", this.settings.Location));
			Program.LogFile.WriteLine(String.Format("Connection manifest: {0}", this.settings.Manifest));

			// Load from the server
			Splash splash = new Splash();
			if (Program.QuietMode == false)
			{
				splash.Show();
			}
			// In quiet mode the splash is never shown, but its status is still set.
			splash.SetStatus(Program.rm.GetString("Connecting"));
			this.manifest = Program.GetManifest(this.settings);
			if (Program.QuietMode == false)
			{
				splash.Close();
			}

			// Got an update listing from the server?
			if (this.manifest != null)
			{
				this.Text = Program.GetLocalizedString(this.manifest.StringTable.Title);

				// Iterate local registry for software updates, set the manifest for download if there are updates available					
				bool bUpdatesAvailable = Program.UpdatesAvailable(this.manifest.Components, Constants.COMPANY);
				if (bUpdatesAvailable == true)
				{
					Program.LogFile.WriteLine("Updates available.");
					// NoPrompt means this is the restart due to elevation and we don't want to confirm the download
					if (Program.NoPrompt == true)
					{
						if (Program.IsElevated == true)
						{
							// The form stays open without closing, and OnShown then does the
							// download and install. Only the elevated child started with /np gets
							// here.
							this.btnExit.Enabled = false;
							return;
						}
						else
						{
							// The current UI culture is passed with /c: so the elevated child
							// shows the same language. /np makes it skip both the confirmation and
							// the single-instance check.
							Program.RestartElevated(Program.CommandLine + "/np /c:" + System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
						}
					}
					else
					{
						// Retrieve all of the remote file sizes for all the files not flagged as installed
						RetrieveComponentData(this.manifest.Components);
					
						// Display the confirmation dialog to proceed with the update
						UpdateConfirmation confirmationForm = new UpdateConfirmation(this.manifest, this.iTotalComponents, this.lTotalSize);
						DialogResult dialogResult = confirmationForm.ShowDialog();

						// Retrieve the updated packages and install them
						if (dialogResult == DialogResult.OK)
						{
							// Check to see if any company modules are running before beginning an update
							if (this.manifest.StringTable.RunningPrompt != null)
							{
								bool abort = false;
								bool retry = true;

								// Retry re-checks for running modules, and Cancel aborts the
								// update. The loop ends as soon as no module is running.
								while ((abort == false) && (retry == true))
								{
									if (Program.CompanyModulesRunning())
									{
										DialogResult result = MessageBox.Show(Program.GetLocalizedString(this.manifest.StringTable.RunningPrompt), Program.GetLocalizedString(this.manifest.StringTable.Title), MessageBoxButtons.RetryCancel, MessageBoxIcon.Asterisk);
										if (result == DialogResult.Cancel)
										{
											abort = true;
										}
									}
									else
										retry = false;
								}

								if (abort)
								{
									bExitApp = false;
									Close();
									return;
								}
							}

							// If the update was accepted, carry on
							Program.LogFile.WriteLine("Proceed with update.");

							// If the flag in the registry indicates this is a full install, remove any legacy installs
							if (RegistryKeys.IsUpdate(Constants.COMPANY) == false)
							{
								Program.LogFile.WriteLine("Full install of all components in the manifest.");
								// Legacy products are removed only on a full install, which the
								// registry flag distinguishes from an update.
								if (RemoveLegacyInstalls(this.manifest.Components, this.manifest.LegacyInfo) == false)
								{
									// User decided not to proceed
									bExitApp = false;
									Close();
									return;
								}
							}
							// Install elevated
							if (Program.IsElevated == true)
							{
								btnExit.Enabled = false;
								return;
							}
							else
							{
								Program.RestartElevated(Program.CommandLine + "/np /c:" + System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
							}
						}
						else
						{
							// If this was a quiet update check to see if we need to flash a message
							Program.LogFile.WriteLine("Skip update, refresh expiration dates");
							// Expiration dates are refreshed only when the update is skipped on an
							// existing install, not on a first install.
							if (RegistryKeys.IsUpdate(Constants.COMPANY) == true)
							{
								Program.UpdateExpirationDates(this.manifest);
							}
						}
					}
				}
				else
				{
					if (Program.QuietMode == false)
					{
						MessageBox.Show(Program.GetLocalizedString(this.manifest.StringTable.UpToDateText), Program.GetLocalizedString(this.manifest.StringTable.UpToDateCaption));
					}
				}
			}
			// Clearing the flag first makes this programmatic close skip the exit prompt and the
			// Environment.Exit(1) in OnClose.
			bExitApp = false;
			Close();
		}

		private Int64 GetPackageSize(Component component)
		{
			Int64 packageSize;

			if (this.settings.ConnectionType == ConnectionType.ftp)
			{
				FtpWebRequest request = Program.CreateFtpWebRequest(this.settings, component.PackageServer, component.PackageLocation, component.PackageFile, false, WebRequestMethods.Ftp.GetFileSize);
				FtpWebResponse response = (FtpWebResponse)request.GetResponse();
				packageSize =  response.ContentLength;
			}
			else if (this.settings.ConnectionType == ConnectionType.http)
			{
				HttpWebRequest request = Program.CreateHttpWebRequest(this.settings, component.PackageServer, component.PackageLocation, component.PackageFile, "HEAD");
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				// HttpWebResponse reports -1 when the server sends no length, and that value goes
				// into the totals.
				packageSize =  response.ContentLength;
				response.Close();
			}
			else
			{
				packageSize = 0;
			}
			return packageSize;
		}

		// Get the size of file to download
		private void RetrieveComponentData(Component[] components)
		{
			// Totals are reset on entry, so calling this again in OnShown after OnLoad recounts
			// from zero instead of doubling.
			this.lTotalSize = 0;
			this.iTotalComponents = 0;

			// Retrieve the component list to download
			for (int i=0; i<components.Length; i++)
			{
				if (components[i].Update)
				{
					components[i].PackageSize = GetPackageSize(components[i]);

					// Total
					this.lTotalSize += components[i].PackageSize;
				
					// Total
					this.iTotalComponents++;
				}

				// Now retrieve the dependencies
				if (components[i].Components != null)
				{
					// Each nested call zeroes both totals before counting its own subtree, so the
					// running values are saved here and added back afterwards. For example, 3
					// components and 10 MB counted so far plus a child subtree of 2 components and
					// 4 MB gives 5 components and 14 MB.
					long lSavedSize = this.lTotalSize;
					int iSavedComponents = this.iTotalComponents;
					RetrieveComponentData(components[i].Components);
					this.lTotalSize += lSavedSize;
					this.iTotalComponents += iSavedComponents;
				}
			}
		}

		// Downloads a single component package
		private bool DownloadPackage(Component component)
		{
			// This is the local installer file name and path
			string sLocalPathName = Path.GetTempPath() + "\\" + component.PackageFile;

			this.lblStatus.Text = String.Format(Program.rm.GetString("DownloadModule"), iComponent, this.iTotalComponents, Environment.NewLine, Program.GetLocalizedString(component.Name));
			this.Refresh();

			// Retrieve the remote file
			Stream sourceStream;
			if (this.settings.ConnectionType == ConnectionType.ftp)
			{
				FtpWebRequest request = Program.CreateFtpWebRequest(this.settings, component.PackageServer, component.PackageLocation, component.PackageFile, true, WebRequestMethods.Ftp.DownloadFile);
				FtpWebResponse response = (FtpWebResponse)request.GetResponse();
				sourceStream = response.GetResponseStream();				
			}
			else if (this.settings.ConnectionType == ConnectionType.http)
			{
				HttpWebRequest request = Program.CreateHttpWebRequest(this.settings, component.PackageServer, component.PackageLocation, component.PackageFile, "GET");
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				sourceStream = response.GetResponseStream();
			}
			else
			{
				// With neither ftp nor http, nothing is downloaded and the package counts as
				// successfully retrieved.
				return true;
			}

			byte[] data = new byte[2048];
			FileStream destStream = new FileStream(sLocalPathName, FileMode.Create);
			while (true)
			{
				// Get a 2K block from the network
				int iRead = sourceStream.Read(data, 0, data.Length);
				if (iRead == 0)
					break;
				destStream.Write(data, 0, iRead);

				// Step the indicator for every 2K transferred (2048 bytes, 1K = 1024)
				this.progressIndicator.PerformStep();

				// The download runs on the UI thread, so pending messages are pumped after each
				// block to keep the window responsive.
				Application.DoEvents();
			}

			sourceStream.Close();
			destStream.Close();

			// Perform an integrity check on the hash value
			this.lblStatus.Text = Program.rm.GetString("IntegrityCheck");
			this.Refresh();

			// Generate a hash of the file we just downloaded and compare it against the stored hash
			return (AlbeDex.Crypt.GenerateHash(sLocalPathName, false) == component.Hash);			
		}


		// Uninstall (perform a silent update for the target installer)
		private bool UninstallExistingVersion(Component component)
		{
			// Uninstall the existing version
			this.lblStatus.Text = String.Format(Program.rm.GetString("RemovePrevious"), Environment.NewLine, Program.GetLocalizedString(component.Name));
			this.Refresh();
			return Program.UninstallPackage(RegistryKeys.GetModuleInfo(component.ModuleCode, Constants.COMPANY));
		}

		// Install a component package
		private bool InstallPackage(Component component)
		{
			this.lblStatus.Text = String.Format(Program.rm.GetString("InstallModule"), iComponent, this.iTotalComponents, Environment.NewLine, Program.GetLocalizedString(component.Name));
			this.Refresh();

			ProcessStartInfo psiStart = new ProcessStartInfo();
			if (component.package == PackageType.runtime)
			{
				psiStart.WorkingDirectory = Path.GetTempPath();
				psiStart.FileName = Path.GetTempPath() + "\\" + component.PackageFile;
				psiStart.Arguments = component.CommandLine;
			}
			else if (component.package == PackageType.msi)
			{
				// Do the uninstall/install silently
				UninstallExistingVersion(component);
				psiStart.WorkingDirectory = Path.GetTempPath();
				psiStart.FileName = "msiexec.exe";
				// Quotes are removed from the file name so it cannot end the quoted argument
				// early. msiexec runs in the temp folder, so the bare file name resolves there.
				// LANG receives the numeric language index.
				psiStart.Arguments = String.Format("/i \"{0}\" /passive ALLUSERS=1 LANG={1}", (component.PackageFile ?? "").Replace("\"", ""), Program.Language);
			}

			Process process = Process.Start(psiStart);
			process.WaitForExit();

			// Bump the progress indicator an extra unit in the event the installer exit early
			this.progressIndicator.PerformStep();
			Application.DoEvents();

			return (process.ExitCode == 0);
		}

		// Iterates dependents to download all packages marked "Update"
		private void RetrieveComponentPackages(Component[] components)
		{
			// Iterate all components
			for (int i=0; i<components.Length; i++)
			{
				// Install all that are marked for download
				if (components[i].Update)
				{
					if (DownloadPackage(components[i]) == false)
					{
						// The first failed download or hash check aborts the whole run through the
						// handler in OnShown.
						throw new InvalidOperationException(String.Format(Program.rm.GetString("DownloadError"), components[i].ModuleCode));
					}
					iComponent++;
				}

				// Now install its dependencies
				if (components[i].Components != null)
					RetrieveComponentPackages(components[i].Components);
			}

			// Update the status
			this.lblStatus.Text = Program.rm.GetString("DownloadComplete");
			this.Refresh();
		}

		// Removes legacy installs from an array of product codes, returns false if the user decides not to proceed
		private bool RemoveLegacyInstalls(Component[] components, Legacy[] legacy)
		{
			ProcessStartInfo psiStart = new ProcessStartInfo();
			bool bInstallCanceled = false;

			Program.LogFile.WriteLine("Removal of legacy installs...");

			// Every legacy product code is processed even after a failed removal. Any nonzero exit
			// code makes the result false.
			for (int i = 0; i < legacy.Length; i++)
			{
				Program.LogFile.WriteLine(String.Format("Checking product code {0}...", legacy[i].ProductCode));
				if (RegistryKeys.IsInstalled(legacy[i].ProductCode) == true)
				{
					Program.LogFile.WriteLine("Install found, proceed with removal...");

					// Present the message only for legacy product code removal...
					if (this.manifest.StringTable.LegacyPrompt != null)
					{						
						MessageBox.Show(Program.GetLocalizedString(this.manifest.StringTable.LegacyPrompt),
							Program.GetLocalizedString(this.manifest.StringTable.Title), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);					
					}					
					this.lblStatus.Text = String.Format(Program.rm.GetString("RemovePrevious"), Environment.NewLine, Constants.COMPANY);
					psiStart.FileName = "msiexec.exe";
					// msiexec's /x uninstalls by product code.
					psiStart.Arguments = string.Format("/x{0}", legacy[i].ProductCode);
					
					Program.LogFile.WriteLine(String.Format("Uninstall string: {0}...", psiStart.Arguments));
					Process process = Process.Start(psiStart);
					process.WaitForExit();
					if (process.ExitCode != 0)
					{
						bInstallCanceled = true;
					}
					Program.LogFile.WriteLine(String.Format("Removal successful: {0}", process.ExitCode == 0));
				}
				Program.LogFile.WriteLine(String.Format("Checking product code {0}...Done.", legacy[i].ProductCode));
			}

			Program.LogFile.WriteLine("Removal of legacy installs...Done.");

			return !bInstallCanceled;
		}

		// Iterates dependents to install downloaded packages
		private void InstallComponentPackages(Component[] components)
		{
			// Iterate all components
			for (int i=0; i<components.Length; i++)
			{
				// Install all that are marked for download
				if (components[i].Update)
				{
					if (InstallPackage(components[i]) == false)
					{
						MessageBox.Show(String.Format(Program.rm.GetString("InstallError"), components[i].ModuleCode));
						Close();
					}
					iComponent++;
				}

				// Now install its dependencies
				if (components[i].Components != null)
					InstallComponentPackages(components[i].Components);
			}

			// Update the status
			this.lblStatus.Text = Program.rm.GetString("InstallComplete");
			this.Refresh();
		}

		// After the form has been initialized
		private void OnShown(object sender, System.EventArgs e)
		{
			// Mono raises Shown even after OnLoad has closed the form
			if (IsDisposed)
			{
				return;
			}

			try
			{
				// Raise to the top...
				TopMost = true;
				this.progressIndicator.Style = ProgressBarStyle.Continuous;
				this.Refresh();

				// Retrieve the total file size to download
				RetrieveComponentData(this.manifest.Components);
				TopMost = false;
				this.Refresh();

				// Download the remote files
				iComponent = 1;
				progressIndicator.Value = 0;
				// One progress step is taken per read in DownloadPackage, so the bar is sized in
				// 2048-byte blocks plus one. For example, 5000 bytes gives 5000/2048 = 2, plus 1 =
				// 3. Reads may return fewer bytes than the buffer, and PerformStep stops at
				// Maximum.
				progressIndicator.Maximum = (int)(this.lTotalSize/2048) + 1;
				progressIndicator.Step = 1;
				RetrieveComponentPackages(this.manifest.Components);
				this.Refresh();

				// Install downloaded packages
				iComponent = 1;
				progressIndicator.Value = 0;
				// The install phase steps once per installed package, so the maximum is the
				// component count.
				progressIndicator.Maximum = iTotalComponents;
				progressIndicator.Step = 1;
				InstallComponentPackages(this.manifest.Components);

				// Enable exit button
				btnExit.Enabled = true;
			}
			catch(Exception exception) 
			{
				MessageBox.Show(exception.Message);
				Close();
			}
		}

		// Exit button click
		private void OnExitClick(object sender, System.EventArgs e)
		{
			bExitApp = false;
			Close();
		}

		// Form close events
		private void OnClose(object sender, System.Windows.Forms.FormClosedEventArgs e)
		{
			// Every close path passes through here, so this is where the log file is closed.
			Program.LogFile.Close();
			if (bExitApp)
			{
				// A close the user confirmed with the flag still set ends the process with exit
				// code 1.
				System.Environment.Exit(1);
			}
		}

		private void OnClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			DialogResult dlg;

			// Only a user close while bExitApp is still true asks for confirmation. Closes from
			// code clear the flag first.
			if (bExitApp && e.CloseReason == CloseReason.UserClosing)
			{
				dlg = MessageBox.Show(Program.GetLocalizedString(manifest.StringTable.ExitPrompt),
					Program.GetLocalizedString(manifest.StringTable.Title), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
				if (dlg == DialogResult.No)
				{
					// User cancelled the form close
					e.Cancel = true;
				}
			}
		}
	}
}
