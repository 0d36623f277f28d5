/*
 * Lifecycle of one download segment, from Idle through Finished or Error.
 */
namespace MyDownloader.Core
{
	public enum SegmentState : int
	{
		Idle, Connecting, Downloading, Paused, Finished, Error
	}
}
