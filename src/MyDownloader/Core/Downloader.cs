/*
 * Downloads one remote file in several parallel segments. Start launches a main thread that asks
 * the protocol provider for the file size, presizes the local file, and splits it into segments.
 * One thread per segment then writes its own byte range into the shared file. State changes go
 * through SetState, which raises StateChanged on the calling thread. Pause sets a flag that the
 * segment loops and ChangeState honour, then waits for the main thread.
 */
using System;
using System.Security.Permissions;
using System.Threading;
using System.IO;

using MyDownloader.Core.Protocols;
using MyDownloader.Core.Extensions;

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

	public class Downloader
	{
		private int requestedSegmentCount;
		private volatile DownloaderState state;
		private volatile bool pauseRequested;
		private RemoteFileInfo remoteFileInfo;
		private Segment[] segments = new Segment[0];
		private IMirrorSelector mirrorSelector = new SequentialMirrorSelector();
		private ISegmentCalculator segmentCalculator = new EqualSizeSegmentCalculator();
		private Thread mainThread;

		public event EventHandler StateChanged;

		public event EventHandler<SegmentEventArgs> SegmentStoped;

		public Downloader(ResourceLocation rl, ResourceLocation[] mirrors, string localFile, int segmentCount)
		{
			ResourceLocation = rl;
			Mirrors = mirrors;
			LocalFile = localFile;
			requestedSegmentCount = segmentCount;
			mirrorSelector.Init(this);
		}

		public ResourceLocation ResourceLocation { get; private set; }

		public ResourceLocation[] Mirrors { get; private set; }

		public string LocalFile { get; private set; }

		public DownloaderState State
		{
			get { return state; }
		}

		/// <summary>
		/// Sums the bytes written by all segments against the reported size: 250 + 250 of 1000
		/// gives 50. Without a known positive size, it reports 100 once Ended and 0 otherwise.
		/// </summary>
		public double Progress
		{
			get
			{
				RemoteFileInfo info = remoteFileInfo;
				if (info == null || info.FileSize <= 0)
				{
					return state == DownloaderState.Ended ? 100 : 0;
				}
				long transfered = 0;
				foreach (Segment segment in segments)
				{
					transfered += segment.Transfered;
				}
				return transfered * 100.0 / info.FileSize;
			}
		}

		public void Start()
		{
			// Ignores calls while a run is already active. Any other state, including ended or
			// paused, starts a fresh run from scratch.
			if (state == DownloaderState.Preparing || state == DownloaderState.Working || state == DownloaderState.Pausing)
			{
				return;
			}
			pauseRequested = false;
			SetState(DownloaderState.Preparing);
			mainThread = new Thread(Run);
			mainThread.Start();
		}

		/// <summary>
		/// The join happens outside the lock, because the main thread needs the same lock in
		/// ChangeState to finish; joining inside it would block both threads.
		/// </summary>
		public void Pause()
		{
			lock (this)
			{
				if (state != DownloaderState.Preparing && state != DownloaderState.Working)
				{
					return;
				}
				pauseRequested = true;
				SetState(DownloaderState.Pausing);
			}
			mainThread.Join();
		}

		private void SetState(DownloaderState value)
		{
			state = value;
			if (StateChanged != null) StateChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Once a pause is requested, any later state change becomes Paused and the caller gets
		/// false. That false stops Run before the segment threads start.
		/// </summary>
		private bool ChangeState(DownloaderState value)
		{
			lock (this)
			{
				SetState(pauseRequested ? DownloaderState.Paused : value);
				return !pauseRequested;
			}
		}

		private void Run()
		{
			try
			{
				ResourceLocation rl = mirrorSelector.GetNextResourceLocation();
				Stream stream;
				remoteFileInfo = rl.GetProtocolProvider(this).GetFileInfo(rl, out stream);
				if (stream != null)
				{
					stream.Close();
				}

				CalculatedSegment[] calculated = segmentCalculator.GetSegments(requestedSegmentCount, remoteFileInfo);
				// Creating and sizing the file first lets the segment threads open it with
				// FileMode.Open and write at their own offsets.
				using (FileStream file = new FileStream(LocalFile, FileMode.Create, FileAccess.Write))
				{
					file.SetLength(remoteFileInfo.FileSize);
				}
				Segment[] list = new Segment[calculated.Length];
				Thread[] threads = new Thread[calculated.Length];
				for (int i = 0; i < calculated.Length; i++)
				{
					list[i] = new Segment(calculated[i]);
					threads[i] = new Thread(RunSegment);
				}
				segments = list;

				if (!ChangeState(DownloaderState.Working))
				{
					return;
				}
				for (int i = 0; i < threads.Length; i++)
				{
					threads[i].Start(list[i]);
				}
				bool failed = false;
				// Any segment that did not finish, whether paused or in error, makes the whole
				// download EndedWithError. When a pause was requested, ChangeState records Paused
				// instead.
				for (int i = 0; i < threads.Length; i++)
				{
					threads[i].Join();
					failed |= list[i].State != SegmentState.Finished;
				}
				ChangeState(failed ? DownloaderState.EndedWithError : DownloaderState.Ended);
			}
			catch (Exception)
			{
				ChangeState(DownloaderState.EndedWithError);
			}
		}

		/// <summary>
		/// Streams one byte range in reads of at most 8192 bytes, never asking for more than what
		/// remains. An empty read before the range is complete counts as an error. Leaving the loop
		/// early on a pause marks the segment Paused. FileShare.ReadWrite lets all segment threads
		/// hold the file open at once.
		/// </summary>
		private void RunSegment(object parameter)
		{
			Segment segment = (Segment)parameter;
			long length = segment.EndPosition - segment.StartPosition;
			try
			{
				segment.State = SegmentState.Connecting;
				ResourceLocation rl = mirrorSelector.GetNextResourceLocation();
				using (Stream input = rl.GetProtocolProvider(this).CreateStream(rl, segment.StartPosition, segment.EndPosition))
				using (FileStream output = new FileStream(LocalFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
				{
					output.Position = segment.StartPosition;
					segment.State = SegmentState.Downloading;
					byte[] buffer = new byte[8192];
					while (segment.Transfered < length && !pauseRequested)
					{
						int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length - segment.Transfered));
						if (read == 0)
						{
							throw new EndOfStreamException();
						}
						output.Write(buffer, 0, read);
						segment.Transfered += read;
					}
				}
				segment.State = segment.Transfered < length ? SegmentState.Paused : SegmentState.Finished;
			}
			catch (Exception)
			{
				segment.State = SegmentState.Error;
			}
			if (SegmentStoped != null) SegmentStoped(this, new SegmentEventArgs(this, segment));
		}
	}
}
