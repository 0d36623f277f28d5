/*
 * Splits a file into contiguous byte ranges of near-equal size. A server without range support
 * gets one range, and no range is ever smaller than one byte.
 */
using MyDownloader.Core.Protocols;

namespace MyDownloader.Core
{
	public class EqualSizeSegmentCalculator : ISegmentCalculator
	{
		public CalculatedSegment[] GetSegments(int segmentCount, RemoteFileInfo fileSize)
		{
			if (!fileSize.AcceptRanges)
			{
				segmentCount = 1;
			}
			if (fileSize.FileSize < segmentCount)
			{
				segmentCount = (int)fileSize.FileSize;
			}

			CalculatedSegment[] segments = new CalculatedSegment[segmentCount];
			long start = 0;
			for (int i = 0; i < segmentCount; i++)
			{
				// For 10 bytes in 3 parts, the ends are 3, 6 and 10; the last end always equals
				// FileSize.
				long end = fileSize.FileSize * (i + 1) / segmentCount;
				segments[i] = new CalculatedSegment(start, end);
				start = end;
			}
			return segments;
		}
	}
}
