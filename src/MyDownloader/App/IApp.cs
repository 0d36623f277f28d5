/*
 * Contract for the application host: main form, tray icon, loaded extensions, extension lookup by
 * type, and startup with arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using MyDownloader.Core;
using MyDownloader.Core.Extensions;

namespace MyDownloader.App
{
	public interface IApp : IDisposable
	{
		Form MainForm { get; }

		NotifyIcon NotifyIcon { get; }

		List<IExtension> Extensions { get; }

		IExtension GetExtensionByType(Type type);

		void Start(string[] args);
	}
}
