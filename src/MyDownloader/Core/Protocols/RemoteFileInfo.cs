/*
 * The size and range support that a protocol provider reports before segmentation.
 */
namespace MyDownloader.Core.Protocols
{
	public class RemoteFileInfo
	{
		public long FileSize { get; set; }

		public bool AcceptRanges { get; set; }
	}
}
