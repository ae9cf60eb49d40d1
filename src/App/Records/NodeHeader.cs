using System;
using App;
using Core;

namespace App.Records
{
	public class NodeHeader : Adapters.RecordBase
	{
		public ushort KeyCount;
		public ushort level;
		public uint flags;
		public Pair KeyStart;
		public Pair KeyEnd;
		public Pair ValueStart;
		public Pair ValueEnd;

		/// <summary>
		/// Constructor
		/// </summary>	 
		/// <param name="position">Position of this structure in the image.</param>
		/// <param name="data"> the object data</param>
		/// <param name="offset">the starting position of the bytes to decode</param>
		public NodeHeader(long position, byte[] data, int offset)
				: base(position, data, offset)
		{
			// Node fields start 32 bytes past offset, after the part the base constructor decodes.
			// The 24 bytes read here end at offset + 56.
			int cursor = offset + 32;
			this.KeyCount = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, cursor));
			cursor += 2;
			this.level = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, cursor));
			cursor += 2;
			this.flags = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, cursor));
			cursor += 4;
			this.KeyStart = new Pair(data, cursor);
			cursor += 4;
			this.KeyEnd = new Pair(data, cursor);
			cursor += 4;
			this.ValueStart = new Pair(data, cursor);
			cursor += 4;
			this.ValueEnd = new Pair(data, cursor);
			cursor += 4;
		}

		/// <summary>
		/// Only base fields are written, and the counts and pairs decoded above are not emitted.
		/// </summary>
		public override void Serialize(MetadataSink metaDataMap)
		{
			base.Serialize(metaDataMap);
		}
	}
}
