using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using SkiaSharp;
using JalteTia.Core.Model;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.IO;
using JalteTia.Core.Model.Editing;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using JalteTia.Editor;

namespace JalteTia.App.ViewModels;

/// <summary>
/// ViewModel de uma linha do Gerenciador de Camadas: expõe a <see cref="Core.Model.Layer"/>
/// do domínio como propriedades ligáveis — as alternâncias (Ativa, Congelada, Bloqueada,
/// Imprimível, Congelar na Nova VP, Congelar na Janela Atual) com seus ícones, e Cor,
/// Tipo de Linha, Espessura e Transparência. Alterar cada propriedade grava direto na
/// camada; recusas são avisadas pelo delegate <see cref="Report"/>.
/// </summary>
public sealed class LayerItemViewModel : INotifyPropertyChanged
{
    readonly JalteTia.Core.Model.Layer _layer;
    readonly Document? _document;
    readonly Action<string> _report;
    readonly bool _inUse;
    readonly bool _darkBackground;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <param name="layer">A camada representada por esta linha.</param>
    /// <param name="darkBackground">Fundo escuro da view ativa — decide o neutro da <see cref="ColorBrush"/>.</param>
    public LayerItemViewModel(JalteTia.Core.Model.Layer layer, bool darkBackground)
        : this(layer, null, darkBackground, false)
    {
    }

    /// <summary>
    /// Construtor completo: liga o documento para saber se a camada é a atual e para
    /// renomear pelo <see cref="Document.RenameLayer"/>, sinaliza se a camada está em uso
    /// e recebe o destino dos avisos ao usuário.
    /// </summary>
    public LayerItemViewModel(JalteTia.Core.Model.Layer layer, Document? document, bool darkBackground, bool inUse, Action<string>? report = null)
    {
        _layer = layer;
        _document = document;
        _darkBackground = darkBackground;
        _inUse = inUse;
        // A no-op default keeps Report non-null, so the setters can call it without checking.
        _report = report ?? (_ => { });
    }

    /// <summary>A camada representada por esta linha.</summary>
    public Core.Model.Layer Layer => _layer;

    /// <summary>O destino dos avisos ao usuário.</summary>
    public Action<string> Report => _report;

    /// <summary>Se esta camada está em uso no desenho.</summary>
    public bool IsInUse => _inUse;

    /// <summary>Se esta camada é a atual no documento; sem documento, nunca é.</summary>
    public bool IsCurrent => _document is not null && ReferenceEquals(_document.CurrentLayer, Layer);

    /// <summary>Ícone da coluna de status: um na camada atual, outro nas demais.</summary>
    public string StatusIcon => IsCurrent ? nh.NhLayerCurrentIcon : nh.NhLayerEmptyIcon;

    /// <summary>Opacidade do <see cref="StatusIcon"/>: 45% nas camadas que não são a atual nem estão em uso.</summary>
    public double StatusOpacity => IsCurrent || IsInUse ? 1.0 : 0.45;

    /// <summary>Tooltip do <see cref="StatusIcon"/>.</summary>
    public string StatusTip => IsCurrent ? nh.NhLayerSetCurrentTip : IsInUse ? nh.NhLayerInUseTip : nh.NhLayerNoContentTip;

    /// <summary>Nome — grava pelo <see cref="Document.RenameLayer"/> quando há documento e avisa a recusa pelo <see cref="Report"/>.</summary>
    public string Name
    {
        get => Layer.Name;
        set
        {
            // Without a document nothing is renamed and nothing is reported. Notify still fires,
            // so the field re-reads Layer.Name.
            var error = _document?.RenameLayer(Layer, value ?? string.Empty);
            if (error is not null) Report(error);
            Notify();
        }
    }

    /// <summary>Ativa — a alternância da camada no domínio.</summary>
    public bool IsOn
    {
        get => Layer.IsOn;
        set => Layer.IsOn = value;
    }

    /// <summary>Congelada — grava pelo <see cref="Document.SetLayerFrozen"/> quando há documento e avisa a recusa; fora disso, atribui direto.</summary>
    public bool IsFrozen
    {
        get => Layer.IsFrozen;
        set
        {
            // Without a document the flag is set directly, with no refusal path. With one, the
            // document may refuse and the text goes to Report.
            if (_document is null) { Layer.IsFrozen = value; return; }
            var error = _document.SetLayerFrozen(Layer, value);
            if (error is not null) Report(error);
        }
    }

    /// <summary>Bloqueada — a alternância da camada no domínio.</summary>
    public bool IsLocked
    {
        get => Layer.IsLocked;
        set => Layer.IsLocked = value;
    }

    /// <summary>Imprimível — a alternância da camada no domínio.</summary>
    public bool IsPlottable
    {
        get => Layer.IsPlottable;
        set => Layer.IsPlottable = value;
    }

    /// <summary>Congelar nas novas viewports — a alternância da camada no domínio.</summary>
    public bool FrozenInNew
    {
        get => Layer.FrozenInNewViewports;
        set => Layer.FrozenInNewViewports = value;
    }

    /// <summary>Se a camada está congelada na viewport ativa; grava numa transação o <c>FrozenLayers</c> da <see cref="PaperViewport"/> ativa e recusa com aviso enquanto outro comando está em andamento.</summary>
    public bool IsVpFrozen
    {
        // Reads false when there is no document or no active viewport.
        get => _document?.ActiveViewport?.FrozenLayers.Contains(Layer) ?? false;
        set
        {
            var document = _document;
            var layout = document?.ActiveLayout;
            var viewport = document?.ActiveViewport;
            // Returning when the value is unchanged keeps a no-op toggle from opening an empty
            // transaction. A missing document, layout or viewport is ignored silently.
            if (document is null || layout is null || viewport is null || IsVpFrozen == value) return;
            // Only one transaction at a time. While a command holds one, the change is refused and
            // reported, not nested.
            if (document.ActiveTransaction is not null)
            {
                Report(nh.NhLayerCommandRunning);
                return;
            }
            // using disposes the transaction even if a step throws before Commit.
            using var tx = document.StartTransaction(nh.NhLayerTransactionName);
            // Modify must be called before the set changes so the transaction records the
            // viewport's prior state.
            tx.Modify(viewport, layout.Block);
            if (value) viewport.FrozenLayers.Add(Layer);
            else viewport.FrozenLayers.Remove(Layer);
            tx.Commit();
            Notify();
        }
    }

    /// <summary>Ícone do botão "Congelar na Janela Atual" da linha.</summary>
    public string VpFreezeIcon => IsVpFrozen ? nh.NhLayerFreezeIcon : nh.NhLayerNoFreezeIcon;

    /// <summary>Habilita o botão "Congelar na Janela Atual" da linha — só quando há uma viewport ativa.</summary>
    public bool HasActiveViewport => _document?.ActiveViewport is not null;

    /// <summary>Ícone do botão "Ativar/Desativar" da linha.</summary>
    public string OnIcon => Layer.IsOn ? nh.NhLayerOnIcon : nh.NhLayerOffIcon;

    /// <summary>Ícone do botão "Congelar/Descongelar" da linha.</summary>
    public string FreezeIcon => Layer.IsFrozen ? nh.NhLayerFreezeIcon : nh.NhLayerNoFreezeIcon;

    /// <summary>Ícone do botão "Bloquear/Desbloquear" da linha.</summary>
    public string LockIcon => Layer.IsLocked ? nh.NhLayerLockIcon : nh.NhLayerUnlockedIcon;

    /// <summary>Ícone do botão "Imprimível/Não imprimível" da linha.</summary>
    public string PlotIcon => Layer.IsPlottable ? nh.NhLayerPlotIcon : nh.NhLayerPlotOffIcon;

    /// <summary>Ícone do botão "Congelar na Nova VP" da linha.</summary>
    public string NewVpIcon => Layer.FrozenInNewViewports ? nh.NhLayerFreezeIcon : nh.NhLayerNoFreezeIcon;

    /// <summary>Cor como pincel, resolvida pelo <see cref="ColorResolver"/> conforme o fundo.</summary>
    public IBrush ColorBrush
    {
        get
        {
            var sk = ColorResolver.ToSkColor(Layer.Color, _darkBackground);
            // Alpha is dropped, and the brush is always opaque RGB.
            return new SolidColorBrush(Avalonia.Media.Color.FromRgb(sk.Red, sk.Green, sk.Blue));
        }
    }

    /// <summary>A grafia da cor; aceita o mesmo que <see cref="PropertyEdits.TryParseColor"/>, exceto BYLAYER/BYBLOCK, e avisa quando não reconhece.</summary>
    public string ColorName
    {
        get => Layer.Color.ToString();
        set
        {
            // BYLAYER and BYBLOCK are refused even when parsed, because they describe inheritance,
            // not a layer's own colour.
            if (PropertyEdits.TryParseColor(value ?? string.Empty, out var color) && !color.IsByLayer && !color.IsByBlock)
                Layer.Color = color;
            else
                Report(nh.NhAccentColorUnrecognized);
            // Notify also fires after a refusal, so the field reverts to the layer's current
            // colour.
            Notify();
        }
    }

    /// <summary>O tipo de linha por nome — só aceita tipo de linha que já existe na tabela do documento, e avisa pelo <see cref="Report"/> quando não encontra.</summary>
    public string LineType
    {
        get => Layer.LineTypeName;
        set
        {
            var lineType = value ?? string.Empty;
            var lt = _document?.LineTypes[lineType];
            // The name must exist in the document's table, and the stored name is the table's
            // spelling. Without a document lt is null and the change is refused.
            if (lt is not null
                && !lt.Name.Equals(nh.NhLayerByLayerName, StringComparison.OrdinalIgnoreCase)
                && !lt.Name.Equals(nh.NhLayerDefaultName, StringComparison.OrdinalIgnoreCase))
                Layer.LineTypeName = lt.Name;
            else if (value is not null)
                Report(nh.NhLayerLineTypeNotFoundPrefix + lineType + nh.NhLayerLineTypeNotFoundSuffix);
            Notify();
        }
    }

    /// <summary>A grafia da espessura; aceita o mesmo que o domínio, exceto BYLAYER/BYBLOCK, e avisa quando é inválida.</summary>
    public string LineWeight
    {
        get => Layer.LineWeight.ToString();
        set
        {
            // A null value leaves the weight unchanged silently. Other unparsable text, BYLAYER
            // and BYBLOCK are reported.
            if (JalteTia.Core.Model.LineWeight.TryParse(value ?? string.Empty, out var w) && !w.IsByLayer && !w.IsByBlock)
                Layer.LineWeight = w;
            else if (value is not null)
                Report(nh.NhLayerLineWeightInvalid);
            Notify();
        }
    }

    /// <summary>A grafia da transparência — inteiro de 0 a 90.</summary>
    public string Transparency
    {
        get => Layer.Transparency.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Surrounding spaces are trimmed, and only invariant integers from 0 to 90 inclusive
            // are accepted. Unlike the other text fields, null is also reported.
            if (int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) && d >= 0 && d <= 90)
                Layer.Transparency = d;
            else
                Report(nh.NhLayerTransparencyInvalid);
            Notify();
        }
    }

    /// <summary>Alterna o estado de Ativa.</summary>
    public void ToggleOn()
    {
        // The IsOn setter raises no PropertyChanged, so OnIcon only updates after Refresh.
        IsOn = !IsOn;
    }

    /// <summary>Alterna o estado de Congelada.</summary>
    public void ToggleFrozen()
    {
        // With a document the set may be refused. The flag then stays as it was and the message
        // goes to Report.
        IsFrozen = !IsFrozen;
    }

    /// <summary>Alterna o estado de Bloqueada.</summary>
    public void ToggleLocked()
    {
        IsLocked = !IsLocked;
    }

    /// <summary>Alterna o estado de Imprimível.</summary>
    public void TogglePlottable()
    {
        IsPlottable = !IsPlottable;
    }

    /// <summary>Alterna o estado de Congelar na Nova VP.</summary>
    public void ToggleFrozenInNew()
    {
        FrozenInNew = !FrozenInNew;
    }

    /// <summary>Alterna o congelamento da camada na viewport ativa.</summary>
    public void ToggleVpFrozen()
    {
        // This goes through the IsVpFrozen setter, so the same viewport and transaction rules
        // apply.
        IsVpFrozen = !IsVpFrozen;
    }

    /// <summary>Anuncia que todas as propriedades podem ter mudado.</summary>
    public void Refresh()
    {
        // An empty property name tells bindings that every property may have changed.
        Notify(string.Empty);
    }

    void Notify([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
