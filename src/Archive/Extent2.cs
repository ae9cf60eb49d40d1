namespace Archive
{
	public class Extent2
	{
		public long PhysicalOffset;
		public long StartBlock;
		public long Length;
	}
}
