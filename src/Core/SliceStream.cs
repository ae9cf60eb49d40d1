/*
 * Exposes a byte range of a DiskStream as a read-only, seekable Stream. The fields start, end and
 * position hold absolute disk offsets, while Position, Seek and Length report values relative to
 * start. Each Read seeks the shared disk and reads under a lock on it, so slices sharing one disk
 * cannot interleave their seek and read.
 */
using System;
using System.IO;
using App.Resources;

namespace Core
{
	public class SliceStream : Stream
	{
		private DiskStream disk;
		private long length;

		private long position;

		private long start;
		private long end;

		public SliceStream(DiskStream disk, long fromByte, long size)
		{
			this.disk = disk;
			this.position = fromByte;
			this.length = size;
			this.start = fromByte;
			this.end = fromByte + size;
		}
		
		/// <summary>
		/// Covers the range from fromByte to the end of the disk.
		/// </summary>
		public SliceStream(DiskStream disk, long fromByte)
		{
			this.disk = disk;
			this.position = fromByte;
			this.length = disk.Length() - fromByte;
			this.start = fromByte;
			this.end = disk.Length();
		}

		public override long Position
		{
			get
			{
				return this.position - this.start;
			}
			set
			{
				if (value < 0) throw new IOException(StringTable.CachedText150());
				if (value > this.end) throw new IOException(StringTable.CachedText151());
				this.position = value + this.start;
			}
		}
		
		public void Rewind()
		{
			this.position = this.start;
		}
		
		public override long Length
		{
			get
			{
				return this.length;
			}
		}
		
		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}
		
		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}
		
		public override bool CanTimeout
		{
			get
			{
				return false;
			}
		}
		
		public override bool CanRead
		{
			get
			{
				// Reports false once the position reaches the end of the slice.
				return this.position < this.end;
			}
		}
		
		public override void Close()
		{
			base.Close();
		}
		
		protected override void Dispose(bool disposing)
		{
			// Drops the disk reference; the disk itself is not closed here.
			this.disk = null;
			base.Dispose(disposing);
		}
		
		public override void Flush()
		{

		}
		
		public override void SetLength(long value)
		
		{
			// Moves the end to match the new length and pulls the position back if it now lies
			// past the end.
			this.length = value;
			this.end = this.start + this.length;
			if (this.position > this.end)
			{
				this.position = this.end;
			}
		}
		
		public override long Seek(long offset, SeekOrigin origin)
		{
			if (origin == SeekOrigin.Begin)
			{
				this.position = this.start + offset;

			}
			else if (origin == SeekOrigin.End)
			{
				this.position = this.end + offset;
			}
			else if (origin == SeekOrigin.Current)
			{
				this.position += offset;
			}
			// Seek results are clamped into the slice instead of being rejected.
			if (this.position < this.start)
			{
				this.position = this.start;
			}
			if (this.position > this.end)
			{
				this.position = this.end;
			}
			return this.position - this.start;
		}
		
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0) return 0;
			int num = count;
			// The count is cut to what remains: with start 1000, size 500 and position 1400, a
			// request for 200 bytes reads 100.
			if (num > this.end - this.position) num = (int)(this.end - this.position);
			if (this.position >= this.end) return 0;

			lock (this.disk)
			{
				this.disk.Seek(this.position);
				this.disk.Read(buffer, offset, num);
			}

			this.position += num;

			return num;
		}
		
		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
