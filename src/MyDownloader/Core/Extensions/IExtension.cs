/*
 * Describes a plugin by its name and its settings user interface.
 */
using System.Security.Permissions;
using System.Windows.Forms;

namespace MyDownloader.Core.Extensions
{
	public interface IExtension
	{
		string Name { get; }

		IUIExtension UIExtension { get; }
	}
}
