/*
 * Parses the catalog B-tree header record that follows the node descriptor and lists its fields
 * for display. Only rootNode, nodeSize and totalNodes are used elsewhere, to walk the tree and
 * read nodes.
 */
using System;
using App.Resources;
using Core;

namespace Archive
{
	public class BTreeHeaderRecord
	{
		private int treeDepth;
		
		/// <summary>
		/// Node number where every catalog search starts.
		/// </summary>
		public long rootNode;

		private long leafRecords;
		
		private long firstLeafNode;
		
		private long lastLeafNode;
		
		/// <summary>
		/// Bytes per node; sizes the read buffer and the extent walk in BTreeFile.
		/// </summary>
		public int nodeSize;

		private int maxKeyLength;
		
		/// <summary>
		/// Reported as the entry count by HfsPlusFileSystem.
		/// </summary>
		public int totalNodes;
	
		private long freeNodes;
		
		private long clumpSize;
		
		private byte btreeType;
		
		private byte keyCompareType;
		
		private long attributes;
	
		public BTreeHeaderRecord(byte[] data, int offset)
		{
			int num = offset;
			this.treeDepth = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.rootNode = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.leafRecords = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.firstLeafNode = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.lastLeafNode = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.nodeSize = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			this.maxKeyLength = Utilities.ToBigEndian16(BitConverter.ToUInt16(data, num));
			num += 2;
			// The 32-bit count is cast to int; values of 2^31 and above turn negative and are
			// clamped to 0.
			this.totalNodes = (int)Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			if (this.totalNodes < 0)
			{
				this.totalNodes = 0;
			}
			this.freeNodes = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// Two bytes between freeNodes and clumpSize are skipped.
			num += 2;
			this.clumpSize = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			this.btreeType = data[num++];
			this.keyCompareType = data[num++];
			this.attributes = Utilities.ToBigEndian32(BitConverter.ToUInt32(data, num));
			num += 4;
			// The trailing 64 bytes are passed over without reading.
			num += 64;
		}

		/// <summary>
		/// Adds all thirteen parsed fields in declaration order, each through Add4.
		/// </summary>
		public void WriteHeaderInfo(MetadataSink sink)
		{
			sink.Add4(StringTable.CachedText597(), (long)this.treeDepth, true);
			sink.Add4(StringTable.CachedText598(), this.rootNode, true);
			sink.Add4(StringTable.CachedText599(), this.leafRecords, true);
			sink.Add4(StringTable.CachedText600(), this.firstLeafNode, true);
			sink.Add4(StringTable.CachedText601(), this.lastLeafNode, true);
			sink.Add4(StringTable.CachedText602(), (long)this.nodeSize, true);
			sink.Add4(StringTable.CachedText603(), (long)this.maxKeyLength, true);
			sink.Add4(StringTable.CachedText604(), (long)this.totalNodes, true);
			sink.Add4(StringTable.CachedText605(), this.freeNodes, true);
			sink.Add4(StringTable.CachedText606(), this.clumpSize, true);
			sink.Add4(StringTable.CachedText607(), (long)this.btreeType, true);
			sink.Add4(StringTable.CachedText608(), (long)this.keyCompareType, true);
			sink.Add4(StringTable.CachedText609(), this.attributes, true);
		}
	}
}
