/*
 * FTP provider for the download core. GetFileInfo reads the size from a directory listing and
 * always reports range support, so files are split into segments. CreateStream starts each
 * segment's download at its start offset through ContentOffset.
 */
using System;
using System.IO;
using System.Net;

using MyDownloader.Core;
using MyDownloader.Core.Protocols;

namespace MyDownloader.Extension.Protocols
{
	public class FtpProtocolProvider : IProtocolProvider
	{
		public void Initialize(Downloader downloader)
		{
		}

		private FtpWebRequest CreateRequest(ResourceLocation rl, string method)
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create(rl.URL);
			request.Method = method;
			// Credentials are attached only when the location asks for authentication.
			if (rl.Authenticate)
			{
				request.Credentials = new NetworkCredential(rl.Login, rl.Password);
			}
			return request;
		}

		public Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition)
		{
			FtpWebRequest request = CreateRequest(rl, WebRequestMethods.Ftp.DownloadFile);
			request.ContentOffset = initialPosition;
			return request.GetResponse().GetResponseStream();
		}

		public RemoteFileInfo GetFileInfo(ResourceLocation rl, out Stream stream)
		{
			stream = null;
			// Mono asks SIZE before TYPE I, which servers refuse in ASCII mode: the size is read from the file's LIST line.
			using (StreamReader reader = new StreamReader(CreateRequest(rl, WebRequestMethods.Ftp.ListDirectoryDetails).GetResponse().GetResponseStream()))
			{
				RemoteFileInfo info = new RemoteFileInfo();
				// The size is the fifth space-separated field of the first listing line, so a
				// Unix-style line such as "-rw-r--r-- 1 u g 1234 ..." gives 1234.
				info.FileSize = long.Parse(reader.ReadLine().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[4]);
				info.AcceptRanges = true;
				return info;
			}
		}
	}
}
