/*
 * Record adds a sink, three timestamps, parent and child links, a sequence number and a lifecycle
 * state to RecordBase. The snapshot constructor builds a Recovered record from a RecordSnapshot.
 * It copies the owner, name, size and id, marks the record visible, and derives all three
 * timestamps from the snapshot's Ticks. Describe turns a record into display text.
 */
using System;
using System.Collections.Generic;
using Core;
namespace App {
	public class Record : RecordBase {
		public FileSystemBase Sink = null;
		public string Label = App.Resources.StringTable.CachedText15();
		public DateTime Created = new DateTime(1980,1,1);
		public List<Record> Children = null;
		public DateTime Modified = new DateTime(1980,1,1);
		public DateTime Accessed = new DateTime(1980,1,1);
		/// <summary>
		/// Records from the first two constructors stay Live; only the snapshot constructor sets
		/// Recovered.
		/// </summary>
		public volatile EntryState State = EntryState.Live;
		public volatile Record Parent = null;
		public volatile int Sequence = 0;
		public Record() {
			this.Sink = null;
		}
		public Record(FileSystemBase h) {
			this.Sink = h;
		}
		public Record(RecordSnapshot h) {
			this.Sink = null;
			this.Owner = h.Owner;
			// A null snapshot name falls back to the same default text that Name and Label start
			// with.
			this.Name = h.Name == null ? App.Resources.StringTable.CachedText15() : h.Name;
			this.FileSize = h.FileSize;
			this.Visible = true;
			this.Id = h.Id;
			// All three timestamps get one value from the snapshot's tick count, so a recovered
			// record's created, modified and accessed times are equal.
			this.Created = this.Modified = this.Accessed = new DateTime(h.Ticks);
			this.State = EntryState.Recovered;
		}
		/// <summary>
		/// With an owner, the result joins the name to the owner's Name() through a fixed separator
		/// text, using the numeric Id when the name is null or empty. Without an owner it is just
		/// Name, which may be null.
		/// </summary>
		public static string Describe(Record h) {
			string description = null;
			if (h.Owner != null) {
				if (h.Name != null && h.Name.Length > 0) {
					description = h.Name + App.Resources.StringTable.CachedText171() + h.Owner.Name();
				}
				else {
					description = h.Id.ToString() + App.Resources.StringTable.CachedText171() + h.Owner.Name();
				}
			}
			else {
				description = h.Name;
			}
			return description;
		}
	}
	public class RecordSnapshot : RecordBase {
		public long Ticks;
		public int Index;
		public int Length;
		/// <summary>
		/// Only Id and Owner are set here; Ticks, Index and Length stay zero until a caller assigns
		/// them.
		/// </summary>
		public RecordSnapshot(FormatDefinition h, long i) {
			this.Id = i;
			this.Owner = h;
		}
	}
}
