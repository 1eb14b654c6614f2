using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Resources.Extensions;

namespace CyteTia
{
	// A ComponentResourceManager that finds the culture resources (CyteTia.Main.fr.resources, ...) embedded in
	// CyteTia.exe itself instead of in satellite assemblies, falling back to the parent culture, then to the neutral resources.
	public class SingleAssemblyComponentResourceManager : ComponentResourceManager
	{
		private Hashtable resourceSets = new Hashtable();
		// The resources' full name: Mono's BaseNameField holds only the type's name
		private string sBaseName;

		public SingleAssemblyComponentResourceManager(Type type) : base(type)
		{
			sBaseName = type.FullName;
		}

		protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
		{
			ResourceSet resourceSet = (ResourceSet)resourceSets[culture.Name];
			if (resourceSet == null)
			{
				string sName = sBaseName + (culture.Name.Length == 0 ? "" : "." + culture.Name) + ".resources";
				Stream stream = MainAssembly.GetManifestResourceStream(sName);
				if (stream != null)
				{
					resourceSet = new ResourceSet(new DeserializingResourceReader(stream));
					resourceSets[culture.Name] = resourceSet;
				}
				else if (tryParents && culture.Name.Length != 0)
				{
					resourceSet = InternalGetResourceSet(culture.Parent, createIfNotExists, tryParents);
				}
			}
			return resourceSet;
		}
	}
}
