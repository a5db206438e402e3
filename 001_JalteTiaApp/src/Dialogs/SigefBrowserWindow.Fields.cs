using Avalonia.Controls;

namespace JalteTia.App.Dialogs
{
  public sealed partial class SigefBrowserWindow
  {
    // The toolbar and file-list buttons the constructor creates: back, forward, reload, home, sign
    // out, import the page, memorial, import a file, open in the system browser.
    private readonly Button _backButton, _forwardButton, _reloadButton, _homeButton, _signOutButton, _importPageButton, _memorialButton, _importFileButton, _systemBrowserButton;
  }
}
