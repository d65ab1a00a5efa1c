/*
 * Keeps one card string per Windows user in local application data, encrypted with DPAPI for the
 * current user. Load returns an empty string on any read or decrypt failure, and Save silently
 * ignores every error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class CardMemory
{
	private static string Location => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalneNex", "remembered-card.bin");
	public static string Load()
	{
		try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Location), null, DataProtectionScope.CurrentUser)); }
		catch { return ""; }
	}
	public static void Save(string card)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Location));
			byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(card), null, DataProtectionScope.CurrentUser);
			File.WriteAllBytes(Location, data);
		}
		catch { }
	}
}
