/*
 * Returns the version number recorded in the running assembly's name.
 */
using System;
using System.Reflection;

namespace CyteTia
{
	static class CyteTiaAssembly
	{
		public static Version Version
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetName().Version;
			}
		}
	}
}
