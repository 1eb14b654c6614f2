/*
 * Shared string constants: Windows registry key paths, the names of values read under them, and
 * default connection settings.
 */
namespace CyteTia
{
    class Constants
    {
        /// <summary>
        /// {0} is a composite-format placeholder, and MODULE_KEY nests a Modules subkey under the
        /// same path.
        /// </summary>
        public const string MAIN_KEY = "SOFTWARE\\Welnotor\\{0}";
        public const string MODULE_KEY = "SOFTWARE\\Welnotor\\{0}\\Modules";
        /// <summary>
        /// Well-known Windows registry location where installed programs list their uninstall
        /// entries.
        /// </summary>
        public const string UNINSTALL_KEY =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        public const string DATA_SUBKEY = "Data";
        public const string BLOCK_VALUE = "BlockAutoUpdate";
        public const string LATEST_VERSION_VALUE = "LatestVersion";
        public const string PRODUCT_CODE_VALUE = "ProductCode";
        public const string EXPIRATION_DATE_VALUE = "ExpirationDate";
        public const string UNINSTALL_STRING_VALUE = "UninstallString";

        public const string COMPANY = "EVVORIX";
        public const string COMPANY_PREFIX = "AX"; 
        /// <summary>
        /// Default values that share their names with the Server, Location and Manifest fields of
        /// ConnectionSettings.
        /// </summary>
        public const string SETTINGS_SERVER = "applications.evvorix.example";
        public const string SETTINGS_LOCATION = "illustrations";
        public const string SETTINGS_MANIFEST = "Manifest.xml";
    };
}
