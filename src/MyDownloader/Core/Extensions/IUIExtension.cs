/*
 * Builds settings controls for an extension and saves values back from them.
 */
using System.Windows.Forms;

namespace MyDownloader.Core.Extensions
{
	public interface IUIExtension
	{
		Control[] CreateSettingsView();

		void PersistSettings(Control[] settingsView);
	}
}
