namespace MyDownloader.Core
{
	public class Segment
	{
		public Segment(int index, CalculatedSegment range)
		{
			Index = index;
			StartPosition = range.StartPosition;
			EndPosition = range.EndPosition;
		}

		public int Index { get; private set; }

		public long StartPosition { get; private set; }

		public long EndPosition { get; private set; }

		public long Transfered { get; set; }

		public SegmentState State { get; set; }
	}
}
