using System.Security.Permissions;
using System.Windows.Forms;
using MyDownloader.Core.UI;
using MyDownloader.Core.Config;

namespace MyDownloader.Core.Extensions
{
	public interface IExtension
	{
		string Name { get; }

		IUIExtension UIExtension { get; }
	}
}
