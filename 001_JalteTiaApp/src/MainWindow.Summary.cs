using Avalonia.Controls;
using JalteTia.App.Commands;

namespace JalteTia.App
{
    /// <summary>
    /// Janela principal do JalteTia.
    /// </summary>
    public partial class MainWindow : Window, ICadHost
    {
    }
}
