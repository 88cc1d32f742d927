/*
 * Loads a .pp archive wholly into memory and splits it into subfiles. The layout is a count, then
 * each subfile's name and size, then the bodies back to back. Each ppSubfile keeps its parser,
 * offset and size, and ReadAll copies its bytes on demand. ppSubfileComparer orders subfiles by
 * archive path, then name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SB3Utility
{
	public class ppSubfile
	{
		public string name;
		public object Tag;
		public ppParser ppParser;
		public int offset;
		public int size;

		public byte[] ReadAll()
		{
			byte[] buf = new byte[size];
			// ReadSubfiles has already rejected sizes that run past the data, so this copy stays
			// in bounds.
			Array.Copy(ppParser.data, offset, buf, 0, size);
			return buf;
		}
	}

	public class ppParser
	{
		public string FilePath;
		public ppDecrypt.ppFormat_SB3 ppFormatSrc;
		public List<ppSubfile> Subfiles;
		public byte[] data;

		public ppParser(string path)
		{
			FilePath = Path.GetFullPath(path);
			data = File.ReadAllBytes(FilePath);
			ppFormatSrc = new ppDecrypt.ppFormat_SB3();
			Subfiles = ppFormatSrc.ReadSubfiles(this);
		}
	}

	public static class ppDecrypt
	{
		public class ppFormat_SB3
		{
			public List<ppSubfile> ReadSubfiles(ppParser pp)
			{
				BinaryReader reader = new BinaryReader(new MemoryStream(pp.data));
				int count = reader.ReadInt32();
				List<ppSubfile> subfiles = new List<ppSubfile>(count);
				for (int i = 0; i < count; i++)
				{
					ppSubfile subfile = new ppSubfile();
					subfile.ppParser = pp;
					subfile.name = xxParser.ReadString(reader);
					subfile.size = reader.ReadInt32();
					subfiles.Add(subfile);
				}
				// Bodies start right after the table: a table ending at 40 with sizes 100 and 50
				// gives offsets 40 and 140, and an end of 190.
				int offset = (int)reader.BaseStream.Position;
				foreach (ppSubfile subfile in subfiles)
				{
					subfile.offset = offset;
					offset += subfile.size;
				}
				// Sizes that run past the end would only fail when the subfile is opened.
				if (offset > pp.data.Length)
				{
					throw new EndOfStreamException("The archive ends before its last subfile");
				}
				return subfiles;
			}
		}
	}

	public class ppSubfileComparer : IComparer<ppSubfile>
	{
		public int Compare(ppSubfile x, ppSubfile y)
		{
			// Ordinal comparison, so case matters and culture does not.
			int result = string.Compare(x.ppParser.FilePath, y.ppParser.FilePath, StringComparison.Ordinal);
			return result != 0 ? result : string.Compare(x.name, y.name, StringComparison.Ordinal);
		}
	}
}
