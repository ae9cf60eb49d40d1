/*
 * Decodes a fixed 32-byte little-endian header starting at start: three 32-bit words, four 16-bit
 * values, a 32-bit marker, then four more 16-bit values, read in that order. Only ObjectCount is
 * visible outside the class, and the remaining fields are private. The 32-bit values are widened
 * to long, so they are never negative.
 */
namespace Archive
{
	using System;
	using Core;

	public class ObjectHeader
	{    
		private long firstWord;
		private long secondWord;
		public long ObjectCount;
		private ushort firstShort;
		private ushort secondShort;
		private ushort thirdShort;
		private ushort fourthShort;
		uint marker;
		private ushort fifthShort;
		private ushort sixthShort;
        private ushort seventhShort;
		private ushort eighthShort;

		/// <summary>
		/// data must hold 32 bytes from start, or BitConverter throws.
		/// </summary>
		public ObjectHeader(byte[] data, int start)
		{
			int offset = start;

			this.firstWord = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.secondWord = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.ObjectCount = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
			offset += 4;

			this.firstShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.secondShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;     

			this.thirdShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.fourthShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

            this.marker = Utilities.ToLittleEndian32(BitConverter.ToUInt32(data, offset));
            offset += 4;

			this.fifthShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.sixthShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.seventhShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;

			this.eighthShort = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, offset));
			offset += 2;
		}
	}
}
