using SkiaSharp;

namespace JalteTia.Rendering.Gpu.Gl;

/// <summary>
/// Constantes de enumerador do GL 3.0 ES usadas pelo desenhador.
/// </summary>
public static class GlConst
{
    /// <summary>Bit do buffer de profundidade para limpeza.</summary>
    public const int DepthBufferBit = 0x00000100;

    /// <summary>Bit do buffer de estêncil para limpeza.</summary>
    public const int StencilBufferBit = 0x00000400;

    /// <summary>Bit do buffer de cor para limpeza.</summary>
    public const int ColorBufferBit = 0x00004000;

    /// <summary>Primitivo GL_POINTS.</summary>
    public const int Points = 0x0000;

    /// <summary>Primitivo GL_LINES.</summary>
    public const int Lines = 0x0001;

    /// <summary>Primitivo GL_TRIANGLES.</summary>
    public const int Triangles = 0x0004;

    /// <summary>Primitivo GL_TRIANGLE_STRIP.</summary>
    public const int TriangleStrip = 0x0005;

    /// <summary>Função de teste GL_LESS.</summary>
    public const int Less = 0x0201;

    /// <summary>Função de teste GL_LEQUAL.</summary>
    public const int LessEqual = 0x0203;

    /// <summary>Alvo de buffer de índices GL_ELEMENT_ARRAY_BUFFER.</summary>
    public const int ElementArrayBuffer = 0x8893;

    /// <summary>Capacidade GL_POLYGON_OFFSET_FILL.</summary>
    public const int PolygonOffsetFill = 0x8037;

    /// <summary>Função de teste GL_NEVER.</summary>
    public const int Never = 0x0200;

    /// <summary>Função de teste GL_EQUAL.</summary>
    public const int Equal = 0x0202;

    /// <summary>Função de teste GL_NOTEQUAL.</summary>
    public const int NotEqual = 0x0205;

    /// <summary>Função de teste GL_ALWAYS.</summary>
    public const int Always = 0x0207;

    /// <summary>Fator GL_ZERO.</summary>
    public const int Zero = 0;

    /// <summary>Fator GL_ONE.</summary>
    public const int One = 1;

    /// <summary>Fator GL_SRC_ALPHA.</summary>
    public const int SrcAlpha = 0x0302;

    /// <summary>Fator GL_ONE_MINUS_SRC_ALPHA.</summary>
    public const int OneMinusSrcAlpha = 0x0303;

    /// <summary>Seleção de face GL_FRONT.</summary>
    public const int Front = 0x0404;

    /// <summary>Seleção de face GL_BACK.</summary>
    public const int Back = 0x0405;

    /// <summary>Seleção de face GL_FRONT_AND_BACK.</summary>
    public const int FrontAndBack = 0x0408;

    /// <summary>Capacidade GL_CULL_FACE.</summary>
    public const int CullFace = 0x0B44;

    /// <summary>Capacidade GL_DEPTH_TEST.</summary>
    public const int DepthTest = 0x0B71;

    /// <summary>Capacidade GL_STENCIL_TEST.</summary>
    public const int StencilTest = 0x0B90;

    /// <summary>Capacidade GL_DITHER.</summary>
    public const int Dither = 0x0BD0;

    /// <summary>Capacidade GL_BLEND.</summary>
    public const int Blend = 0x0BE2;

    /// <summary>Capacidade GL_SCISSOR_TEST.</summary>
    public const int ScissorTest = 0x0C11;

    /// <summary>Operação de estêncil GL_KEEP.</summary>
    public const int Keep = 0x1E00;

    /// <summary>Operação de estêncil GL_REPLACE.</summary>
    public const int Replace = 0x1E01;

    /// <summary>Operação de estêncil GL_INCR.</summary>
    public const int Incr = 0x1E02;

    /// <summary>Operação de estêncil GL_DECR.</summary>
    public const int Decr = 0x1E03;

    /// <summary>Operação de estêncil GL_INVERT.</summary>
    public const int Invert = 0x150A;

    /// <summary>Operação de estêncil GL_INCR_WRAP.</summary>
    public const int IncrWrap = 0x8507;

    /// <summary>Operação de estêncil GL_DECR_WRAP.</summary>
    public const int DecrWrap = 0x8508;

    /// <summary>Texto do fornecedor glGetString(GL_VENDOR).</summary>
    public const int Vendor = 0x1F00;

    /// <summary>Nome do renderizador glGetString(GL_RENDERER).</summary>
    public const int Renderer = 0x1F01;

    /// <summary>Versão glGetString(GL_VERSION).</summary>
    public const int Version = 0x1F02;

    /// <summary>Tipo GL_UNSIGNED_BYTE.</summary>
    public const int UnsignedByte = 0x1401;

    /// <summary>Tipo GL_INT.</summary>
    public const int Int = 0x1404;

    /// <summary>Tipo GL_UNSIGNED_INT.</summary>
    public const int UnsignedInt = 0x1405;

    /// <summary>Tipo GL_FLOAT.</summary>
    public const int Float = 0x1406;

    /// <summary>Formato GL_RGBA.</summary>
    public const int Rgba = 0x1908;

    /// <summary>Formato de armazenamento GL_RGBA8.</summary>
    public const int Rgba8 = 0x8058;

    /// <summary>Formato de armazenamento GL_RGBA16F.</summary>
    public const int Rgba16F = 0x881A;

    /// <summary>Tipo GL_HALF_FLOAT.</summary>
    public const int HalfFloat = 0x140B;

    /// <summary>Formato de armazenamento GL_RGBA32F (ponto flutuante de 32 bits por canal).</summary>
    public const int Rgba32F = 0x8814;

    /// <summary>Alvo de textura GL_TEXTURE_2D.</summary>
    public const int Texture2D = 0x0DE1;

    /// <summary>Parâmetro GL_TEXTURE_MAG_FILTER.</summary>
    public const int TextureMagFilter = 0x2800;

    /// <summary>Parâmetro GL_TEXTURE_MIN_FILTER.</summary>
    public const int TextureMinFilter = 0x2801;

    /// <summary>Parâmetro GL_TEXTURE_WRAP_S.</summary>
    public const int TextureWrapS = 0x2802;

    /// <summary>Parâmetro GL_TEXTURE_WRAP_T.</summary>
    public const int TextureWrapT = 0x2803;

    /// <summary>Filtro GL_NEAREST.</summary>
    public const int Nearest = 0x2600;

    /// <summary>Filtro GL_LINEAR.</summary>
    public const int Linear = 0x2601;

    /// <summary>Filtro GL_LINEAR_MIPMAP_LINEAR.</summary>
    public const int LinearMipmapLinear = 0x2703;

    /// <summary>Modo de embrulho GL_CLAMP_TO_EDGE.</summary>
    public const int ClampToEdge = 0x812F;

    /// <summary>Unidade de textura GL_TEXTURE0.</summary>
    public const int Texture0 = 0x84C0;

    /// <summary>Unidades de textura 1 e 2.</summary>
    public const int Texture1 = 0x84C1, Texture2 = 0x84C2;

    /// <summary>Parâmetro GL_UNPACK_ALIGNMENT.</summary>
    public const int UnpackAlignment = 0x0CF5;

    /// <summary>Parâmetro GL_PACK_ALIGNMENT.</summary>
    public const int PackAlignment = 0x0D05;

    /// <summary>Alvo de buffer GL_ARRAY_BUFFER.</summary>
    public const int ArrayBuffer = 0x8892;

    /// <summary>Uso STATIC_DRAW.</summary>
    public const int StaticDraw = 0x88E4;

    /// <summary>Uso DYNAMIC_DRAW.</summary>
    public const int DynamicDraw = 0x88E8;

    /// <summary>Uso STREAM_DRAW.</summary>
    public const int StreamDraw = 0x88E0;

    /// <summary>Alvo de shader GL_FRAGMENT_SHADER.</summary>
    public const int FragmentShader = 0x8B30;

    /// <summary>Alvo de shader GL_VERTEX_SHADER.</summary>
    public const int VertexShader = 0x8B31;

    /// <summary>Parâmetro GL_COMPILE_STATUS.</summary>
    public const int CompileStatus = 0x8B81;

    /// <summary>Parâmetro GL_LINK_STATUS.</summary>
    public const int LinkStatus = 0x8B82;

    /// <summary>Tamanho do registro de erro.</summary>
    public const int InfoLogLength = 0x8B84;

    /// <summary>Alvo GL_FRAMEBUFFER.</summary>
    public const int Framebuffer = 0x8D40;

    /// <summary>Alvo GL_READ_FRAMEBUFFER.</summary>
    public const int ReadFramebuffer = 0x8CA8;

    /// <summary>Alvo GL_DRAW_FRAMEBUFFER.</summary>
    public const int DrawFramebuffer = 0x8CA9;

    /// <summary>Parâmetro GL_FRAMEBUFFER_BINDING.</summary>
    public const int FramebufferBinding = 0x8CA6;

    /// <summary>Alvo GL_RENDERBUFFER.</summary>
    public const int Renderbuffer = 0x8D41;

    /// <summary>Pino GL_COLOR_ATTACHMENT0.</summary>
    public const int ColorAttachment0 = 0x8CE0;

    /// <summary>Segundo anexo de cor.</summary>
    public const int ColorAttachment1 = 0x8CE1;

    /// <summary>Pino GL_DEPTH_STENCIL_ATTACHMENT.</summary>
    public const int DepthStencilAttachment = 0x821A;

    /// <summary>Formato GL_DEPTH24_STENCIL8.</summary>
    public const int Depth24Stencil8 = 0x88F0;

    /// <summary>Resposta GL_FRAMEBUFFER_COMPLETE.</summary>
    public const int FramebufferComplete = 0x8CD5;

    /// <summary>Parâmetro GL_MAX_SAMPLES.</summary>
    public const int MaxSamples = 0x8D57;

    /// <summary>Parâmetro GL_MAX_TEXTURE_SIZE.</summary>
    public const int MaxTextureSize = 0x0D33;
}
