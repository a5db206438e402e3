/*
 * Closes the main window only after the user confirms closing all open drawings, and remembers
 * that confirmation.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Styling;
using Vec = Avalonia.Vector;
using Key = Avalonia.Input.Key;
using KeyModifiers = Avalonia.Input.KeyModifiers;

using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Core;
using JalteTia.Core.IO;
using JalteTia.Assistant;
using R3d = JalteTia.Rendering;


namespace JalteTia.App;

public partial class MainWindow : ICadHost
{
	private async void ConfirmAndClose()
	{
		// Once confirmed, later calls return at once instead of asking again.
		if (this._closeConfirmed)
			return;
		// A false result leaves the window open.
		bool gu = await this.ConfirmCloseAllDrawingsAsync();
		if (!gu)
			return;
		// Set before Close so any later call skips the prompt.
		this._closeConfirmed = true;
		this.Close();
	}
}
