using Avalonia;
using Avalonia.Platform;
using System.Text.RegularExpressions;
using JalteTia.Rendering.Gpu.Gl;

namespace JalteTia.App.Services;

/// <summary>
/// Escolha de como o Avalonia apresenta o frame na janela principal:
/// modos de renderização e composição do Win32 e qual GPU abrir.
/// </summary>
internal sealed partial record PresentationSetup(Win32PlatformOptions Options, string Description)
{
    public const string Alto_Desempenho = "alto-desempenho";
    public const string Economia = "economia";
    public const string Sistema = "sistema";

    /// <summary>
    /// Nomes dos adaptadores (GPU por trás da janela, p.ex. "NVIDIA GeForce RTX 4060",
    /// "AMD Radeon RX 6700 XT", "Intel(R) UHD Graphics 630"). Populado quando o
    /// Avalonia chama o callback de seleção de GPU.
    /// </summary>
    public static IReadOnlyList<string> Adapters { get; private set; } = Array.Empty<string>();

    /// <summary>Nome do adaptador escolhido, ou null se nenhum.</summary>
    public static string? ChosenAdapter { get; private set; }

    /// <summary>
    /// Monta as opções do Win32: modos de composição conforme
    /// <paramref name="compositionMode"/>, renderização ANGLE/EGL com fallback
    /// em software, e o callback que escolhe a GPU segundo
    /// <paramref name="adapterPreference"/>.
    /// </summary>
    public static PresentationSetup Default(string? compositionMode, string? adapterPreference)
    {
        var compositionModes = CompositionModes(compositionMode);
        int adapterCallback(IReadOnlyList<PlatformGraphicsDeviceAdapterDescription> device)
        {
            var list = device.Select(d => d.Description ?? "?").ToList();
            var idx = ChooseAdapterIndex(list, adapterPreference);
            Adapters = list;
            // The bounds check is needed because ChooseAdapterIndex returns 0 even for an empty
            // list, where 0 is not a valid index.
            ChosenAdapter = idx >= 0 && idx < list.Count ? list[idx] : null;
            // Expõe o LUID escolhido para o EGL offscreen usar a mesma GPU.
            if (idx >= 0 && idx < list.Count)
            {
                var luid = device.ElementAt(idx).DeviceLuid;
                // The LUID is only published when it is exactly 8 bytes, which BitConverter needs
                // to read it as an Int64.
                if (luid is { Length: 8 })
                    EglOffscreen.PreferredAdapterLuid = BitConverter.ToInt64(luid, 0);
            }
            AppLog.Info($"GPU: adaptador(es) detectado(s): {string.Join(", ", list)} → selecionado \"{ChosenAdapter ?? "?"}\" pré \"{adapterPreference ?? Alto_Desempenho}\"");
            // The returned index tells Avalonia which adapter to open, so it must refer to the
            // same list order it passed in.
            return idx;
        }

        return new PresentationSetup(
            Options: new Win32PlatformOptions
            {
                RenderingMode = [Win32RenderingMode.AngleEgl, Win32RenderingMode.Software],
                CompositionMode = compositionModes,
                GraphicsAdapterSelectionCallback = adapterCallback
            },
            Description: string.Join(", ", compositionModes));
    }

    /// <summary>
    /// Decide o índice do adaptador a abrir, dada a lista em ordem de enumeração
    /// do Avalonia e a preferência:
    /// <list type="bullet">
    /// <item>"alto-desempenho" (default) → GPU dedicada de maior pontuação,</item>
    /// <item>"sistema" → índice 0 (ordem nativa do Avalonia),</item>
    /// <item>"economia" → 1º adaptador que não é dedicado nem renderizador por software,</item>
    /// <item>outro texto → busca por substring do nome (casa "RTX 4060" com "...NVIDIA GeForce RTX 4060...").</item>
    /// </list>
    /// Sempre retorna índice válido (0 se não achar nada).
    /// </summary>
    public static int ChooseAdapterIndex(IReadOnlyList<string> names, string? preference)
    {
        // An empty list still yields 0, so callers must bounds-check before indexing.
        if (names.Count == 0) return 0;
        // Null, empty or whitespace preferences fall back to high performance.
        var pref = string.IsNullOrWhiteSpace(preference) ? Alto_Desempenho : preference!.Trim();

        int FirstIndex(Func<string, bool> predicate)
        {
            for (var i = 0; i < names.Count; i++)
                if (predicate(names[i])) return i;
            return -1;
        }

        int index;
        // The constants are lowercase, so matching ignores case; custom text keeps its original
        // case and uses an ignore-case substring search.
        switch (pref.ToLowerInvariant())
        {
            case Alto_Desempenho:
                index = BestScored(names);
                break;
            case Economia:
                // Power saving skips both dedicated GPUs and software renderers, leaving the first
                // integrated adapter.
                index = FirstIndex(n => Pontuar(n) == 0 && !BasicoRegex().IsMatch(n));
                break;
            case Sistema:
                index = 0;
                break;
            default:
                index = FirstIndex(n => n.Contains(pref, StringComparison.OrdinalIgnoreCase));
                break;
        }
        // Any -1 (no match) becomes 0, the adapter Avalonia listed first.
        return Math.Max(index, 0);
    }

    /// <summary>Índice da GPU dedicada de maior pontuação (-1 se não houver).</summary>
    private static int BestScored(IReadOnlyList<string> names)
    {
        var best = -1;
        for (var i = 0; i < names.Count; i++)
            if (Pontuar(names[i]) > 0)
                if (best < 0 || Pontuar(names[i]) > Pontuar(names[best]))
                    best = i;
        return best;
    }

    /// <summary>2 = NVIDIA, 1 = Radeon/FirePro/Arc dedicada, 0 = integrada ou desconhecida.</summary>
    private static int Pontuar(string name)
    {
        if (DedicatedRegex().IsMatch(name))
            return 2;
        if (OutraDedicadaRegex().IsMatch(name))
            return 1;
        return 0;
    }

    [GeneratedRegex("NVIDIA|GeForce|Quadro|RTX", RegexOptions.IgnoreCase)]
    private static partial Regex DedicatedRegex();

    /// <summary>
    /// This matches "Radeon RX", "Radeon(TM) Pro", FirePro and "Intel(R) Arc"; plain "Radeon
    /// Graphics" scores 0 and counts as integrated.
    /// </summary>
    [GeneratedRegex("Radeon\\s*(\\(TM\\)\\s*)?(RX|Pro)|FirePro|Intel(\\(R\\))?\\s*Arc", RegexOptions.IgnoreCase)]
    private static partial Regex OutraDedicadaRegex();

    [GeneratedRegex("Microsoft Basic|WARP|SwiftShader", RegexOptions.IgnoreCase)]
    private static partial Regex BasicoRegex();
}
