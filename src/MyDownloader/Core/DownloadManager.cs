/*
 * A process-wide registry of Downloader objects, reached through the static Instance. Add builds a
 * downloader, records it and starts it if asked, and the read-only view reflects later additions
 * and removals.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MyDownloader.Core
{
	public class DownloadManager
	{
		private static DownloadManager instance = new DownloadManager();

		private List<Downloader> downloads = new List<Downloader>();

		public static DownloadManager Instance
		{
			get { return instance; }
		}

		public ReadOnlyCollection<Downloader> Downloads
		{
			get { return downloads.AsReadOnly(); }
		}

		public Downloader Add(ResourceLocation rl, ResourceLocation[] mirrors, string localFile, int segments, bool autoStart)
		{
			Downloader downloader = new Downloader(rl, mirrors, localFile, segments);
			downloads.Add(downloader);
			if (autoStart)
			{
				downloader.Start();
			}
			return downloader;
		}

		public void PauseAll()
		{
			foreach (Downloader downloader in downloads)
			{
				downloader.Pause();
			}
		}

		public void RemoveDownload(int index)
		{
			// The download is paused before the manager drops it; an index out of range throws.
			downloads[index].Pause();
			downloads.RemoveAt(index);
		}
	}
}
