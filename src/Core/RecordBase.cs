/*
 * ArchiveHeader parses a fixed-layout header from a byte buffer. It checks two marker bytes first
 * and, on a mismatch, returns with Loaded false and every field at its default. When the markers
 * match, it reads three 32-bit integers and then two 32-byte ASCII text fields, in order.
 * RecordBase carries the id, size, name, owner and category shared by records. It packs several
 * boolean properties into one volatile flags field.
 */
using System;
using System.Text;
namespace Core {
	public class ArchiveHeader {
		public bool Loaded = false;
		public long Revision;
		public long Offset;
		public int Version;
		public string Title;
		public string Author;
		public long Size;
		public long Checksum;

		public ArchiveHeader(byte[] buffer, int start) {
			int position = start;
			// The buffer must hold at least start + 80 bytes once the two marker bytes match; a
			// shorter buffer throws rather than leaving Loaded false.
			if (buffer[position] != 'P' || buffer[position+1] != 'M') {
				return;
			}
			// Skips the two marker bytes and the two bytes after them, so Version is read at start
			// + 4, Revision at start + 8 and Offset at start + 12.
			position += 4;
			// Each integer is read with BitConverter and then passed through
			// Utilities.ToBigEndian32 to set its byte order.
			this.Version = (int) Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, position));
			position += 4;
			this.Revision = (int) Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, position));
			position += 4;
			this.Offset = (int) Utilities.ToBigEndian32(BitConverter.ToUInt32(buffer, position));
			position += 4;
			// Title spans start + 16 to start + 48 and Author spans start + 48 to start + 80. Each
			// is cut by TruncateAtNull and then trimmed of surrounding whitespace.
			this.Title = Utilities.TruncateAtNull(ASCIIEncoding.ASCII.GetString(buffer, position, 32)).Trim();
			position += 32;
			this.Author = Utilities.TruncateAtNull(ASCIIEncoding.ASCII.GetString(buffer, position, 32)).Trim();
			position += 32;
			this.Loaded = true;
		}
	}
	public class RecordBase {
		public long Id;
		public long FileSize;
		public string Name = App.Resources.StringTable.CachedText15();
		public FormatDefinition Owner;
		public ThumbnailState Category;
		public volatile int Generation = 0;
		/// <summary>
		/// Holds every flag bit. Each property below tests, sets or clears exactly one bit and
		/// leaves the others unchanged.
		/// </summary>
		private volatile RecordFlags flags;

		public RecordBase() {
		}
		public RecordBase(long id) {
			this.Id = id;
		}
		public bool Visible {
			get {
				// Masks out the other bits and compares with the mask, so the result is true only
				// when this bit is set. For example, flags of Visible | Pinned reads true here and
				// false for Enabled.
				return (this.flags & RecordFlags.Visible) == RecordFlags.Visible;
			}
			set {
				if (value) {
					this.flags |= RecordFlags.Visible;
				}
				else {
					this.flags &= ~RecordFlags.Visible;
				}
			}
		}
		public bool Enabled {
			get {
				return (this.flags & RecordFlags.Enabled) == RecordFlags.Enabled;
			}
			set {
				if (value) {
					this.flags |= RecordFlags.Enabled;
				}
				else {
					this.flags &= ~ RecordFlags.Enabled;
				}
			}
		}
		public bool Pinned {
			get {
				return (this.flags & RecordFlags.Pinned) == RecordFlags.Pinned;
			}
			set {
				if (value) {
					this.flags |= RecordFlags.Pinned;
				}
				else {
					this.flags &= ~RecordFlags.Pinned;
				}
			}
		}
		public bool Archived {
			get {
				return (this.flags & RecordFlags.Archived) == RecordFlags.Archived;
			}
			set {
				if (value) {
					this.flags |= RecordFlags.Archived;
				}
				else {
					this.flags &= ~RecordFlags.Archived;
				}
			}
		}
		public bool Hidden {
			get {
				return (this.flags & RecordFlags.Hidden) == RecordFlags.Hidden;
			}
			set {
				if (value) {
					this.flags |= RecordFlags.Hidden;
				}
				else {
					this.flags &= ~RecordFlags.Hidden;
				}
			}
		}
		public bool Deleted {
			get {
				return (this.flags & RecordFlags.Deleted) == RecordFlags.Deleted;
			}
			set {
				if (value) {
					this.flags |= RecordFlags.Deleted;
				}
				else {
					this.flags &= ~RecordFlags.Deleted;
				}
			}
		}
	}
}
