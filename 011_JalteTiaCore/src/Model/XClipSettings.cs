namespace JalteTia.Core.Model;

/// <summary>How a drawing clips its reference underlays (XCLIP): whether clipping frames apply.</summary>
public sealed class XClipSettings
{
    public bool Enabled { get; set; }
}
