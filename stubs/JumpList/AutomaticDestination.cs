// Replacement for the JumpList package, which is not served: reads a Windows jump list
// (*.automaticDestinations-ms, a compound file) through OpenMcdf, and the paths of its entries
// from the DestList stream. Only what the custom-title plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
	public class DestListEntry
	{
		public string Path { get; set; }
		public DateTimeOffset LastModified { get; set; }
	}

	public class AutomaticDestination
	{
		private const int HeaderSize = 32;

		public List<DestListEntry> DestListEntries { get; } = new List<DestListEntry>();

		public AutomaticDestination(byte[] rawBytes, string sourceFile)
		{
			using var root = RootStorage.Open(new MemoryStream(rawBytes));
			using var stream = root.OpenStream("DestList");
			var destList = new byte[stream.Length];
			stream.ReadExactly(destList);

			// Header: format version, then the number of entries. Version 1 (Windows 7) entries
			// keep the path size at 0x70; later versions at 0x80, with 4 more bytes after the path.
			var version = BitConverter.ToInt32(destList, 0);
			var count = BitConverter.ToInt32(destList, 4);
			var pathSizeOffset = version == 1 ? 0x70 : 0x80;
			var trailer = version == 1 ? 0 : 4;
			var offset = HeaderSize;
			for (var i = 0; i < count; i++)
			{
				var pathLength = BitConverter.ToUInt16(destList, offset + pathSizeOffset) * 2;
				DestListEntries.Add(new DestListEntry
				{
					LastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(destList, offset + 0x64)),
					Path = Encoding.Unicode.GetString(destList, offset + pathSizeOffset + 2, pathLength)
				});
				offset += pathSizeOffset + 2 + pathLength + trailer;
			}
		}
	}
}
