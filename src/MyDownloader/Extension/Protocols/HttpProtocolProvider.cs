/*
 * HTTP provider for the download core: a HEAD request gives the size and range support, and each
 * segment is fetched with a Range header.
 */
using System;
using System.IO;
using System.Net;

using MyDownloader.Core;
using MyDownloader.Core.Protocols;

namespace MyDownloader.Extension.Protocols
{
	public class HttpProtocolProvider : IProtocolProvider
	{
		public void Initialize(Downloader downloader)
		{
		}

		private HttpWebRequest CreateRequest(ResourceLocation rl)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(rl.URL);
			if (rl.Authenticate)
			{
				request.Credentials = new NetworkCredential(rl.Login, rl.Password);
			}
			return request;
		}

		public Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition)
		{
			HttpWebRequest request = CreateRequest(rl);
			// Segment ends are exclusive but HTTP ranges are inclusive, so a segment from 0 to 3
			// asks for bytes=0-2.
			request.AddRange(initialPosition, endPosition - 1);
			return request.GetResponse().GetResponseStream();
		}

		public RemoteFileInfo GetFileInfo(ResourceLocation rl, out Stream stream)
		{
			HttpWebRequest request = CreateRequest(rl);
			request.Method = "HEAD";
			stream = null;
			using (WebResponse response = request.GetResponse())
			{
				RemoteFileInfo info = new RemoteFileInfo();
				info.FileSize = response.ContentLength;
				// Ranges are used only when the server answers Accept-Ranges: bytes, in any letter
				// case; otherwise the calculator uses a single segment.
				info.AcceptRanges = String.Equals(response.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase);
				return info;
			}
		}
	}
}
