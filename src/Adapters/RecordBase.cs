/*
 * Parses the common record header that the archive, chunk, directory and package headers build on,
 * and writes its fields to a MetadataSink. Each derived constructor runs this constructor first,
 * then reads its own fields from start + HeaderSize. Each shown derived Serialize calls
 * base.Serialize before adding its own entries, so these five entries come first in their output.
 */
using System;
using App;
using App.Resources;
using Core;

namespace Adapters
{
	public class RecordBase : Record
	{
		/// <summary>
		/// Derived parsers begin their own fields at start plus this value.
		/// </summary>
		public const int HeaderSize = 32;

		public long BaseOffset;

		public ulong Checksum;

		public ulong ObjectId;

		public ulong TransactionId;

		public ObjectType KindA;

		public ObjectType KindB;

		public ushort Reserved;

		public RecordBase(long offset, byte[] data, int start)
		{
			BaseOffset = offset;
			// The header is read from start within the buffer.
			int num = start;
			// Layout from start: checksum at 0, object id at 8, transaction id at 16, then the
			// 16-bit fields KindA at 24, Reserved at 26 and KindB at 28. A buffer too short for
			// any of these reads makes BitConverter throw.
			Checksum = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
			ObjectId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
			TransactionId = Utilities.ToLittleEndian64(BitConverter.ToUInt64(data, num));
			checked { num += 8; }
			KindA = (ObjectType)Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
			checked { num += 2; }
			Reserved = Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
			checked { num += 2; }
			KindB = (ObjectType)Utilities.ToLittleEndian16(BitConverter.ToUInt16(data, num));
			checked { num += 2; }
		}

		/// <summary>
		/// Derived Serialize overrides call this first. Checksum and BaseOffset are not emitted
		/// here.
		/// </summary>
		public virtual void Serialize(MetadataSink sink)
		{
			// Each ulong is cast to long for Add4, so in an unchecked context values above
			// long.MaxValue appear negative. The kinds are written with ToString, which gives the
			// member name, or the number when the value has no named member.
			sink.Add4(StringTable.YK(), (long)ObjectId, true);
			sink.Add4(StringTable.Yk(), (long)TransactionId, true);
			sink.Add3(StringTable.YL(), KindA.ToString());
			sink.Add4(StringTable.Yl(), (long)Reserved, true);
			sink.Add3(StringTable.YM(), KindB.ToString());
		}
	}
}
