/*
 * Defines the object tree that XmlSerializer builds from the update manifest. A Manifest holds
 * top-level Components, a StringTable of per-culture texts and legacy product codes, and each
 * Component can nest its dependencies as further Components to any depth. Every localizable text
 * is an array of LocalizedString with one entry per culture. Update and PackageSize are marked
 * XmlIgnore, so they never appear in the XML and start as false and 0 after each read.
 */
using System;
using System.Xml.Serialization;

namespace CyteTia
{
	// The update server's Manifest.xml, as Program.GetManifest reads it with the XmlSerializer.
	[Serializable]
	public class LocalizedString
	{
		/// <summary>
		/// Written as a culture attribute on the element, while Value becomes the element's own
		/// text.
		/// </summary>
		[XmlAttribute]
		public string culture;
		[XmlText]
		public string Value;
	}

	[Serializable]
	public class StringTable
	{
		public LocalizedString[] Title;
		public LocalizedString[] SkipInstall;
		public LocalizedString[] RunningPrompt;
		public LocalizedString[] LegacyPrompt;
		public LocalizedString[] UpToDateText;
		public LocalizedString[] UpToDateCaption;
		public LocalizedString[] ExitPrompt;
	}

	[Serializable]
	public class Component
	{
		/// <summary>
		/// The package kind is read from an attribute of the Component element rather than from a
		/// child element; the tests use msi and runtime.
		/// </summary>
		[XmlAttribute]
		public PackageType package;
		public string ModuleCode;
		public string ProductCode;
		public LocalizedString[] Name;
		public string Version;
		public string VersionDependency;
		public int DaysToExpiration;
		// yyyy-MM-dd
		public string AbsoluteExpirationDate;
		public string PackageServer;
		public string PackageLocation;
		public string PackageFile;
		public string Hash;
		public string CommandLine;
		// Dependencies
		public Component[] Components;

		// Set at run time
		[XmlIgnore]
		public bool Update;
		[XmlIgnore]
		public long PackageSize;
	}

	[Serializable]
	public class Legacy
	{
		public string ProductCode;
	}

	[Serializable]
	public class Manifest
	{
		public Component[] Components;
		public StringTable StringTable;
		public Legacy[] LegacyInfo;
	}
}
