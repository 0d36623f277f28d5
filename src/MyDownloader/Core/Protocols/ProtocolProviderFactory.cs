/*
 * Maps URL schemes to provider types, ignoring case; registering a scheme again replaces its type.
 * Lookup parses the URL with Uri first, so a relative or malformed URL throws, and a scheme with
 * no entry raises NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace MyDownloader.Core.Protocols
{
	public static class ProtocolProviderFactory
	{
		private static Dictionary<string, Type> protocolHandlers = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		public static void RegisterProtocolHandler(string scheme, Type protocolProvider)
		{
			lock (protocolHandlers)
			{
				protocolHandlers[scheme] = protocolProvider;
			}
		}

		public static Type GetProviderType(string url)
		{
			string scheme = new Uri(url).Scheme;
			lock (protocolHandlers)
			{
				Type providerType;
				if (!protocolHandlers.TryGetValue(scheme, out providerType))
				{
					throw new NotSupportedException("No protocol provider is registered for " + scheme + ".");
				}
				return providerType;
			}
		}
	}
}
