// Stand-in for the outside AlbeDex library: only Crypt.GenerateHash, which CyteTia calls to check a downloaded package.
using System;
using System.IO;
using System.Security.Cryptography;

namespace AlbeDex
{
	public static class Crypt
	{
		// The SHA-256 of the named file's bytes as hex, upper case when bUpperCase is true
		public static string GenerateHash(string sFileName, bool bUpperCase)
		{
			using (SHA256 sha256 = SHA256.Create())
			using (FileStream stream = File.OpenRead(sFileName))
			{
				string sHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
				return bUpperCase ? sHash : sHash.ToLowerInvariant();
			}
		}
	}
}
