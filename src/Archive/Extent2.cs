/*
 * One contiguous run: logical block, physical start block, and length in blocks.
 */
namespace Archive
{
	public class Extent2
	{
		public long LogicalBlock;
		public long StartBlock;
		public long Length;
	}
}
