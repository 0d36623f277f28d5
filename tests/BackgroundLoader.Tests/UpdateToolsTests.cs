/*
 * Integration tests for the updater and the download core, run against a local HTTP server that
 * serves files from a temporary publish folder. Each test gets its own temporary root, with
 * pub/repo as the served folder and app as the installed application, and the Server setting
 * points at the served repodata.xml. Tests run one at a time because they share the static
 * download manager and the settings.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using MyDownloader.Core;
using MyDownloader.Core.Protocols;
using MyDownloader.Extension.Protocols;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackgroundLoader.Tests
{
	public class UpdateToolsTests : IDisposable
	{
		string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
		string pub;
		string app;
		string serverUrl;
		HttpListener server = new HttpListener();
		int rangeRequests;

		public UpdateToolsTests()
		{
			pub = root + "pub" + Path.DirectorySeparatorChar + "repo" + Path.DirectorySeparatorChar;
			app = root + "app" + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(pub);
			Directory.CreateDirectory(app);
			// Binding to port 0 lets the system pick a free port, and the listener takes that port
			// once the probe has released it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			serverUrl = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			server.Prefixes.Add(serverUrl);
			server.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			Properties.Settings.Default["Server"] = serverUrl + "repodata.xml";
		}

		public void Dispose()
		{
			// Disposing an updater pauses and removes running downloads, as the last test checks,
			// so nothing is still writing into root when it is deleted.
			new UpdateTools(app + "BackgroundLoader.exe").Dispose();
			server.Close();
			Directory.Delete(root, true);
		}

		void Serve()
		{
			// Closing the listener in Dispose makes GetContext throw, which ends this loop and the
			// thread.
			try
			{
				while (true)
				{
					HttpListenerContext context = server.GetContext();
					HttpListenerResponse response = context.Response;
					string file = pub + context.Request.Url.AbsolutePath.Substring(1);
					// slow.bin is delayed so that its download is still running when the last test
					// disposes the updater.
					if (file.EndsWith("slow.bin"))
					{
						Thread.Sleep(500);
					}
					// broken.bin answers HEAD but not GET, while missing.bin is a 404 for every
					// request.
					if (!File.Exists(file) || file.EndsWith("broken.bin") && context.Request.HttpMethod != "HEAD")
					{
						response.StatusCode = 404;
						response.Close();
						continue;
					}
					byte[] data = File.ReadAllBytes(file);
					int start = 0;
					int end = data.Length;
					string range = context.Request.Headers["Range"];
					if (range != null)
					{
						rangeRequests++;
						// Only the bytes=S-E form is parsed, and the inclusive E becomes an
						// exclusive end: bytes=0-19999 sends 20000 bytes starting at offset 0.
						string[] bounds = range.Substring("bytes=".Length).Split('-');
						start = int.Parse(bounds[0]);
						end = int.Parse(bounds[1]) + 1;
						response.StatusCode = 206;
					}
					response.AddHeader("Accept-Ranges", "bytes");
					response.ContentLength64 = end - start;
					if (context.Request.HttpMethod != "HEAD")
					{
						response.OutputStream.Write(data, start, end - start);
					}
					response.Close();
				}
			}
			catch (HttpListenerException)
			{
			}
		}

		void Publish(params string[] nameAndContent)
		{
			for (int i = 0; i < nameAndContent.Length; i += 2)
			{
				File.WriteAllText(pub + nameAndContent[i], nameAndContent[i + 1]);
			}
			// The manifest is regenerated after each write; because it skips its own file,
			// repodata.xml is never listed.
			RepoTools.CreateRepoFile(pub, pub + "repodata.xml");
		}

		[Fact]
		public void CreateListsEachFileOfTheRepoFolderOnce()
		{
			File.WriteAllText(pub + "a.dll", "a");
			File.WriteAllText(pub + "b.exe", "b");
			// Two runs check that the manifest written by the first run is not listed by the
			// second.
			for (int i = 0; i < 2; i++)
			{
				AppDomain.CurrentDomain.ExecuteAssembly(typeof(UpdateTools).Assembly.Location, new string[] { "-create", "-dir", root + "pub" });
			}
			Collection<RepoTools> repo = RepoTools.LoadFromRepoFile(pub + "repodata.xml");
			Assert.Equal(new string[] { "a.dll", "b.exe" }, new string[] { repo[0].AssemblyName, repo[1].AssemblyName });
			Assert.Equal(2, repo.Count);
		}

		[Fact]
		public void CheckUpdateDownloadsLaggingFileInFiveSegments()
		{
			string content = new string('x', 100000);
			Publish("big.bin", content, "same.txt", "same");
			File.WriteAllText(app + "same.txt", "same");
			int progressLines = 0;
			UpdateTools tools = new UpdateTools(app + "BackgroundLoader.exe");
			tools.onDownloadPogress += delegate { progressLines++; };
			tools.Do_CheckUpdate();
			Assert.Equal(content, File.ReadAllText(app + "repo" + Path.DirectorySeparatorChar + "big.bin"));
			// Only big.bin lags, and 100000 bytes in 5 segments make 5 range requests. same.txt
			// matches and is not fetched; if it were, its 4 bytes would add 4 more requests.
			Assert.Equal(5, rangeRequests);
			Assert.True(progressLines > 0);
		}

		[Fact]
		public void UpdateMovesDownloadedFilesDeletesRemovedOnesAndReportsLag()
		{
			Publish("keep.txt", "keep", "new.txt", "new");
			File.WriteAllText(app + "keep.txt", "keep");
			File.WriteAllText(app + "old.txt", "old");
			// new.txt is already staged in app/repo, keep.txt matches and old.txt is not
			// published, so the first update should finish.
			Directory.CreateDirectory(app + "repo");
			File.WriteAllText(app + "repo" + Path.DirectorySeparatorChar + "new.txt", "new");
			string result = "";
			UpdateTools tools = new UpdateTools(app + "BackgroundLoader.exe");
			tools.OnFinished += delegate { result += "finished "; };
			tools.OnFailed += delegate { result += "failed "; };
			tools.Do_Update();
			Assert.Equal("new", File.ReadAllText(app + "new.txt"));
			Assert.False(File.Exists(app + "old.txt"));

			// With the staged copy changed and the served manifest removed, the run must fail and
			// leave the installed new.txt as it was.
			File.WriteAllText(app + "repo" + Path.DirectorySeparatorChar + "new.txt", "tampered");
			File.Delete(pub + "repodata.xml");
			tools.Do_Update();
			Assert.Equal("new", File.ReadAllText(app + "new.txt"));

			Publish("lag.txt", "lag");
			tools.Do_Update();
			Assert.Equal("finished failed failed ", result);
		}

		[Fact]
		public void CompareSetsEachState()
		{
			Collection<RepoTools> local = Repo("equal", "1", "downloaded", "1", "lagging", "1", "removed", "1");
			Collection<RepoTools> remote = Repo("equal", "1", "downloaded", "2", "lagging", "2", "added", "2", "addedLagging", "2");
			// Traced: equal matches. downloaded and added have staged hash 2, which matches the
			// remote, so they are Updated. lagging's staged hash 1 is stale and addedLagging has
			// no staged copy, so both are Lag. removed is missing remotely. Added entries follow
			// the local ones, in remote order.
			RepoTools.EvaluateCompareRepo(local, remote, Repo("downloaded", "2", "lagging", "1", "added", "2"));
			string states = "";
			foreach (RepoTools entry in local)
			{
				states += entry.AssemblyName + "=" + entry.LocalState + " ";
			}
			Assert.Equal("equal=Equal downloaded=Updated lagging=Lag removed=Removed added=Updated addedLagging=Lag ", states);

			local = Repo("changed", "1");
			// A null staging manifest makes a changed file Lag.
			RepoTools.EvaluateCompareRepo(local, Repo("changed", "2"), null);
			Assert.Equal(RepoTools.FileSyncState.Lag, local[0].LocalState);
		}

		static Collection<RepoTools> Repo(params string[] nameAndHash)
		{
			Collection<RepoTools> repo = new Collection<RepoTools>();
			for (int i = 0; i < nameAndHash.Length; i += 2)
			{
				RepoTools entry = new RepoTools();
				entry.AssemblyName = nameAndHash[i];
				entry.Hash = nameAndHash[i + 1];
				repo.Add(entry);
			}
			return repo;
		}

		[Fact]
		public void SegmentsCoverTheFileWithinWhatTheServerTakes()
		{
			// 10 bytes in 3 parts end at 10*1/3=3, 10*2/3=6 and 10. Without range support there is
			// one segment, 2 bytes cap 5 segments at 2, and an empty file gives none.
			Assert.Equal("0-3 3-6 6-10 ", Segments(3, 10, true));
			Assert.Equal("0-10 ", Segments(5, 10, false));
			Assert.Equal("0-1 1-2 ", Segments(5, 2, true));
			Assert.Equal("", Segments(5, 0, true));
		}

		static string Segments(int count, long size, bool acceptRanges)
		{
			RemoteFileInfo info = new RemoteFileInfo();
			info.FileSize = size;
			info.AcceptRanges = acceptRanges;
			string result = "";
			foreach (CalculatedSegment segment in new EqualSizeSegmentCalculator().GetSegments(count, info))
			{
				result += segment.StartPosition + "-" + segment.EndPosition + " ";
			}
			return result;
		}

		[Fact]
		public void FailedDownloadsEndWithErrorAndDisposeStopsDownloads()
		{
			new HttpFtpProtocolExtension();
			File.WriteAllText(pub + "broken.bin", "broken");
			foreach (string name in new string[] { "missing.bin", "broken.bin" })
			{
				Downloader failed = Add(name);
				while (failed.State != DownloaderState.EndedWithError && failed.State != DownloaderState.Ended)
				{
					Thread.Sleep(50);
				}
				Assert.Equal(DownloaderState.EndedWithError, failed.State);
			}

			File.WriteAllText(pub + "slow.bin", "slow");
			Downloader slow = Add("slow.bin");
			// The 500 ms delay keeps slow.bin in progress while the updater is disposed.
			new UpdateTools(app + "BackgroundLoader.exe").Dispose();
			Assert.Equal(DownloaderState.Paused, slow.State);
			Assert.Empty(DownloadManager.Instance.Downloads);
			Assert.False(UpdateTools.IsProcess);
		}

		Downloader Add(string name)
		{
			ResourceLocation rl = new ResourceLocation();
			rl.URL = serverUrl + name;
			rl.BindProtocolProviderType();
			// Five segments, no mirrors, started at once, saved under app.
			return DownloadManager.Instance.Add(rl, new ResourceLocation[0], app + name, 5, true);
		}
	}
}
