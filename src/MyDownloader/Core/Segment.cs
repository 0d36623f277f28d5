/*
 * Progress of one byte range: the bounds copied from a CalculatedSegment stay fixed, while
 * Transfered and State change.
 */
namespace MyDownloader.Core
{
	public class Segment
	{
		public Segment(CalculatedSegment range)
		{
			StartPosition = range.StartPosition;
			EndPosition = range.EndPosition;
		}

		public long StartPosition { get; private set; }

		public long EndPosition { get; private set; }

		public long Transfered { get; set; }

		public SegmentState State { get; set; }
	}
}
