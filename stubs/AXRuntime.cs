// Source of server/illustrations/AXRuntime.exe, the runtime package of the update server stand-in: it prints the
// command line it was given and exits 0. Built with: mcs AXRuntime.cs -out:server/illustrations/AXRuntime.exe
class AXRuntime
{
	static void Main(string[] arguments)
	{
		System.Console.WriteLine("AXRuntime " + string.Join(" ", arguments));
	}
}
