using System.Security.Permissions;
using System.IO;

using MyDownloader.Core.Protocols;
using MyDownloader.Core.Extensions;
using MyDownloader.Core.Extensions.Speed;
using MyDownloader.Core.Logging;

namespace MyDownloader.Core
{
	public enum DownloaderState : byte
	{
		NeedToPrepare, Preparing, WaitingForReconnect, Prepared, Working, Pausing, Paused, Ended, EndedWithError
	}

	public interface IMirrorSelector
	{
		void Init(Downloader downloader);

		ResourceLocation GetNextResourceLocation();
	}

	public interface ISegmentCalculator
	{
		CalculatedSegment[] GetSegments(int segmentCount, RemoteFileInfo fileSize);
	}

	public interface IProtocolProvider
	{
		void Initialize(Downloader downloader);

		Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition);

		RemoteFileInfo GetFileInfo(ResourceLocation rl, out Stream stream);
	}
}
