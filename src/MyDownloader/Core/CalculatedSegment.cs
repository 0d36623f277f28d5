/*
 * An immutable byte range from a segment calculator; StartPosition is included and EndPosition is
 * not.
 */
namespace MyDownloader.Core
{
	public class CalculatedSegment
	{
		public CalculatedSegment(long startPosition, long endPosition)
		{
			StartPosition = startPosition;
			EndPosition = endPosition;
		}

		public long StartPosition { get; private set; }

		public long EndPosition { get; private set; }
	}
}
