/*
 * Lets extension settings report changes through a property-changed event.
 */
using System.ComponentModel;

namespace MyDownloader.Core.Extensions
{
	public interface IExtensionParameters
	{
		event PropertyChangedEventHandler ParameterChanged;
	}
}
