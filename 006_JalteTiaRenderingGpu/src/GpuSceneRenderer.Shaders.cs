/*
 * Gives the scene renderer's shader programs their sources by aliasing the shared GlShaders
 * strings under renderer-side constant names. Because these are const, each GlShaders member must
 * itself be a compile-time constant, and the values are fixed at build time.
 */
using JalteTia.Rendering.Gpu.Gl;

namespace JalteTia.Rendering.Gpu
{
    public sealed partial class GpuSceneRenderer
    {
        // The programs' sources, under the names the renderer links them by.
        private const string LinesVertexSource = GlShaders.LineVertex;
        private const string LinesFragmentSource = GlShaders.LineFragment;
        private const string MaskVertexSource = GlShaders.StencilVertex;
        private const string MaskFragmentSource = GlShaders.StencilFragment;
        /// <summary>
        /// The Paint sources appear here as Quad and Solid, the Image sources as Texture, and the
        /// Stencil sources as Mask.
        /// </summary>
        private const string QuadVertexSource = GlShaders.PaintVertex;
        private const string SolidFragmentSource = GlShaders.PaintFragment;
        private const string TextureVertexSource = GlShaders.ImageVertex;
        private const string TextureFragmentSource = GlShaders.ImageFragment;
        private const string BlitVertexSource = GlShaders.BlitVertex;
        private const string BlitFragmentSource = GlShaders.BlitFragment;
    }
}
