using System;
using System.Windows;
using Microsoft.Win32;

namespace JalteTia.Setup;

/// <summary>Cores do Windows, com troca em tempo real. As cores vivem em um dicionário de
/// recursos trocado aqui — os controles seguem sem código algum.</summary>
internal static class Tema
{
    public static bool Escuro { get; private set; }
    public static event Action? Mudou;

    /// <param name="forcado">"escuro", "claro" ou nulo — o padrão segue o Windows.</param>
    public static void Iniciar(string? forcado)
    {
        // Any value other than the two known words falls back to following Windows.
        _forcado = forcado switch { "escuro" => true, "claro" => false, _ => null };
        Aplicar(_forcado ?? WindowsEscuro());
        // The handler is added on every call and never removed, so this should run once per
        // process.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (_forcado != null)
                return;                                        // preferência escolhida pelo usuário
            // System events arrive on another thread; resources are swapped on the UI dispatcher,
            // and nothing happens if the application is already gone.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => Aplicar(WindowsEscuro())));
        };
    }

    public static void Aplicar(bool escuro)
    {
        string arquivo = escuro ? "Recursos/Cores.Escuro.xaml" : "Recursos/Cores.Claro.xaml";
        // Assumes the colour dictionary sits at index 0 of the merged dictionaries; replacing that
        // slot lets the controls pick up the new colours through dynamic resources.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri(arquivo, UriKind.Relative)
        };
        Escuro = escuro;
        Mudou?.Invoke();
    }

    private static bool? _forcado;

    private static bool WindowsEscuro()
    {
        using RegistryKey? chave = Registry.CurrentUser
            .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing key or a non-integer value counts as light; only an explicit 0 means dark.
        return chave?.GetValue("AppsUseLightTheme") is int claro && claro == 0;
    }
}
