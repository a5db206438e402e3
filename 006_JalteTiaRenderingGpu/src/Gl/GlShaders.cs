/*
 * Holds complete GLSL ES 3.00 source strings for vertex and fragment shaders that draw lines, fill
 * triangles, paint rectangles with a solid color or gradient, draw textured quads and copy a
 * texture to the screen. Every world-space vertex shader applies the same transform: add the
 * offset in uView.xy, multiply by uRot as by a complex number, then scale by uView.zw into clip
 * space. The line, paint and image vertex shaders build corners from gl_VertexID, so a draw must
 * issue vertices in the order these indices expect. The line vertex shader also reads per-style
 * data from the uStyles and uOffsets textures.
 */
namespace JalteTia.Rendering.Gpu.Gl;

/// <summary>
/// Fontes GLSL 300 es dos programas do desenhador: linhas, estêncil de preenchimento, pintura sólida ou
/// em degradê, imagens posicionadas no mundo e composição na tela.
/// </summary>
internal static class GlShaders
{
    /// <summary>
    /// A version and precision prefix; each shader constant below repeats this same text inline at
    /// its start.
    /// </summary>
    private const string Header = "#version 300 es\nprecision highp float;\nprecision highp int;\n";

    /// <summary>
    /// rot multiplies q by the complex number uRot.x + i·uRot.y; for example, uRot = (0, 1) turns
    /// (1, 0) into (0, 1), and a uRot of length other than one also scales.
    /// </summary>
    private const string RotateFunction = "uniform vec4 uRot;\nvec2 rot(vec2 q) { " +
                               "return vec2(uRot.x * q.x - uRot.y * q.y, uRot.y * q.x + uRot.x * q.y); }\n";

    /// <summary>
    /// Style s takes two adjacent texels in uStyles at 512 styles per row: the color, then info (x
    /// width, y dash row, z visibility), so s = 1000 reads texels 976 and 977 of row 1. uOffsets
    /// packs two offsets per texel at 1024 texels per row, with even s in xy and odd s in zw. An
    /// info.z below 0.5 puts the vertex at (2, 2, 2, 1), outside the clip volume. Mode 0 emits a
    /// plain line with vertex 1 as the end; any other mode emits six corners forming two triangles,
    /// (0,1,2) and (3,4,5).
    /// </summary>
    public const string LineVertex = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
        "uniform vec4 uRot;\nvec2 rot(vec2 q) { return vec2(uRot.x * q.x - uRot.y * q.y, uRot.y * q.x + uRot.x * q.y); }\n" +
        "layout(location = 0) in vec4 aSeg;\r\n" +
        "layout(location = 1) in float aAlong;\r\n" +
        "layout(location = 2) in uint aStyle;\r\n" +
        "uniform vec4 uView;\r\n" +
        "uniform vec4 uPixels;\r\n" +
        "uniform int uMode;\r\n" +
        "uniform highp sampler2D uStyles;\r\n" +
        "uniform highp sampler2D uOffsets;\r\n" +
        "uniform vec4 uColorOverride;\r\n" +
        "uniform float uWidthOverride;\r\n" +
        "uniform vec4 uSmooth;\r\n" +
        "out vec4 vColor;\r\n" +
        "out float vAlong;\r\n" +
        "out vec2 vCap;\r\n" +
        "flat out vec2 vCapSize;\r\n" +
        "flat out int vDash;\r\n" +
        "flat out float vFeather;\r\n" +
        "void main() {\r\n" +
        "    vCap = vec2(0.0);\r\n" +
        "    vCapSize = vec2(0.0, 1.0);\r\n" +
        "    vFeather = 0.0;\r\n" +
        "    int s = int(aStyle);\r\n" +
        "    ivec2 at = ivec2((s % 512) * 2, s / 512);\r\n" +
        "    vec4 color = texelFetch(uStyles, at, 0);\r\n" +
        "    vec4 info = texelFetch(uStyles, at + ivec2(1, 0), 0);\r\n" +
        "    vec4 o4 = texelFetch(uOffsets, ivec2((s / 2) % 1024, s / 2048), 0);\r\n" +
        "    vec2 off = uView.xy + ((s % 2) == 0 ? o4.xy : o4.zw);\r\n" +
        "    vColor = uColorOverride.a > 0.0 ? uColorOverride : color;\r\n" +
        "    vDash = int(info.y);\r\n" +
        "    vec2 a = rot(aSeg.xy + off) * uView.zw;\r\n" +
        "    vec2 b = rot(aSeg.zw + off) * uView.zw;\r\n" +
        "    float lenWorld = length(aSeg.zw - aSeg.xy);\r\n" +
        "    float width = uWidthOverride > 0.0 ? uWidthOverride : info.x;\r\n" +
        "    if (info.z < 0.5) {\r\n" +
        "        gl_Position = vec4(2.0, 2.0, 2.0, 1.0);\r\n" +
        "        vAlong = 0.0;\r\n" +
        "        return;\r\n" +
        "    }\r\n" +
        "    if (uMode == 0) {\r\n" +
        "        bool end = gl_VertexID == 1;\r\n" +
        "        gl_Position = vec4(end ? b : a, 0.0, 1.0);\r\n" +
        "        vAlong = aAlong + (end ? lenWorld : 0.0);\r\n" +
        "        return;\r\n" +
        "    }\r\n" +
        "    int corner = gl_VertexID;\r\n" +
        "    float t = (corner == 1 || corner == 2 || corner == 4) ? 1.0 : 0.0;\r\n" +
        "    float side = (corner == 2 || corner == 4 || corner == 5) ? 1.0 : -1.0;\r\n" +
        "    vec2 pa = a * uPixels.xy;\r\n" +
        "    vec2 pb = b * uPixels.xy;\r\n" +
        "    vec2 d = pb - pa;\r\n" +
        "    float len = length(d);\r\n" +
        "    vec2 dir = len > 1e-6 ? d / len : vec2(1.0, 0.0);\r\n" +
        "    vec2 normal = vec2(-dir.y, dir.x);\r\n" +
        "    // Com a suavização (uSmooth.x = meio pixel de borda), o retângulo ganha a borda e o fragmento calcula a\r\n" +
        "    // cobertura por distância: a linha fina sai contínua, sem os degraus dos 4 níveis da multiamostragem.\r\n" +
        "    vFeather = uSmooth.x;\r\n" +
        "    float half_ = max(width, max(uSmooth.y, 1.0)) * 0.5 + vFeather;\r\n" +
        "    vec2 p = mix(pa, pb, t) + dir * (t * 2.0 - 1.0) * half_ + normal * side * half_;\r\n" +
        "    gl_Position = vec4(p / uPixels.xy, 0.0, 1.0);\r\n" +
        "    vAlong = aAlong + t * lenWorld;\r\n" +
        "    vCap = vec2(t * (len + 2.0 * half_) - half_, side * half_);\r\n" +
        "    vCapSize = vec2(len, half_);\r\n" +
        "}";

    /// <summary>
    /// Past either end, a fragment farther than half_ from the endpoint is discarded, which rounds
    /// the caps. With feathering, cover = (half_ − distance) / (2·feather), so half_ = 2 and
    /// feather = 0.5 give 0.5 at distance 1.5. A dash row holds the period and count in texel 0,
    /// then up to 16 lengths packed four to a texel; odd entries are gaps. With lengths 4 and 2 and
    /// a period of 6, vAlong = 17 gives t = 5, which lands in gap 1, so the fragment is discarded.
    /// </summary>
    public const string LineFragment = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
                              "in vec4 vColor;\r\n" +
                              "in float vAlong;\r\n" +
                              "in vec2 vCap;\r\n" +
                              "flat in vec2 vCapSize;\r\n" +
                              "flat in int vDash;\r\n" +
                              "flat in float vFeather;\r\n" +
                              "uniform highp sampler2D uDashes;\r\n" +
                              "out vec4 outColor;\r\n" +
                              "void main() {\r\n" +
                              "    float beyond = vCap.x < 0.0 ? -vCap.x : max(vCap.x - vCapSize.x, 0.0);\r\n" +
                              "    if (beyond > 0.0 && beyond * beyond + vCap.y * vCap.y > vCapSize.y * vCapSize.y) discard;\r\n" +
                              "    float cover = 1.0;\r\n" +
                              "    if (vFeather > 0.0) {\r\n" +
                              "        float away = beyond > 0.0 ? sqrt(beyond * beyond + vCap.y * vCap.y) : abs(vCap.y);\r\n" +
                              "        cover = clamp((vCapSize.y - away) / (2.0 * vFeather), 0.0, 1.0);\r\n" +
                              "    }\r\n" +
                              "    if (vDash >= 0) {\r\n" +
                              "        vec4 head = texelFetch(uDashes, ivec2(0, vDash), 0);\r\n" +
                              "        float t = mod(vAlong, head.x);\r\n" +
                              "        int n = int(head.y);\r\n" +
                              "        float acc = 0.0;\r\n" +
                              "        for (int i = 0; i < 16; i++) {\r\n" +
                              "            if (i >= n) break;\r\n" +
                              "            vec4 q = texelFetch(uDashes, ivec2(1 + i / 4, vDash), 0);\r\n" +
                              "            acc += q[i % 4];\r\n" +
                              "            if (t < acc) {\r\n" +
                              "                if ((i & 1) == 1) discard;\r\n" +
                              "                break;\r\n" +
                              "            }\r\n" +
                              "        }\r\n" +
                              "    }\r\n" +
                              "    outColor = vec4(vColor.rgb, vColor.a * cover);\r\n" +
                              "}";

    /// <summary>
    /// Fill triangles go through the same offset, rotation and scale as lines, taking their
    /// positions from attribute 0 and no style data.
    /// </summary>
    public const string StencilVertex = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
        "uniform vec4 uRot;\nvec2 rot(vec2 q) { return vec2(uRot.x * q.x - uRot.y * q.y, uRot.y * q.x + uRot.x * q.y); }\n" +
        "layout(location = 0) in vec2 aPos;\r\n" +
        "uniform vec4 uView;\r\nvoid main() {\r\n" +
        "    gl_Position = vec4(rot(aPos + uView.xy) * uView.zw, 0.0, 1.0);\r\n" +
        "}";

    /// <summary>
    /// The color is fixed at transparent black, so this pass draws nothing visible by itself; only
    /// which pixels the triangles cover depends on the geometry.
    /// </summary>
    public const string StencilFragment = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
                              "out vec4 outColor;\r\nvoid main() { outColor = vec4(0.0); }";

    /// <summary>
    /// Corners 1, 2 and 4 take uRect.z for x and corners 2, 4 and 5 take uRect.w for y, otherwise
    /// uRect.x and uRect.y. This gives two triangles over the rectangle, and vLocal keeps the
    /// untransformed position for gradient lookup.
    /// </summary>
    public const string PaintVertex = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
        "uniform vec4 uRot;\nvec2 rot(vec2 q) { return vec2(uRot.x * q.x - uRot.y * q.y, uRot.y * q.x + uRot.x * q.y); }\n" +
        "uniform vec4 uView;\r\n" +
        "uniform vec4 uRect;\r\n" +
        "out vec2 vLocal;\r\n" +
        "void main() {\r\n" +
        "    int c = gl_VertexID;\r\n" +
        "    vec2 p = vec2((c == 1 || c == 2 || c == 4) ? uRect.z : uRect.x, (c == 2 || c == 4 || c == 5) ? uRect.w : uRect.y);\r\n" +
        "    vLocal = p;\r\n" +
        "    gl_Position = vec4(rot(p + uView.xy) * uView.zw, 0.0, 1.0);\r\n" +
        "}";

    /// <summary>
    /// Mode 0 is solid uColor. Mode 1 projects vLocal onto the segment from uP.xy to uP.zw. Any
    /// other mode uses the distance from uP.xy divided by the radius uP.z. The max calls keep a
    /// zero-length axis or a zero radius from dividing by zero, and t is clamped to the range 0 to
    /// 1. When uStops.w is below 2.5 the gradient blends uC0 to uC1. Otherwise uStops.y splits it,
    /// so a split of 0.25 and t = 0.5 give uC1 blended one third of the way to uC2. A split of 0
    /// yields uC1 at t = 0.
    /// </summary>
    public const string PaintFragment = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
        "in vec2 vLocal;\r\n" +
        "uniform int uMode;\r\n" +
        "uniform vec4 uColor;\r\n" +
        "uniform vec4 uP;\r\n" +
        "uniform vec4 uC0;\r\n" +
        "uniform vec4 uC1;\r\n" +
        "uniform vec4 uC2;\r\n" +
        "uniform vec4 uStops;\r\n" +
        "out vec4 outColor;\r\n" +
        "void main() {\r\n" +
        "    if (uMode == 0) { outColor = uColor; return; }\r\n" +
        "    float t;\r\n" +
        "    if (uMode == 1) {\r\n" +
        "        vec2 d = uP.zw - uP.xy;\r\n" +
        "        t = dot(vLocal - uP.xy, d) / max(dot(d, d), 1e-20);\r\n" +
        "    } else {\r\n" +
        "        t = length(vLocal - uP.xy) / max(uP.z, 1e-20);\r\n" +
        "    }\r\n" +
        "    t = clamp(t, 0.0, 1.0);\r\n" +
        "    vec4 c;\r\n" +
        "    if (uStops.w < 2.5) {\r\n" +
        "        c = mix(uC0, uC1, t);\r\n" +
        "    } else if (t <= uStops.y) {\r\n" +
        "        c = mix(uC0, uC1, uStops.y > 0.0 ? t / uStops.y : 1.0);\r\n" +
        "    } else {\r\n" +
        "        c = mix(uC1, uC2, (t - uStops.y) / max(1.0 - uStops.y, 1e-6));\r\n" +
        "    }\r\n" +
        "    outColor = c;\r\n" +
        "}";

    /// <summary>
    /// Vertices 0 to 5 map to quad corners 0,1,2,0,2,3, taken from uP01.xy, uP01.zw, uP23.xy and
    /// uP23.zw, so the quad need not be axis-aligned. The UVs run (u0,v0), (u1,v0), (u1,v1),
    /// (u0,v1) around the quad, with u0 and v0 from uUv.xy and u1 and v1 from uUv.zw.
    /// </summary>
    public const string ImageVertex =
        "#version 300 es\nprecision highp float;\nprecision highp int;\nuniform vec4 uRot;\nvec2 rot(vec2 q) { return vec2(uRot.x * q.x - uRot.y * q.y, uRot.y * q.x + uRot.x * q.y); }\n" +
        "uniform vec4 uView;\r\n" +
        "uniform vec4 uP01;\r\n" +
        "uniform vec4 uP23;\r\n" +
        "uniform vec4 uUv;\r\n" +
        "out vec2 vUv;\r\n" +
        "void main() {\r\n" +
        "    int c = gl_VertexID;\r\n" +
        "    int k = c == 0 ? 0 : c == 1 ? 1 : c == 2 ? 2 : c == 3 ? 0 : c == 4 ? 2 : 3;\r\n" +
        "    vec2 p = k == 0 ? uP01.xy : k == 1 ? uP01.zw : k == 2 ? uP23.xy : uP23.zw;\r\n" +
        "    vUv = mix(uUv.xy, uUv.zw, vec2((k == 1 || k == 2) ? 1.0 : 0.0, (k >= 2) ? 1.0 : 0.0));\r\n" +
        "    gl_Position = vec4(rot(p + uView.xy) * uView.zw, 0.0, 1.0);\r\n" +
        "}";

    /// <summary>
    /// aVertex.xy is a position scaled by uScreen, with y flipped so that it grows downward. For
    /// example, uScreen.x = 2/800 maps x = 400 to clip 0. aVertex.zw passes through as the texture
    /// coordinate.
    /// </summary>
    public const string BlitVertex = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
                              "layout(location = 0) in vec4 aVertex;\r\n" +
                              "uniform vec4 uScreen;\r\n" +
                              "out vec2 vUv;\r\n" +
                              "void main() {\r\n" +
                              "    vUv = aVertex.zw;\r\n" +
                              "    gl_Position = vec4(aVertex.x * uScreen.x - 1.0, 1.0 - aVertex.y * uScreen.y, 0.0, 1.0);\r\n" +
                              "}";

    /// <summary>
    /// uMode.z above 0.5 divides rgb by alpha first, and a zero alpha gives black. uMode.x above
    /// 0.5 replaces rgb with a weighted luminance. Color is then scaled by uAdjust.x, offset by
    /// uAdjust.yzw and clamped, and alpha is multiplied by uMode.y.
    /// </summary>
    public const string ImageFragment = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
                              "in vec2 vUv;\r\n" +
                              "uniform sampler2D uImage;\r\n" +
                              "uniform vec4 uAdjust;\r\n" +
                              "uniform vec4 uMode;\r\n" +
                              "out vec4 outColor;\r\n" +
                              "void main() {\r\n" +
                              "    vec4 c = texture(uImage, vUv);\r\n" +
                              "    if (uMode.z > 0.5) {\r\n" +
                              "        c.rgb = c.a > 0.0 ? c.rgb / c.a : vec3(0.0);\r\n" +
                              "    }\r\n" +
                              "    if (uMode.x > 0.5) {\r\n" +
                              "        c.rgb = vec3(dot(c.rgb, vec3(0.299, 0.587, 0.114)));\r\n" +
                              "    }\r\n" +
                              "    c.rgb = clamp(c.rgb * uAdjust.x + uAdjust.yzw, 0.0, 1.0);\r\n" +
                              "    outColor = vec4(c.rgb, c.a * uMode.y);\r\n" +
                              "}";

    /// <summary>
    /// Unlike the image shader, this shader always divides rgb by alpha. A negative uAdjust.x skips
    /// the scale-and-offset adjustment entirely.
    /// </summary>
    public const string BlitFragment = "#version 300 es\nprecision highp float;\nprecision highp int;\n" +
                              "in vec2 vUv;\r\n" +
                              "uniform sampler2D uImage;\r\n" +
                              "uniform vec4 uAdjust;\r\n" +
                              "out vec4 outColor;\r\n" +
                              "void main() {\r\n" +
                              "    vec4 c = texture(uImage, vUv);\r\n" +
                              "    c.rgb = c.a > 0.0 ? c.rgb / c.a : vec3(0.0);\r\n" +
                              "    if (uAdjust.x >= 0.0) {\r\n" +
                              "        c.rgb = clamp(c.rgb * uAdjust.x + uAdjust.yzw, 0.0, 1.0);\r\n" +
                              "    }\r\n" +
                              "    outColor = c;\r\n" +
                              "}";
}
