using Avalonia.Controls;

namespace JalteTia.App.Controls.Scene;

/// <summary>A layer that draws the canvas's scene: the hardware (OpenGL) or the software (Skia) one.</summary>
internal interface ISceneLayer
{
    /// <summary>The control that is placed in the canvas's visual tree.</summary>
    Control Control { get; }

    /// <summary>The renderer's display name.</summary>
    string RendererName { get; }

    /// <summary>The device the scene is drawn on (CPU or GPU).</summary>
    string Device { get; }

    /// <summary>Asks for the scene to be drawn again.</summary>
    void Invalidate();
}

/// <summary>Which scene layer the user asked for; Auto tries the GPU and falls back to Skia.</summary>
public enum RendererPreference { Auto, Gpu, Skia }
