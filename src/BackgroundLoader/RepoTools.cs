/*
 * Keeps file manifests as name and MD5 pairs, saves and loads them as XML, and compares a local
 * manifest with a remote one. CreateRepoFile hashes a folder and saves the result through
 * SaveToRepoFile, and LoadFromRepoFile reads a manifest back. EvaluateCompareRepo sets each local
 * entry's state from the remote manifest and a manifest of already downloaded files, then appends
 * remote-only entries to the local collection.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace BackgroundLoader
{
	public class RepoTools
	{
		public enum FileSyncState
		{
			Unknown, Equal, Lag, Updated, Removed
		}

		public string AssemblyName { get; set; }

		public string Hash { get; set; }

		/// <summary>
		/// This is public and settable, so the serializer writes it too; freshly hashed entries
		/// keep the default, Unknown.
		/// </summary>
		public FileSyncState LocalState { get; set; }

		/// <summary>
		/// Built once and shared by load and save.
		/// </summary>
		static XmlSerializer serializer = new XmlSerializer(typeof(Collection<RepoTools>));

		public static bool CreateRepoFile(string dir, string outputFile)
		{
			if (!Directory.Exists(dir))
			{
				return false;
			}
			Collection<RepoTools> repo = new Collection<RepoTools>();
			// Only files directly inside dir are listed. The output file is skipped by comparing
			// full paths, so a rerun into the same folder does not list the manifest itself.
			foreach (string file in Directory.GetFiles(dir))
			{
				if (Path.GetFullPath(file) == Path.GetFullPath(outputFile))
				{
					continue;
				}
				RepoTools entry = new RepoTools();
				entry.AssemblyName = Path.GetFileName(file);
				using (MD5 md5 = MD5.Create())
				using (FileStream stream = File.OpenRead(file))
				{
					// ToString gives dashed hex pairs such as "0A-1B"; removing the dashes leaves
					// 32 uppercase hex digits, which the ordinal hash comparisons rely on.
					entry.Hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
				}
				repo.Add(entry);
			}
			SaveToRepoFile(repo, outputFile);
			return true;
		}

		public static Collection<RepoTools> LoadFromRepoFile(string path)
		{
			// A missing manifest reads as an empty collection.
			if (!File.Exists(path))
			{
				return new Collection<RepoTools>();
			}
			using (FileStream stream = File.OpenRead(path))
			{
				return (Collection<RepoTools>)serializer.Deserialize(stream);
			}
		}

		public static void SaveToRepoFile(Collection<RepoTools> repo, string path)
		{
			using (FileStream stream = File.Create(path))
			{
				serializer.Serialize(stream, repo);
			}
		}

		public static void EvaluateCompareRepo(Collection<RepoTools> localRepo, Collection<RepoTools> remoteRepo, Collection<RepoTools> downloadRepo)
		{
			foreach (RepoTools local in localRepo)
			{
				RepoTools remote = Find(remoteRepo, local.AssemblyName);
				if (remote == null)
				{
					local.LocalState = FileSyncState.Removed;
				}
				else if (remote.Hash == local.Hash)
				{
					local.LocalState = FileSyncState.Equal;
				}
				else
				{
					local.LocalState = GetPendingState(remote, downloadRepo);
				}
			}
			foreach (RepoTools remote in remoteRepo)
			{
				if (Find(localRepo, remote.AssemblyName) == null)
				{
					remote.LocalState = GetPendingState(remote, downloadRepo);
					localRepo.Add(remote);
				}
			}
		}

		static FileSyncState GetPendingState(RepoTools remote, Collection<RepoTools> downloadRepo)
		{
			// The result is Updated only when the staging manifest holds the same name with the
			// remote hash; a null manifest, or a stale or absent copy, gives Lag.
			RepoTools download = downloadRepo == null ? null : Find(downloadRepo, remote.AssemblyName);
			return download != null && download.Hash == remote.Hash ? FileSyncState.Updated : FileSyncState.Lag;
		}

		static RepoTools Find(Collection<RepoTools> repo, string assemblyName)
		{
			// This is a linear, case-sensitive search; if names repeat, the first entry wins.
			foreach (RepoTools entry in repo)
			{
				if (entry.AssemblyName == assemblyName)
				{
					return entry;
				}
			}
			return null;
		}
	}
}
