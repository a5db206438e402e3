/*
 * Tracks the estimated GPU bytes of cached image textures, per image and in total, against a fixed
 * 256 MiB budget.
 */
using System.Collections.Generic;

using SkiaSharp;

namespace JalteTia.Rendering.Gpu
{
    public sealed partial class GpuSceneRenderer
    {
        public const long TextureBudgetBytes = 256L * 1024 * 1024;
        private long _imageTextureBytes;
        private readonly Dictionary<SKImage, long> _imageBytes = new(ReferenceEqualityComparer.Instance);
    }
}
