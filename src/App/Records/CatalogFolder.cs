/*
 * Catalog folder record made of only the fields CatalogRecord2 reads.
 */
using Core;

namespace App.Records
{
	public class CatalogFolder : CatalogRecord2
	{
		public CatalogFolder(FileSystemBase fileSystem, byte[] data, int offset) : base(fileSystem, data, offset)
		{
			
		}
	}
}
