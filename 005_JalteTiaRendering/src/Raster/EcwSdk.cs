using System.Runtime.InteropServices;

namespace JalteTia.Rendering.Raster;

/// <summary>
/// Carrega em runtime a DLL do SDK ECW/JP2 da Hexagon (ERDAS) via <see cref="NativeLibrary"/> e
/// resolve as funções NCScbm* (com ou sem o sufixo "_c"). Sem o SDK, arquivos ECW não abrem e
/// <see cref="Status"/> explica o motivo.
/// </summary>
public static class EcwSdk
{
    /// <summary>Pasta onde estão as DLLs do SDK (configurável; sem a pasta o SDK fica indisponível).</summary>
    public static string? Folder
    {
        // Reads the field without taking the lock, so a getter racing with the setter can see the
        // old or the new folder.
        get => _folder;
        set
        {
            lock (_gate)
            {
                // Assigning the same path again, compared without regard to case, keeps the cached
                // load result and does not re-bind.
                if (string.Equals(_folder, value, StringComparison.OrdinalIgnoreCase)) return;
                // Blank or whitespace-only input means "not configured"; other paths are stored
                // trimmed.
                _folder = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                // Clearing the flag makes the next GetNative search the new folder again instead
                // of returning the cached result.
                _init = false;
                _failure = null;
            }
        }
    }

    static string? _folder;
    static string? _failure;
    static bool _init;
    static Native? _native;
    static readonly object _gate = new();

    /// <summary>SDK carregado e todos os symbols resolvidos (P/Invoke ao abrir disponível).</summary>
    public static bool Available => GetNative() is not null;

    /// <summary>Descrição curta do porquê da indisponibilidade (ou null se está tudo ok).</summary>
    public static string? Status
    {
        get
        {
            // Forces the lazy load first so that _native and _failure describe the current folder.
            GetNative();
            // With no recorded failure this falls back to the "not configured" text, so the result
            // is null only when the SDK is bound.
            return _native is not null ? null : _failure ?? NotConfiguredMessage;
        }
    }

    /// <summary>Mensagem amigável para quem tenta abrir um arquivo .ecw sem o SDK.</summary>
    public const string MissingMessage =
        "O formato ECW é da Hexagon e precisa do ERDAS ECW/JP2 SDK, que não vem com o JalteTia. " +
        "Instale o SDK (versão de leitura para desktop) e indique a pasta da DLL em " +
        "Opções › Arquivos › Pasta do SDK de ECW. Outra saída: converter a ortofoto para GeoTIFF.";

    /// <summary>Motivo informado quando nenhuma pasta do SDK foi configurada.</summary>
    internal const string NotConfiguredMessage =
        "ECW/JP2 (Hexagon) não configurado: SDK ECW/JP2 não encontrado. Defina a pasta do SDK em Opções › Arquivos › Pasta do SDK de ECW.";

    /// <summary>Nomes de DLL candidatos, procurados na pasta configurada.</summary>
    public static readonly string[] DllNames =
    {
        "NCSEcwJPC_c.dll",
        "NCSEcw_c.dll",
        "libNCSEcw.dll",
    };

    /// <summary>Procura no diretório configurado: <c>NCSEcwJPC_c.dll</c>, <c>lib/…/NCSEcwJPC_c.dll</c> etc.
    /// Apenas arquivo; retorna o caminho completo se achar algum alias.</summary>
    public static string? FindDll(string? folder)
    {
        // A null, blank or missing folder yields null without touching the file system further.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        // The outer loop runs over DLL names, so an earlier name in any subfolder is chosen over a
        // later name in the root folder.
        foreach (string name in DllNames)
        {
            // Aceita também as subpastas lib/c/x64 e lib/x64 do SDK.
            string[] candidates =
            {
                Path.Combine(folder, name),
                Path.Combine(folder, "lib", "c", "x64", name),
                Path.Combine(folder, "lib", "x64", name),
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    internal static Native? GetNative()
    {
        lock (_gate)
        {
            // The load is attempted only once per folder setting; a failure stays cached until
            // Folder changes.
            if (_init) return _native;
            // Set before trying, so a thrown exception not caught below still leaves the state
            // marked as initialised.
            _init = true;
            _native = null;
            string? dll = FindDll(_folder);
            if (dll is null)
            {
                // A configured folder with no matching DLL gets its own message naming the folder,
                // separate from "not configured".
                _failure = _folder is null
                    ? NotConfiguredMessage
                    : $"ECW/JP2 não localizado na pasta configurada ({_folder}). Confira se o caminho aponta para a pasta de instalação do SDK.";
                return null;
            }
            try
            {
                // The handle is never freed; a failed Bind leaves the library loaded in the
                // process.
                nint handle = NativeLibrary.Load(dll);
                _native = Native.Bind(handle);
                if (_native is null)
                    _failure = $"Fonte do SDK ECW ({dll}) carregada, mas o symbol não foi encontrado — a versão do SDK pode não ter as entradas 'NCScbm*'. Tente o SDK mais recente do ERDAS/Hexagon.";
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                _failure = $"O SDK ECW ({dll}) não pode ser carregado ({ex.Message}). A DLL é 64 bits? A pasta contém outras DLLs dependentes (LibRaw, NCSJ2K de base)?";
            }
            return _native;
        }
    }

    /// <summary>Cabeçalho devolvido por NCScbmFileInfoEx, na ordem da struct C do SDK.</summary>
    internal struct ImageInfo
    {
        /// <summary>
        /// Field order and types must match the native struct exactly, because PtrToStructure
        /// copies it byte for byte.
        /// </summary>
        public uint SizeX; public uint SizeY;
        public ushort NumBands;    public ushort PixelType;
        public int ColorSpace;
        public double CellIncrementX; public double CellIncrementY;
        public double OriginX;    public double OriginY;
        /// <summary>
        /// These are pointers to native ANSI strings owned by the SDK, not managed strings.
        /// </summary>
        public nint ProjectionName; public nint DatumName;
    }

    /// <summary>Bindings das funções do SDK (View API NCScbmOpenFileView/Info/ReadLine/Close).</summary>
    internal sealed class Native
    {
        /// <summary>
        /// Cdecl must match the SDK exports; a mismatch corrupts the stack on the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FnOpen([MarshalAs(UnmanagedType.LPStr)] string path, out nint file, nint progressCallback); // 0 Ok
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void FnInit();                                                                    // sem retorno
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FnInfo(nint file, out nint info);                                           // 0 + ponteiro ImageInfo
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FnSetView(nint file, uint nBands, uint[] bandList, uint nViewWidth, uint nViewHeight,
                                       uint xStart, uint yStart, uint xTop, uint yTop);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FnReadLineBil(nint file, nint[] ppdest);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int FnClose(nint file);

        public required FnOpen Open { get; init; }
        public required FnInfo Info { get; init; }
        public required FnSetView SetView { get; init; }
        public required FnReadLineBil ReadLineBil { get; init; }
        public required FnClose Close { get; init; }
        /// <summary>
        /// Every call into one bound SDK instance is serialised on this object, both opening and
        /// closing.
        /// </summary>
        public object Sync { get; } = new();

        public static Native? Bind(nint h)
        {
            LibraryHandle ptr;
            ptr.Handle = h;
            // Init is optional: if neither name is exported, binding continues without calling it.
            LoadDelegate<FnInit>(new[] { "NCScbmInit", "NCScbmInit_c" }, ref ptr)?.Invoke(); // inicializa o SDK antes do primeiro arquivo
            FnOpen? open = LoadDelegate<FnOpen>(new[] { "NCScbmOpenFileView", "NCScbmOpenFileView_c" }, ref ptr);
            FnInfo? info = LoadDelegate<FnInfo>(new[] { "NCScbmFileInfoEx", "NCScbmFileInfoEx_c" }, ref ptr);
            FnSetView? setView = LoadDelegate<FnSetView>(new[] { "NCScbmSetFileView", "NCScbmSetFileView_c" }, ref ptr);
            FnReadLineBil? readLineBil = LoadDelegate<FnReadLineBil>(new[] { "NCScbmReadViewLineBIL", "NCScbmReadViewLineBIL_c" }, ref ptr);
            FnClose? close = LoadDelegate<FnClose>(new[] { "NCScbmCloseFile", "NCScbmCloseFile_c" }, ref ptr);
            // All five functions are required; if any one is missing, the whole binding is
            // rejected.
            if (open is null || info is null || setView is null || readLineBil is null || close is null) return null;
            return new Native { Open = open, Info = info, SetView = setView, ReadLineBil = readLineBil, Close = close };
        }

        static T? LoadDelegate<T>(string[] names, ref LibraryHandle ptr) where T : Delegate
        {
            // Plain names are tried before the "_c" variants, so the plain export wins when both
            // exist.
            foreach (string n in names)
                if (NativeLibrary.TryGetExport(ptr.Handle, n, out nint addr)) return Marshal.GetDelegateForFunctionPointer<T>(addr);
            return null;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct LibraryHandle
        {
            public nint Handle; // handle da lib (nunca null)
        }
    }
}

/// <summary>Register do formato ECW (fachada do SDK ERDAS).</summary>
public sealed class EcwFormat : JalteTia.Core.Raster.IRasterFormat
{
    public string Name => "ECW";
    public bool CanOpen(string path, ReadOnlySpan<byte> header)
        => path.EndsWith(".ecw", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jp2", StringComparison.OrdinalIgnoreCase);
    public JalteTia.Core.Raster.IRasterSource Open(string path) => EcwRasterSource.Open(path);
    public JalteTia.Core.Raster.RasterEmbeddedGeo ReadGeo(string path)
    {
        using EcwRasterSource src = EcwRasterSource.Open(path);
        return src.Geo;
    }
}
