/*
 * Describes one download source with optional credentials. BindProtocolProviderType must run
 * before GetProtocolProvider, which creates a new provider on each call and initialises it with
 * the downloader.
 */
using System;

using MyDownloader.Core.Protocols;

namespace MyDownloader.Core
{
	public class ResourceLocation
	{
		public string URL { get; set; }

		public bool Authenticate { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		public Type ProtocolProviderType { get; set; }

		public void BindProtocolProviderType()
		{
			ProtocolProviderType = ProtocolProviderFactory.GetProviderType(URL);
		}

		public IProtocolProvider GetProtocolProvider(Downloader downloader)
		{
			IProtocolProvider provider = (IProtocolProvider)Activator.CreateInstance(ProtocolProviderType);
			provider.Initialize(downloader);
			return provider;
		}
	}
}
