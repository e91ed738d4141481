/*
 * Checks how the main form finds powermad.pak from the game's registry entry, calling its private
 * ReadPowermadPath by reflection on a new form. The test writes a real HKLM key and an empty
 * executable in a temp folder, and removes both in finally.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using PMC;
using Xunit;

public class FormTests
{
	private static string ReadPowermadPath()
	{
		using(frmMain form = new frmMain())
		{
			MethodInfo method = typeof(frmMain).GetMethod("ReadPowermadPath", BindingFlags.Instance | BindingFlags.NonPublic);
			return (string)method.Invoke(form, null);
		}
	}

	[Fact]
	public void PakPathComesFromTheGamesInstall()
	{
		const string keyName = @"SOFTWARE\PeopleCanFly\Painkiller";
		Assert.True(string.IsNullOrEmpty(ReadPowermadPath()));

		// MONO_IOMAP=all lets File.Exists find the backslashed path
		string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(Path.Combine(root, "Bin"));
		File.WriteAllText(Path.Combine(root, "Bin", "Painkiller.exe"), "");
		try
		{
			using(RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
			{
				key.SetValue("EXEpath", root + @"\Bin\Painkiller.exe");
			}
			// The executable root\Bin\Painkiller.exe must map to root\Data\LScripts\powermad.pak,
			// one level above Bin.
			Assert.Equal(root + @"\Data\LScripts\powermad.pak", ReadPowermadPath());
		}
		finally
		{
			Registry.LocalMachine.DeleteSubKeyTree(keyName, false);
			Directory.Delete(root, true);
		}
	}
}
