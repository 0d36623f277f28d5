/*
 * Creating an instance registers the HTTP, HTTPS and FTP providers with the factory; HTTP and
 * HTTPS share one provider.
 */
using MyDownloader.Core.Protocols;

namespace MyDownloader.Extension.Protocols
{
	public class HttpFtpProtocolExtension
	{
		public HttpFtpProtocolExtension()
		{
			ProtocolProviderFactory.RegisterProtocolHandler("http", typeof(HttpProtocolProvider));
			ProtocolProviderFactory.RegisterProtocolHandler("https", typeof(HttpProtocolProvider));
			ProtocolProviderFactory.RegisterProtocolHandler("ftp", typeof(FtpProtocolProvider));
		}
	}
}
