/*
 * Event data naming the downloader and the segment an event concerns.
 */
using System;

namespace MyDownloader.Core
{
	public class SegmentEventArgs : EventArgs
	{
		public SegmentEventArgs(Downloader downloader, Segment segment)
		{
			Downloader = downloader;
			Segment = segment;
		}

		public Downloader Downloader { get; private set; }

		public Segment Segment { get; private set; }
	}
}
