/*
 * Decodes small fixed-layout little-endian structures from a byte array: a 16-byte block of four
 * 32-bit words, a 4-byte pair of 16-bit values, an 8-byte range made of two such pairs, and a
 * 4-byte header of two 16-bit values. Each constructor starts at a caller-given offset and
 * advances a local cursor field by field. The caller must leave enough bytes after that offset, or
 * BitConverter throws. ChecksumBlock can also write its four words to a metadata sink under a
 * caller-supplied key prefix.
 */
namespace App
{
	using System;
	using App.Resources;
	using Core;

	public class ChecksumBlock
	{
		public const int Size = 16;
		public uint Word0;
		public uint Word1;
		public uint Word2;
		public uint Word3;

		/// <summary>
		/// Reads bytes off through off + 15. The words are stored in the order they appear.
		/// </summary>
		public ChecksumBlock(byte[] data, int off)
		{
			int cur = off;
			this.Word0 = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, cur));
			cur += 4;

			this.Word1 = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, cur));
			cur += 4;
			this.Word2 = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, cur));
			cur += 4;
			this.Word3 = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, cur));
			cur += 4;
		}

		/// <summary>
		/// Each key is the prefix followed by a per-word tag, so a caller can nest these four keys
		/// under its own prefix, as ObjectInfo.WriteFields does.
		/// </summary>
		public void Serialize(string prefix, MetadataSink _metaDataMap)
		{
			_metaDataMap.Add4(prefix + StringTable.Word0Tag(), (long)this.Word0, true);
			_metaDataMap.Add4(prefix + StringTable.Word1Tag(), (long)this.Word1, true);
			_metaDataMap.Add4(prefix + StringTable.Word2Tag(), (long)this.Word2, true);
			_metaDataMap.Add4(prefix + StringTable.Word3Tag(), (long)this.Word3, true);
		}
	}

	public struct Pair
	{
		public const int Size = 4;
		public ushort First;
		public ushort Second;

		public Pair(byte[] data, int off)
		{
			int cur = off;
			this.First = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, cur));
			cur += 2;

			this.Second = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, cur));
			cur += 2;
		}
	}

	public struct Range
	{
		public Pair Start;
		public Pair End;

		/// <summary>
		/// Start comes from off and End from off + 4, so the range spans 8 bytes.
		/// </summary>
		public Range(byte[] data, int off)
		{
			int cur = off;
			this.Start = new Pair(data, cur);
			cur += 4;

			this.End = new Pair(data, cur);
			cur += 4;
		}
	}

	public struct Header
	{
		public const int Size = 4;
		public ushort Kind;
		public ushort Length;

		public Header(byte[] data, int off)
		{
			int cur = off;
			this.Kind = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, cur));
			cur += 2;

			this.Length = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, cur));
			cur += 2;
		}
	}
}
