/*
 * Builds small archives by hand, runs WritePowermadPak on them and parses the result separately,
 * once with plain entries and once with zlib-compressed ones. WritePak and ReadPak share one
 * layout: a flag byte, a 4-byte entry-table offset, the stored bytes, then a count and, for each
 * entry, a coded name, the plain size, the stored size and the data offset. The checks cover other
 * entries surviving byte for byte, a repeated save keeping one keys entry, and a failure leaving a
 * non-archive file unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PMC;
using Xunit;

public class PakTests
{
	private static readonly byte[] GunLua = Encoding.ASCII.GetBytes("Gun = {}\n");
	// GunLua as zlib data
	private static readonly byte[] GunLuaZlib = { 0x78, 0x9C, 0x73, 0x2F, 0xCD, 0x53, 0xB0, 0x55, 0xA8, 0xAE, 0xE5, 0x02, 0x00, 0x0E, 0x18, 0x02, 0xAA };

	private class Entry
	{
		public string Name;
		public uint Size;
		public byte[] Stored;
	}

	private static byte[] CodeName(byte[] Name, int Index)
	{
		int n = Name.Length;
		// Each name byte is XORed with Index + n % 5 + 2 * (i + n), so applying the coding twice
		// restores the name; for a two-byte name at index 0, the keys are 6 and 8.
		return Name.Select((b, i) => (byte)(b ^ (byte)(Index + n % 5 + 2 * (i + n)))).ToArray();
	}

	// Header, the stored bytes, then the entry table
	private static void WritePak(string File, byte Flag, params Entry[] Entries)
	{
		using(BinaryWriter writer = new BinaryWriter(System.IO.File.Create(File)))
		{
			writer.Write(Flag);
			// The table starts after the 5-byte header and all stored bytes; for example, 5 + 0 +
			// 9 = 14 for the plain pair below and 5 + 0 + 17 = 22 for the compressed pair.
			writer.Write((uint)(5 + Entries.Sum(e => e.Stored.Length)));
			foreach(Entry entry in Entries)
			{
				writer.Write(entry.Stored);
			}
			writer.Write((uint)Entries.Length);
			uint offset = 5;
			for(int index = 0; index < Entries.Length; index++)
			{
				// The character count equals the byte count only for ASCII names like these.
				writer.Write(Entries[index].Name.Length);
				writer.Write(CodeName(Encoding.ASCII.GetBytes(Entries[index].Name), index));
				writer.Write(Entries[index].Size);
				writer.Write(Entries[index].Stored.Length);
				// Offsets rise from 5 in write order, matching where the stored bytes went.
				writer.Write(offset);
				offset += (uint)Entries[index].Stored.Length;
			}
		}
	}

	private static List<Entry> ReadPak(string File, byte Flag)
	{
		byte[] pak = System.IO.File.ReadAllBytes(File);
		Assert.Equal(Flag, pak[0]);
		List<Entry> entries = new List<Entry>();
		// Byte 1 holds the table offset; the entry count sits there, and the entry records follow
		// it.
		int position = BitConverter.ToInt32(pak, 1);
		int count = BitConverter.ToInt32(pak, position);
		position += 4;
		for(int index = 0; index < count; index++)
		{
			int n = BitConverter.ToInt32(pak, position);
			Entry entry = new Entry();
			entry.Name = Encoding.ASCII.GetString(CodeName(pak.Skip(position + 4).Take(n).ToArray(), index));
			position += 4 + n;
			entry.Size = BitConverter.ToUInt32(pak, position);
			// From the current position, the size is at +0, the stored length at +4 and the data
			// offset at +8.
			entry.Stored = pak.Skip(BitConverter.ToInt32(pak, position + 8)).Take(BitConverter.ToInt32(pak, position + 4)).ToArray();
			position += 12;
			entries.Add(entry);
		}
		return entries;
	}

	// Checks the zlib header and Adler-32 trailer around the deflate data
	private static byte[] Inflate(byte[] Zlib)
	{
		// The first two bytes must form a zlib header: 0x78, and a big-endian pair divisible by
		// 31, for example 0x789C = 30876 = 31 × 996.
		Assert.True(Zlib[0] == 0x78 && (Zlib[0] * 256 + Zlib[1]) % 31 == 0);
		byte[] data;
		// DeflateStream reads raw deflate, so the two header bytes are skipped.
		using(DeflateStream deflate = new DeflateStream(new MemoryStream(Zlib, 2, Zlib.Length - 2), CompressionMode.Decompress))
		using(MemoryStream stream = new MemoryStream())
		{
			deflate.CopyTo(stream);
			data = stream.ToArray();
		}
		uint a = 1, b = 0;
		foreach(byte d in data)
		{
			a = (a + d) % 65521;
			b = (b + a) % 65521;
		}
		// The trailer stores Adler-32 as B then A, big-endian; for empty data it would be
		// 0x00000001.
		Assert.Equal((b << 16) | a, (uint)(Zlib[Zlib.Length - 4] << 24 | Zlib[Zlib.Length - 3] << 16 | Zlib[Zlib.Length - 2] << 8 | Zlib[Zlib.Length - 1]));
		return data;
	}

	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	public void SavePatchesTheBindingsIntoThePak(byte Flag)
	{
		string file = Path.GetTempFileName();
		Entry directory = new Entry { Name = "Classes/Entities/", Size = 0, Stored = new byte[0] };
		// The flag decides whether the archive compresses entries, and the hand-written Gun entry
		// is given in the matching form.
		Entry gun = new Entry { Name = "Classes/Entities/Gun.lua", Size = (uint)GunLua.Length, Stored = Flag == 0 ? GunLua : GunLuaZlib };
		WritePak(file, Flag, directory, gun);
		try
		{
			Configuration cfg = ConfigurationTests.ReadShipped();
			cfg.UpdateCommand("QuickSave", "Left Shift", "F6");
			cfg.PowermadPath = file;
			// The second save replaces the entry that the first one added
			Assert.True(cfg.WritePowermadPak());
			Assert.True(cfg.WritePowermadPak());

			List<Entry> entries = ReadPak(file, Flag);
			// Existing entries keep their order, and the keys entry is appended once, after them.
			Assert.Equal(new[] { directory.Name, gun.Name, Configuration.KeysEntryName }, entries.Select(e => e.Name));
			Assert.Equal(gun.Stored, entries[1].Stored);
			Assert.Equal(gun.Size, entries[1].Size);

			byte[] keys = Flag == 0 ? entries[2].Stored : Inflate(entries[2].Stored);
			// Size holds the script length before compression, so it must equal the inflated
			// length.
			Assert.Equal(entries[2].Size, (uint)keys.Length);
			string[] lines = Encoding.ASCII.GetString(keys).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal("PowermadKeys = {}", lines[0]);
			// There is one header line plus one line for each command.
			Assert.Equal(1 + cfg.Keys("Commands").Length, lines.Length);
			Assert.Contains("PowermadKeys[\"QuickSave\"] = { Modifier = \"Left Shift\", Key = \"F6\" }", lines);
			Assert.Contains("PowermadKeys[\"QuickLoad\"] = { Modifier = \"\", Key = \"F9\" }", lines);
		}
		finally
		{
			File.Delete(file);
		}
	}

	[Fact]
	public void SaveFailsWithoutAnArchiveAtThePath()
	{
		Configuration cfg = ConfigurationTests.ReadShipped();
		// This is no file path at all, so opening the archive throws and the call returns false.
		cfg.PowermadPath = "<please select file 'powermad.pak'>";
		Assert.False(cfg.WritePowermadPak());

		string file = Path.GetTempFileName();
		File.WriteAllText(file, "not an archive");
		cfg.PowermadPath = file;
		try
		{
			Assert.False(cfg.WritePowermadPak());
			// The text file is rejected before anything is written, so it keeps its content.
			Assert.Equal("not an archive", File.ReadAllText(file));
		}
		finally
		{
			File.Delete(file);
		}
	}
}
