using System;
using System.Net;
using System.IO;
using System.Net.Cache;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using MyDownloader.Core;
using MyDownloader.Core.Common;
using MyDownloader.Core.Protocols;
using MyDownloader.Extension.Protocols;

namespace BackgroundLoader
{
	public class UpdateTools : IDisposable
	{
		public enum OperationMode
		{
			 None = 0
			,Download = 1
			,CreateRepository = 2
			,Update = 3
		}

		public enum parseState
		{
			 none = 0
			,targetDir = 1
			,outputFile = 2
			,url = 3
		}

		/// <summary>
		/// Static, so one Dispose stops work in every instance. Each new UpdateTools sets it back
		/// to true, and Do_Update and the download wait loop check it to stop early.
		/// </summary>
		public static bool IsProcess = true;

		/// <summary>
		/// Bundles inputs for the repo helpers. urls holds the listing address or the files to
		/// fetch. dir is a target folder; for do_CreateTodoRepoSetXml a space separates the target
		/// and app folders. output is a file path used by do_CreateRepoXml.
		/// </summary>
		public class CallArguments
		{
			public OperationMode    OpsMode  = UpdateTools.OperationMode.None;
			public List<string> urls     = new List<string>();
			public string           dir      = "";
			public string           output   = "";
		}

		public event EventHandler OnFinished;
		public event EventHandler OnFailed;

        Properties.Settings _pSetting;
        string _appPath = "";

        public UpdateTools(string appPath)
        {
            _appPath = appPath;
            _pSetting = Properties.Settings.Default;
            IsProcess = true;

        }
        

		#region Check Updates

		public void Do_CheckUpdate()
		{
            string repoServer = _pSetting.Server;
            CallArguments cArgs;

            string localrepoPath = Path.GetDirectoryName(_appPath) + Path.DirectorySeparatorChar + "repo" + Path.DirectorySeparatorChar;

            if (!Directory.Exists(localrepoPath))
            {
                Directory.CreateDirectory(localrepoPath);
            }

			invokeMessage("Create TodoRepo");
			cArgs = new CallArguments();
			cArgs.urls.Add(repoServer);
			if (!do_CreateTodoRepoSetXml(cArgs))
				return;
			invokeMessage("Create TodoRepo finish");
			Collection<RepoTools> todoRepo = RepoTools.LoadFromRepoFile(localrepoPath+"todoRepo.xml");

			invokeMessage("Check Update");
			if(IsDownloadNeeded(todoRepo)) 
			{
				cArgs = new CallArguments();
				// Keeps the server address up to and including its last slash. A setting ending in
				// /files/repo.xml yields the /files/ folder, to which each AssemblyName is
				// appended.
				string serverPath = repoServer.Substring(0, repoServer.LastIndexOf('/') + 1);
				for (int i = 0; i < todoRepo.Count; i++)
				{
					if(todoRepo[i].LocalState == RepoTools.FileSyncState.Lag)
					{
						cArgs.urls.Add(serverPath + todoRepo[i].AssemblyName);
					}
				}
				cArgs.dir = localrepoPath;
				try
				{
					invokeMessage("Download (" + cArgs.urls.Count.ToString() + " update)");
					do_Download(cArgs);
				}
				catch(Exception ex)
				{
					invokeMessage(ex.Message);
				}
			}
		}

		#endregion

		#region Update and Start App

		/// <summary>
		/// Works only with files that already sit in the repo folder, so it belongs after a
		/// completed download. Each entry is counted separately: an Updated entry counts only when
		/// its move succeeds, a Removed entry when the delete raises no error, and an Equal entry
		/// always. Any other state never counts, so a single Lag or Unknown entry leads to
		/// OnFailed. An empty list counts as finished.
		/// </summary>
		public void Do_Update()
		{
            string repoServer = _pSetting.Server;
            CallArguments cArgs;

            string repoPath = Path.GetDirectoryName(_appPath) + Path.DirectorySeparatorChar;
            string localrepoPath = Path.GetDirectoryName(_appPath) + Path.DirectorySeparatorChar + "repo" + Path.DirectorySeparatorChar;

            if (!Directory.Exists(localrepoPath))
            {
                Directory.CreateDirectory(localrepoPath);
            }

            // Checked between stages so that Dispose on any instance cancels the update before the
            // next file operation.
            if (!IsProcess)
                return;

            invokeMessage("Update App : Get TodoRepo");
			cArgs = new CallArguments();
			cArgs.urls.Add(repoServer);
			if (!do_CreateTodoRepoSetXml(cArgs))
			{
				if (OnFailed != null) OnFailed(this, new EventArgs());
				return;
			}

			Collection<RepoTools> todoRepo = RepoTools.LoadFromRepoFile(localrepoPath + "todoRepo.xml");
			invokeMessage("Update App : Get TodoRepo Success");
            if (!IsProcess)
                return;

            int countEndFile = 0;
            if (todoRepo.Count > 0)
			{
				if(todoRepo.Count > 0)
				{
					invokeMessage("Update : Update to App Folder.");
				}
				for (int i = 0; i < todoRepo.Count; i++)
				{
                    if (!IsProcess)
                        break;
                    if (todoRepo[i].LocalState == RepoTools.FileSyncState.Updated)
					{
						if (File.Exists(localrepoPath + todoRepo[i].AssemblyName))
						{
                            // File.Move refuses an existing destination, so the old copy is
                            // deleted first; clearing its attributes lets a read-only file be
                            // deleted. If deletion fails, the move below fails too and the entry
                            // is not counted.
                            if (File.Exists(repoPath + todoRepo[i].AssemblyName))
                            {
                                try
                                {
                                    File.SetAttributes(repoPath + todoRepo[i].AssemblyName, FileAttributes.Normal);
                                    File.Delete(repoPath + todoRepo[i].AssemblyName);
                                }
                                catch(Exception ex)
                                {
                                    invokeMessage("File Delete Failed, reason : " + ex.Message);
                                }
                            }

                            try
                            {

                                File.Move(localrepoPath + todoRepo[i].AssemblyName, repoPath + todoRepo[i].AssemblyName);
                                countEndFile++;
                            }
                            catch (Exception ex)
                            {
                                invokeMessage("File Copy failed, reason : " + ex.Message);
                            }
                        }
					}
					else if (todoRepo[i].LocalState == RepoTools.FileSyncState.Removed)
					{
                        try
                        {
                            File.Delete(repoPath + todoRepo[i].AssemblyName);
                            countEndFile++;
                        }
                        catch
                        {}
                    }
					else if (todoRepo[i].LocalState == RepoTools.FileSyncState.Equal)
					{
						countEndFile++;
					}
				}
			}
            if (!IsProcess)
                return;

            invokeMessage("Update : Starting Main Application.");
            // With three entries, two moved and one Equal, 3 >= 3 raises OnFinished. If one of
            // those moves fails, the count is 2 and OnFailed is raised.
            if (countEndFile >= todoRepo.Count)
            {
                if (OnFinished != null)
                {
                    OnFinished(this, new EventArgs());
                }
            }
            else
            {
                if (OnFailed != null)
                {
                    OnFailed(this, new EventArgs());
                }
            }
		}

        #endregion

		#region Repository & Updater

		bool do_CreateTodoRepoSetXml(CallArguments cArgs)
		{
			string statusTargetURL = "";
			string targetDir = "";
            string repoDir = "";
            if (cArgs.urls.Count > 0)
			{
				statusTargetURL = cArgs.urls[0];
			}
			else
			{
				statusTargetURL = _pSetting.Server;
			}
			if(!String.IsNullOrEmpty(cArgs.dir))
			{
				// With dir set to "a b", a is the target folder and b is the folder scanned as the
				// app side. Without a second token, the app folder is used.
				string[] strs = cArgs.dir.Split(' ');
				targetDir = strs[0];
                if (strs.Length > 1)
                    repoDir = strs[1];

            }
			else
			{
                targetDir = Path.GetDirectoryName(_appPath) + Path.DirectorySeparatorChar + "repo" + Path.DirectorySeparatorChar;
			}
            if (String.IsNullOrEmpty(repoDir))
            {
                repoDir = Path.GetDirectoryName(_appPath) + Path.DirectorySeparatorChar;
            }

            try
			{
				using (WebClient client = new WebClient())
				{
					// NoCacheNoStore forces a fresh copy of the listing on every check.
					client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
					client.DownloadFile(statusTargetURL, targetDir + "sourceRepo.xml");
				}
			}
			catch (Exception ex)
			{
				invokeMessage("Get Repository failed, reason : " + ex.Message);
				return false;
			}
			if (RepoTools.CreateRepoFile(repoDir, targetDir + "localRepo.xml"))
			{
                Collection<RepoTools> remoteRepo = RepoTools.LoadFromRepoFile(targetDir + "sourceRepo.xml");
                Collection<RepoTools> localRepo = RepoTools.LoadFromRepoFile(targetDir + "localRepo.xml");
				
                if(RepoTools.CreateRepoFile(targetDir, targetDir + "dloadRepo.xml"))
				{
                    Collection<RepoTools> downloadRepo = RepoTools.LoadFromRepoFile(targetDir + "dloadRepo.xml");
                    RepoTools.EvaluateCompareRepo(localRepo, remoteRepo, downloadRepo);
				}
				else
				{
                    RepoTools.EvaluateCompareRepo(localRepo, remoteRepo, null);
                }
                RepoTools.SaveToRepoFile(localRepo, targetDir + "todoRepo.xml");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Queues each URL as a five-segment download into dir/downloads, starts them, then blocks,
		/// polling once a second. It returns when every download in the manager has ended or
		/// IsProcess turns false. Completed files are moved up one level by dload_StateChanged.
		/// </summary>
		void do_Download(CallArguments cArgs)
		{
			string targetDir = "";
			if(!String.IsNullOrEmpty(cArgs.dir))
			{
				targetDir = cArgs.dir;
			}
			else
			{
                targetDir = Path.GetDirectoryName(_appPath) + Path.DirectorySeparatorChar + "repo" + Path.DirectorySeparatorChar;
            }
			string targetWorkDir = PathHelper.GetWithBackslash(targetDir) + "downloads" + Path.DirectorySeparatorChar;

			if(!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
			if(!Directory.Exists(targetWorkDir)) Directory.CreateDirectory(targetWorkDir);

			HttpFtpProtocolExtension protocolExtension = new HttpFtpProtocolExtension();
			// The count is taken before adding, so only the downloads queued here get handlers and
			// are started, even if the manager already holds others.
			int firstNew = DownloadManager.Instance.Downloads.Count;

			for (int i = 0; i < cArgs.urls.Count; i++)
			{
				ResourceLocation rl = new ResourceLocation();
				rl.Authenticate = false;
				rl.Login = "";
				rl.Password = "";
				rl.URL = cArgs.urls[i];
				rl.BindProtocolProviderType();

				string fname = Path.GetFileName(cArgs.urls[i]);
				string localFile = targetWorkDir + fname;
				// A leftover file from an earlier run is removed so the new download writes a
				// fresh file.
				if (File.Exists(localFile)) File.Delete(localFile);

				DownloadManager.Instance.Add(rl, new ResourceLocation[0], localFile, 5, false);
			}

			for (int i = firstNew; i < DownloadManager.Instance.Downloads.Count; i++)
			{
				DownloadManager.Instance.Downloads[i].SegmentStoped += new EventHandler<SegmentEventArgs>(dload_SegmentStoped);
				DownloadManager.Instance.Downloads[i].StateChanged += new EventHandler(dload_StateChanged);
				DownloadManager.Instance.Downloads[i].Start();
			}

			// The wait covers all downloads in the manager, not just the new ones. The sleep comes
			// before the exit test, so the loop always waits at least one second.
			while(IsProcess)
			{
				bool downloadEnd = true;
				for (int i = 0; i < DownloadManager.Instance.Downloads.Count; i++)
				{
					Downloader dload = DownloadManager.Instance.Downloads[i];
					if( dload.State != DownloaderState.Ended &&
						dload.State != DownloaderState.EndedWithError)
					{
						downloadEnd = false;
					}
				}
				System.Threading.Thread.Sleep(1000);
				if(downloadEnd)	break;
			}
		}

		/// <summary>
		/// Runs on whichever thread changed the downloader's state. When a download ends, its file
		/// is moved from the downloads folder to the folder above, replacing any existing copy;
		/// Do_Update later looks for it there.
		/// </summary>
		void dload_StateChanged(object sender, EventArgs e)
		{
			invokeDownloadPogress();

			Downloader dload = sender as Downloader;
			if (dload.State == DownloaderState.Ended)
			{
				string fname = Path.GetFileName(dload.LocalFile);
				string targetWorkDir = Path.GetDirectoryName(dload.LocalFile) + Path.DirectorySeparatorChar;
				string targetFile = GetUpperPath(targetWorkDir) + fname;

				if(File.Exists(targetFile)) File.Delete(targetFile);
				File.Move(dload.LocalFile,targetFile);
			}
		}

		void dload_SegmentStoped(object sender, SegmentEventArgs e)
		{
			invokeDownloadPogress();
		}

		public class MessageDataArgs : EventArgs
		{
			public string Message { get; set; }
			public MessageDataArgs(string msg)
			{
				this.Message = msg;
			}
		}
		public event EventHandler<MessageDataArgs> onMessage;
		void invokeMessage(string message)
		{
			if(onMessage != null)
				onMessage.Invoke(this,new MessageDataArgs(message));
		}
		
		public class DownloadDataArgs : EventArgs
		{
			public string FileName { get; set; }
			public string Message { get; set; }
			public bool IsFinished { get; set; }
			public DownloadDataArgs(string fName, string msg, bool finish)
			{
				this.FileName = fName;
				this.Message = msg;
				this.IsFinished = finish;
			}
		}
		public event EventHandler<DownloadDataArgs> onDownloadPogress;
		/// <summary>
		/// Raises one event per download in the manager. Each carries text such as "  45.00%
		/// Working        ": the progress padded to eight characters, then the state padded to
		/// fifteen. IsFinished is true only for Ended, not for EndedWithError.
		/// </summary>
		void invokeDownloadPogress()
		{
			if(onDownloadPogress != null)
			{
				string message = "";
				for (int i = 0; i < DownloadManager.Instance.Downloads.Count; i++)
				{
					Downloader dload = DownloadManager.Instance.Downloads[i];
					string fileName = Path.GetFileName(dload.LocalFile);
					message = "";
					message += String.Format("{0:N2}%",dload.Progress).PadLeft(8,' ') + "  ";
					message += dload.State.ToString().PadRight(15,' ');
					onDownloadPogress.Invoke(new object(),new DownloadDataArgs(fileName,message,dload.State == DownloaderState.Ended));
				}
			}
		}

		#endregion


		#region Utils
		/// <summary>
		/// True when at least one entry is Lag. Every other state leaves the result unchanged, and
		/// an empty list gives false.
		/// </summary>
		public bool IsDownloadNeeded(Collection<RepoTools> todoRepo)
		{
			bool isNeeded = false;
			for (int i = 0; i < todoRepo.Count; i++)
			{
				switch (todoRepo[i].LocalState)
				{
					case RepoTools.FileSyncState.Lag:
						isNeeded = true;
						break;
					case RepoTools.FileSyncState.Unknown:
						break;
					case RepoTools.FileSyncState.Equal:
						break;
					case RepoTools.FileSyncState.Updated:
						break;
					case RepoTools.FileSyncState.Removed:
						break;
					default:
						break;
				}
			}
			return isNeeded;
		}

		/// <summary>
		/// Appends a repo subfolder to the chosen folder, adding a separator only when one is
		/// missing. Writes the listing to output, or to repodata.xml inside that subfolder.
		/// </summary>
		public void do_CreateRepoXml(CallArguments cArgs)
		{
			string targetDir;
			if(!String.IsNullOrEmpty(cArgs.dir))
			{
				targetDir = cArgs.dir;
			}
			else
			{
				targetDir = Path.GetDirectoryName(_appPath);
			}

			if(!targetDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				targetDir = targetDir + Path.DirectorySeparatorChar + "repo" + Path.DirectorySeparatorChar;
			}
			else
			{
				targetDir = targetDir + "repo" + Path.DirectorySeparatorChar;
			}

			string outputFile;
			if(!String.IsNullOrEmpty(cArgs.output))
			{
				outputFile = cArgs.output;
			}
			else
			{
				outputFile = targetDir + "repodata.xml";
			}

			RepoTools.CreateRepoFile(targetDir,outputFile);
		}

		#endregion

		/// <summary>
		/// Drops the last folder from a path and ends the result with a separator:
		/// C:\app\repo\downloads\ is trimmed to three parts and becomes C:\app\repo\. A path with
		/// no separator is returned unchanged.
		/// </summary>
		public string GetUpperPath(string currentDirPath)
		{
			string[] arrCurrPath = currentDirPath.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
			string result = "";
			if (arrCurrPath.Length == 1) 
			{
				return currentDirPath;
			}
			else
			{
				for (int i = 0; i < arrCurrPath.Length - 1; i++)
				{
					result = result + arrCurrPath[i] + Path.DirectorySeparatorChar.ToString();
				}
			}
			return result;
		}

        /// <summary>
        /// Clears the shared IsProcess flag first so running loops stop, then pauses and removes
        /// every download in the manager. Removal runs from the last index down so it does not
        /// shift indexes still to be visited. Exceptions during cleanup are swallowed.
        /// </summary>
        public void Dispose()
        {
            IsProcess = false;
            try
            {
                DownloadManager.Instance.PauseAll();
                for (int i = DownloadManager.Instance.Downloads.Count - 1; i >= 0; i--)
                {
                    DownloadManager.Instance.RemoveDownload(i);
                }
            }
            catch { }
        }
    }
}
