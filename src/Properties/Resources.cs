namespace CyteTia.Properties
{
	// Names the strings of Properties/Resources.resx (and Resources.fr.resx) for Program.rm.
	internal class Resources
	{
	}
}
