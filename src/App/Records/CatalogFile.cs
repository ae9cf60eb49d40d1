/*
 * Catalog file record: the shared 88-byte fields, then data and resource forks of 80 bytes each,
 * leaving Depth 248 bytes past the start.
 */
using Archive;
using Core;

namespace App.Records
{
	public class CatalogFile : CatalogRecord2
	{
		public ForkData dataFork;
		
		public ForkData resourceFork;
		
		public CatalogFile(FileSystemBase fileSystem, byte[] data, int offset) : base(fileSystem, data, offset)
		{

			this.dataFork = new ForkData(data, this.Depth);
			this.Depth += 80;
			this.resourceFork = new ForkData(data, this.Depth);
			this.Depth += 80;
		}
	}
}
