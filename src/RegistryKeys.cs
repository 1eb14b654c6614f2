/*
 * Wraps HKLM lookups for one company's modules. The company name is formatted into the main and
 * module key paths taken from Constants, while installed-product checks go through the uninstall
 * key by product code. Every key is opened in a using block and disposed at once. A missing key
 * reads as false or null, and SetExpirationDate is the only method that writes.
 */
using System;
using System.Collections;
using Microsoft.Win32;

namespace CyteTia
{
	// Reads and writes what the company's modules record under HKLM.
	static class RegistryKeys
	{
		public static bool BlockAutoUpdate(string sCompany)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format(Constants.MAIN_KEY, sCompany)))
			{
				// A missing key or value counts as not blocked. Convert.ToInt32 accepts any stored
				// value that converts to an integer, and every nonzero result blocks.
				return key != null && Convert.ToInt32(key.GetValue(Constants.BLOCK_VALUE, 0)) != 0;
			}
		}

		// A module in the registry means an update; none means a full install.
		public static bool IsUpdate(string sCompany)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format(Constants.MODULE_KEY, sCompany)))
			{
				// A module key that exists but has no subkeys still counts as a full install.
				return key != null && key.SubKeyCount > 0;
			}
		}

		public static ModuleInfo GetModuleInfo(string sModuleCode, string sCompany)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format(Constants.MODULE_KEY, sCompany) + "\\" + sModuleCode))
			{
				if (key == null)
				{
					return null;
				}
				// The version and product code stay null when their values are absent. The
				// expiration date is read only when the optional data subkey exists.
				ModuleInfo moduleInfo = new ModuleInfo(sModuleCode, (string)key.GetValue(Constants.LATEST_VERSION_VALUE), (string)key.GetValue(Constants.PRODUCT_CODE_VALUE));
				using (RegistryKey dataKey = key.OpenSubKey(Constants.DATA_SUBKEY))
				{
					if (dataKey != null)
					{
						moduleInfo.ExpirationDate = (string)dataKey.GetValue(Constants.EXPIRATION_DATE_VALUE);
					}
				}
				return moduleInfo;
			}
		}

		public static ArrayList GetAllModuleInfo(string sCompany)
		{
			ArrayList modules = new ArrayList();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format(Constants.MODULE_KEY, sCompany)))
			{
				if (key != null)
				{
					foreach (string sModuleCode in key.GetSubKeyNames())
					{
						// Each subkey name is read back through GetModuleInfo, in the order
						// GetSubKeyNames returns the names.
						modules.Add(GetModuleInfo(sModuleCode, sCompany));
					}
				}
			}
			return modules;
		}

		public static void SetExpirationDate(ModuleInfo moduleInfo, DateTime date, string sCompany)
		{
			// CreateSubKey opens or creates the whole path, so a module that has no data subkey
			// gets one. The date is stored in the same yyyy-MM-dd form that
			// Component.AbsoluteExpirationDate uses.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(String.Format(Constants.MODULE_KEY, sCompany) + "\\" + moduleInfo.Name + "\\" + Constants.DATA_SUBKEY))
			{
				key.SetValue(Constants.EXPIRATION_DATE_VALUE, date.ToString("yyyy-MM-dd"));
			}
		}

		public static bool IsInstalled(string sProductCode)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.UNINSTALL_KEY + "\\" + sProductCode))
			{
				return key != null;
			}
		}

		public static string GetUninstallString(ModuleInfo module)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.UNINSTALL_KEY + "\\" + module.ProductCode))
			{
				// Returns null both when the product is not registered and when its key has no
				// uninstall string value.
				return (key == null) ? null : (string)key.GetValue(Constants.UNINSTALL_STRING_VALUE);
			}
		}
	}
}
