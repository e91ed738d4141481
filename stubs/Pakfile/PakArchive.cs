// Stand-in for the game's .pak archive library (namespace Pakfile), which no package registry
// serves. It does the real work on the PAK format, with only the members that PMC calls: open an
// archive file, replace or add one entry, save the archive back to its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Pakfile
{
	public class PakArchive
	{
		private class Entry
		{
			public string Name;
			public uint Size;
			public byte[] Stored;
		}

		// Names are kept as Latin-1 so every byte of them survives a save.
		private static readonly Encoding NameEncoding = Encoding.GetEncoding("iso-8859-1");

		// Members
		private string sFilename;
		private byte bCompressed;
		private List<Entry> entries = new List<Entry>();

		// Opens the archive: header, entry table and the stored bytes of each entry
		public PakArchive(string Filename)
		{
			sFilename = Filename;
			using(BinaryReader reader = new BinaryReader(File.OpenRead(Filename)))
			{
				bCompressed = reader.ReadByte();
				reader.BaseStream.Position = reader.ReadUInt32();
				uint count = reader.ReadUInt32();
				for(int index = 0; index < count; index++)
				{
					Entry entry = new Entry();
					entry.Name = NameEncoding.GetString(CodeName(reader.ReadBytes(reader.ReadInt32()), index));
					entry.Size = reader.ReadUInt32();
					int stored = reader.ReadInt32();
					long offset = reader.ReadUInt32();

					long next = reader.BaseStream.Position;
					reader.BaseStream.Position = offset;
					entry.Stored = reader.ReadBytes(stored);
					if(entry.Stored.Length != stored)
					{
						throw new InvalidDataException("Entry " + entry.Name + " lies beyond the end of " + Filename);
					}
					reader.BaseStream.Position = next;
					entries.Add(entry);
				}
			}
		}

		// Replaces the content of the entry Name, adding the entry when there is none
		public void SetEntry(string Name, byte[] Data)
		{
			Entry entry = entries.Find(e => e.Name == Name);
			if(entry == null)
			{
				entry = new Entry();
				entry.Name = Name;
				entries.Add(entry);
			}
			entry.Size = (uint)Data.Length;
			entry.Stored = bCompressed != 0 ? Compress(Data) : Data;
		}

		// Writes header, stored bytes and entry table back to the file
		public void Save()
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(bCompressed);
			writer.Write((uint)0);

			uint[] offsets = new uint[entries.Count];
			for(int index = 0; index < entries.Count; index++)
			{
				offsets[index] = (uint)stream.Position;
				writer.Write(entries[index].Stored);
			}

			uint table = (uint)stream.Position;
			writer.Write((uint)entries.Count);
			for(int index = 0; index < entries.Count; index++)
			{
				byte[] name = CodeName(NameEncoding.GetBytes(entries[index].Name), index);
				writer.Write(name.Length);
				writer.Write(name);
				writer.Write(entries[index].Size);
				writer.Write(entries[index].Stored.Length);
				writer.Write(offsets[index]);
			}
			writer.Seek(1, SeekOrigin.Begin);
			writer.Write(table);
			writer.Flush();

			File.WriteAllBytes(sFilename, stream.ToArray());
		}

		// The name encoding, the same both ways
		private static byte[] CodeName(byte[] Name, int Index)
		{
			int n = Name.Length;
			byte[] coded = new byte[n];
			for(int i = 0; i < n; i++)
			{
				coded[i] = (byte)(Name[i] ^ (byte)(Index + n % 5 + 2 * (i + n)));
			}
			return coded;
		}

		// zlib data: header, deflate data and Adler-32 trailer
		private static byte[] Compress(byte[] Data)
		{
			MemoryStream stream = new MemoryStream();
			stream.WriteByte(0x78);
			stream.WriteByte(0x9C);
			using(DeflateStream deflate = new DeflateStream(stream, CompressionMode.Compress, true))
			{
				deflate.Write(Data, 0, Data.Length);
			}

			uint a = 1, b = 0;
			foreach(byte d in Data)
			{
				a = (a + d) % 65521;
				b = (b + a) % 65521;
			}
			stream.WriteByte((byte)(b >> 8));
			stream.WriteByte((byte)b);
			stream.WriteByte((byte)(a >> 8));
			stream.WriteByte((byte)a);
			return stream.ToArray();
		}
	}
}
