using JalteTia.Core;
namespace JalteTia.App.Commands;

/// <summary>The LAYER command. It shows the layer panel.</summary>
public sealed class LayerCommand : CadCommand
{
    public override string Name => "Layer";
    public override string LocalName => "Layers";
    public override IReadOnlyList<string> Aliases => ["LA", "LAS", "Layers"];
    public override string Description => "Manages layers and layer properties.";

    public override Task ExecuteAsync(CommandContext context)
    {
        // The panel is shown straight away, so the command finishes at once with a completed task.
        context.Host.ShowLayerPanel(true);
        return Task.CompletedTask;
    }
}

/// <summary>The GRAPHICSCONFIG command. It reports the active renderer (and why the
/// GPU is unavailable, if it is), then opens the graphics settings.</summary>
public sealed class GraphicsConfigCommand : CadCommand
{
    public override string Name => "GraphicsConfig";
    public override IReadOnlyList<string> Aliases => ["GC", "3DCONFIG"];
    public override string Description => "Shows the active renderer and opens the graphics settings.";

    public override Task ExecuteAsync(CommandContext context)
    {
        var canvas = context.Host.Canvas;
        // The device name is added only when it is non-empty. For example, "Skia" with device "X"
        // prints "Renderer: Skia  [X]." and an empty device prints "Renderer: Skia."
        var device = canvas.RendererDevice.Length > 0 ? "  [" + canvas.RendererDevice + "]" : string.Empty;
        context.WriteLine("Renderer: " + canvas.ActiveRenderer + device + ".");
        var reason = canvas.GpuUnavailableReason;
        // A null reason means the GPU is available, and the line is left out. The settings open
        // either way.
        if (reason is not null)
            context.WriteLine("GPU unavailable: " + reason + ".");
        // The report lines are written before the dialog task is returned, so they appear even if
        // the dialog is canceled.
        return context.Host.ShowGraphicsConfigAsync();
    }
}

/// <summary>The OPTIONS command. It opens the program settings.</summary>
public sealed class OptionsCommand : CadCommand
{
    public override string Name => "Options";
    public override string LocalName => "Settings";
    public override IReadOnlyList<string> Aliases => ["OP", "Settings", "PREFERENCES"];
    public override string Description => "Customizes the program settings.";

    /// <summary>
    /// These dialog commands return the host's task as it is, so the command ends when the host's
    /// dialog operation ends.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.ShowOptionsAsync();
}

/// <summary>The ACCOUNT command. It shows the signed-in account.</summary>
public sealed class AccountCommand : CadCommand
{
    public override string Name => "Account";
    public override string Description => "Shows the signed-in account and license.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.AccountAsync();
}

/// <summary>The CLAUDEBROWSER command. It opens the assistant browser.</summary>
public sealed class GallebexBrowserCommand : CadCommand
{
    public override string Name => "GallebexBrowser";
    public override IReadOnlyList<string> Aliases => ["CB"];
    public override string Description => "Opens the Gallebex assistant browser.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.GallebexBrowserAsync();
}

/// <summary>The ABOUT command. It shows product and version information.</summary>
public sealed class AboutCommand : CadCommand
{
    public override string Name => "About";
    public override IReadOnlyList<string> Aliases => ["Info"];
    public override string Description => "Displays information about the application.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.AboutAsync();
}

/// <summary>The UPDATES command. It checks for program updates.</summary>
public sealed class UpdatesCommand : CadCommand
{
    public override string Name => "Updates";
    public override IReadOnlyList<string> Aliases => ["UPDATE", "CHECKFORUPDATES"];
    public override string Description => "Checks for program updates.";

    /// <summary>
    /// True is passed here, the same as for the other explicit commands. Other callers of
    /// UpdatesAsync may pass a different value.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.UpdatesAsync(true);
}

/// <summary>The INPUTSEARCHOPTIONS command. It opens the command-line input search settings.</summary>
public sealed class InputSearchOptionsCommand : CadCommand
{
    public override string Name => "InputSearchOptions";
    public override string LocalName => "InputSearch";
    public override IReadOnlyList<string> Aliases => ["INPUTSEARCH"];
    public override string Description => "Sets options for command-line input search and autocompletion.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.ShowInputSearchOptionsAsync();
}

/// <summary>The UNITS command. It opens the drawing units dialog.</summary>
public sealed class UnitsCommand : CadCommand
{
    public override string Name => "Units";
    public override string LocalName => "DrawingUnits";
    public override IReadOnlyList<string> Aliases => ["UN", "DrawingUnits", "DDUNITS"];
    public override string Description => "Controls coordinate and angle display formats and precision.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.ShowUnitsAsync();
}

/// <summary>The PAGESETUP command. It opens the page setup dialog.</summary>
public sealed class PageSetupCommand : CadCommand
{
    public override string Name => "PageSetup";
    public override string LocalName => "PageLayout";
    public override IReadOnlyList<string> Aliases => ["PageLayout"];
    public override string Description => "Controls the page layout, plotting device and paper size.";

    /// <summary>
    /// Null means no particular page setup is asked for, and the host chooses which one to open.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.ShowPageSetupAsync(null);
}

/// <summary>The PREVIEW command. It shows how the drawing will look when printed.</summary>
public sealed class PreviewCommand : CadCommand
{
    public override string Name => "Preview";
    public override string LocalName => "PlotPreview";
    public override IReadOnlyList<string> Aliases => ["PRE", "PlotPreview"];
    public override string Description => "Displays how the drawing will look when printed.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.ShowPlotPreviewAsync();
}

/// <summary>The PROPERTIES command. It shows the properties panel.</summary>
public sealed class PropertiesCommand : CadCommand
{
    public override string Name => "Properties";
    public override string LocalName => "PropertiesPanel";
    public override IReadOnlyList<string> Aliases => ["PR", "PROPS", "CH", "MO", "PropertiesPanel"];
    public override string Description => "Controls properties of existing objects.";

    public override Task ExecuteAsync(CommandContext context)
    {
        // Like LAYER, this only opens a panel. It works the same with or without a selection.
        context.Host.ShowPropertiesPanel(true);
        return Task.CompletedTask;
    }
}
