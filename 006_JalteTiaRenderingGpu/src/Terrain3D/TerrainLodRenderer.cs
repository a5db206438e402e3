/*
 * Draws one frame of a level-of-detail 3D terrain and the layers on top of it. Tiles of a
 * TerrainHeightfield are built on background tasks and passed through the pending set and the
 * inbox queue. Render then uploads up to UploadsPerFrame of them, asks TerrainLod.Select which
 * keys to draw or request, and draws each loaded non-empty tile with one shared index buffer. The
 * terrain shader colors by height ramp or draped image, and adds contour lines, rain and level
 * water, flow paths and drainage classes. Ditches follow, using stencil volume counting and a
 * depth reset so their interiors show through the ground, then a blended overlay. A generation
 * counter bumped by SetField makes builds started for an older field drop their result.
 */
using System.Collections.Concurrent;
using JalteTia.Rendering.Gpu.Gl;

namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>Renderer do terreno 3D com LOD. Os tiles são montados em segundo plano, sobem à GPU alguns por quadro
/// e são desenhados em TRIANGLES com o índice comum da grade. Por cima vão as valas (com estêncil para aparecerem
/// dentro do terreno), a água que corre nelas e o overlay animado; por baixo, o céu com névoa.</summary>
public sealed class TerrainLodRenderer : IDisposable
{
    /// <summary>
    /// Terrain vertex shader. uParams.x is the vertical exaggeration. uWaterParams.y is the water
    /// level relative to BaseZ, and -1e30 when there is no level, so the max yields 0. textureLod
    /// with level 0 is used because a vertex shader has no derivatives for mip selection. Water
    /// lift applies only when aAux.z lies within 0.5..1.5. Example: level 5, aPos.z 3 and
    /// exaggeration 2 give water 2 and a drawn height of (3+2)*2 = 10. vDist is measured in the
    /// exaggerated space and drives fog.
    /// </summary>
    private const string Vert = """
        #version 300 es
        precision highp float;
        layout(location = 0) in vec3 aPos;
        layout(location = 1) in vec3 aAux;
        uniform mat4 uMvp;
        uniform vec4 uParams;
        uniform vec4 uEye;
        uniform sampler2D uWater;
        uniform vec4 uWaterBox;
        uniform vec4 uWaterParams;
        out vec3 vPos;
        out vec3 vAux;
        out float vDist;
        void main() {
            // A água levanta o vértice até o espelho d'água: a lâmina da chuva ou o que falta para o nível da água.
            float water = max(uWaterParams.y - aPos.z, 0.0);
            if (uWaterParams.x > 0.5) {
                water = max(water, textureLod(uWater, (aPos.xy - uWaterBox.xy) * uWaterBox.zw, 0.0).r);
            }
            if (aAux.z < 0.5 || aAux.z > 1.5) {
                water = 0.0;
            }
            vec3 p = vec3(aPos.xy, (aPos.z + water) * uParams.x);
            gl_Position = uMvp * vec4(p, 1.0);
            vPos = aPos;
            vAux = aAux;
            vDist = distance(p, uEye.xyz);
        }
        """;

    /// <summary>
    /// Terrain fragment shader. aAux.z acts as a flag: below 0.999 the fragment is discarded, above
    /// 1.02 it is treated as skirt, which is darkened and gets no contours, water tint or paths.
    /// The normal comes from the slope in vAux.xy scaled by exaggeration. Light is ambient plus (1
    /// - ambient) times Lambert, so ambient 0.3 in full shadow still gives 0.3. The hypso ramp has
    /// stops at t = 0, 0.35, 0.55, 0.80 and 1; for example t = 0.45 is the midpoint between c1 and
    /// c2. In isoline, d is the pixel distance to the nearest multiple of the interval, and fade
    /// falls from 1 at fw 0.10 to 0 at fw 0.25.
    /// </summary>
    private const string Frag = """
        #version 300 es
        precision highp float;
        in vec3 vPos;
        in vec3 vAux;
        in float vDist;
        uniform vec4 uParams;
        uniform vec4 uSun;
        uniform vec4 uRange;
        uniform vec4 uUv;
        uniform vec4 uFog;
        uniform vec4 uContour;
        uniform sampler2D uImage;
        uniform sampler2D uWater;
        uniform vec4 uWaterBox;
        uniform vec4 uWaterParams;
        uniform vec4 uWaterLook;
        uniform sampler2D uClass;
        uniform vec4 uStudy;
        out vec4 color;
        vec3 hypso(float t) {
            vec3 c0 = vec3(0.10, 0.59, 0.25);
            vec3 c1 = vec3(0.65, 0.85, 0.42);
            vec3 c2 = vec3(1.00, 1.00, 0.75);
            vec3 c3 = vec3(0.65, 0.38, 0.10);
            vec3 c4 = vec3(0.95, 0.95, 0.95);
            if (t < 0.35) return mix(c0, c1, t / 0.35);
            if (t < 0.55) return mix(c1, c2, (t - 0.35) / 0.20);
            if (t < 0.80) return mix(c2, c3, (t - 0.55) / 0.25);
            return mix(c3, c4, (t - 0.80) / 0.20);
        }
        float isoline(float z, float interval, float width) {
            float f = z / interval;
            float fw = max(fwidth(f), 1e-6);
            float d = abs(fract(f - 0.5) - 0.5) / fw;
            // Some quando as curvas ficariam a menos de uns 4 pixels umas das outras (de longe ficam só as mestras).
            float fade = clamp((0.25 - fw) / 0.15, 0.0, 1.0);
            return (1.0 - smoothstep(width - 0.5, width + 0.5, d)) * fade;
        }
        void main() {
            if (vAux.z < 0.999) discard;
            float t = clamp((vPos.z - uRange.x) / max(uRange.y - uRange.x, 0.001), 0.0, 1.0);
            vec3 base = uParams.y > 0.5 ? texture(uImage, vec2((vPos.x - uUv.x) * uUv.z, (uUv.y - vPos.y) * uUv.w)).rgb : hypso(t);
            vec3 n = normalize(vec3(-vAux.x * uParams.x, -vAux.y * uParams.x, 1.0));
            float light = uSun.w + (1.0 - uSun.w) * max(dot(n, normalize(uSun.xyz)), 0.0);
            vec3 c = base * light;
            bool skirt = vAux.z > 1.02;
            if (skirt) {
                c *= 0.6;
            }
            // A água: a lâmina da chuva (da grade) ou o que está abaixo do nível da água.
            float depth = max(uWaterParams.y - vPos.z, 0.0);
            vec4 flow = vec4(0.0);
            if (uWaterParams.x > 0.5 || uWaterParams.w > 0.5) {
                flow = texture(uWater, (vPos.xy - uWaterBox.xy) * uWaterBox.zw);
                if (uWaterParams.x > 0.5) {
                    depth = max(depth, flow.r);
                }
            }
            float wet = skirt ? 0.0 : smoothstep(uWaterLook.x, uWaterLook.x * 6.0, depth);
            float depthStep = max(fwidth(depth), 1e-6);
            // O estudo de drenagem: a classe da célula (2 = empoçamento, 3 = empoçamento marcado para drenar).
            // A lâmina é interpolada entre as células e a classe não: vale a maior classe das quatro células em volta,
            // para a beirada da água parada (que passa meia célula da última célula da acumulação) ter a cor dela.
            float cls = 0.0;
            if (uStudy.x > 0.5 && wet > 0.0) {
                vec2 uv = (vPos.xy - uWaterBox.xy) * uWaterBox.zw;
                vec2 half_ = 0.5 / vec2(textureSize(uClass, 0));
                float a = texture(uClass, uv + vec2(-half_.x, -half_.y)).r;
                float b = texture(uClass, uv + vec2(half_.x, -half_.y)).r;
                float c2 = texture(uClass, uv + vec2(-half_.x, half_.y)).r;
                float d = texture(uClass, uv + vec2(half_.x, half_.y)).r;
                cls = floor(max(max(a, b), max(c2, d)) * 255.0 + 0.5);
            }
            bool pond = cls > 1.5;
            if (uContour.x > 0.0 && !skirt) {
                // A água parada do empoçamento deixa ver as curvas por baixo; a da chuva cobre.
                float zAbs = vPos.z + uRange.z;
                float minor = isoline(zAbs, uContour.x, 0.6) * uContour.z;
                float major = isoline(zAbs, uContour.x * uContour.y, 1.1);
                c = mix(c, vec3(0.30, 0.17, 0.06), max(minor * 0.55, major * 0.85) * (1.0 - wet * (pond ? 0.35 : 1.0)));
            }
            if (uWaterParams.w > 0.5 && !skirt) {
                // Caminhos da água: a linha engrossa e clareia com a acumulação; os traços descem por ela.
                float line = smoothstep(0.03, 0.22, flow.g);
                float turn = atan(flow.a - 0.5, flow.b - 0.5) / 6.2831853;
                float dash = smoothstep(0.55, 0.75, fract(turn + uWaterParams.z));
                vec3 path = mix(vec3(0.05, 0.30, 0.78), vec3(0.80, 0.94, 1.0), dash);
                c = mix(c, path, line * (0.75 + 0.25 * dash) * (1.0 - wet * 0.7));
            }
            if (wet > 0.0) {
                // Mais escura onde está mais funda; o brilho do sol na lâmina, que é plana.
                float deep = 1.0 - exp(-depth / max(uWaterLook.y, 0.001));
                vec3 blue = mix(vec3(0.36, 0.64, 0.92), vec3(0.03, 0.15, 0.42), deep);
                float shine = uSun.w + (1.0 - uSun.w) * max(normalize(uSun.xyz).z, 0.0);
                if (pond) {
                    // O empoçamento: água parada, um azul-acinzentado com a borda mais escura; a borda do marcado para
                    // drenar é mais larga. O relevo aparece por baixo: a água leva a luz e a sombra do terreno (e as
                    // curvas de nível passam por ela), em vez do brilho plano da água da chuva. O vermelho e o amarelo
                    // ficam só para a conferência da vala; o curso d'água natural fica azul.
                    // A beirada é a curva de nível de uma lâmina pequena (uns centímetros): lisa, sem os degraus das
                    // células que a lâmina zero teria. A água pinta dali para dentro, e a borda escura corre por cima.
                    bool marked = cls > 2.5;
                    vec3 still = mix(vec3(0.60, 0.69, 0.78), vec3(0.29, 0.38, 0.50), deep);
                    float shore = max(uWaterLook.x * 10.0, 0.02);
                    float px = (depth - shore) / depthStep;
                    float inside = smoothstep(-1.0, 0.0, px);

                    // Fora da beirada, a lâmina fina que a chuva deixa nas células da acumulação é água comum: pinta
                    // como a do resto do terreno (senão ficava um trecho "seco", em degraus, em volta do empoçamento).
                    c = mix(c, blue * shine, wet * (0.55 + 0.40 * deep) * (1.0 - inside));
                    c = mix(c, still * mix(shine, light, 0.7), inside * (marked ? 0.80 + 0.16 * deep : 0.74 + 0.20 * deep));
                    float rim = 1.0 - smoothstep(marked ? 1.3 : 0.6, marked ? 2.3 : 1.5, abs(px));
                    c = mix(c, vec3(0.13, 0.20, 0.30) * shine, rim * 0.85);
                } else {
                    c = mix(c, blue * shine, wet * (0.55 + 0.40 * deep));
                }
            }
            if (uFog.w > 0.0) {
                c = mix(c, uFog.rgb, 1.0 - exp(-vDist * uFog.w));
            }
            color = vec4(c, 1.0);
        }
        """;

    /// <summary>
    /// Full-screen triangle with no vertex buffer. IDs 0, 1 and 2 give (0,0), (2,0) and (0,2),
    /// which covers the whole clip square. vUv.y therefore runs from 0 at the bottom of the screen
    /// to 1 at the top. It is shared by the sky pass and the depth reset pass, both drawn with
    /// emptyVao.
    /// </summary>
    private const string AirVert = """
        #version 300 es
        precision highp float;
        out vec2 vUv;
        void main() {
            vec2 p = vec2(float((gl_VertexID << 1) & 2), float(gl_VertexID & 2));
            vUv = p;
            gl_Position = vec4(p * 2.0 - 1.0, 0.0, 1.0);
        }
        """;

    /// <summary>
    /// Sky gradient. h is the horizon height in screen units. Above h the color blends from horizon
    /// to top, below it from bottom to horizon. The max(…, 0.001) guards keep the divisions finite
    /// when h reaches 0 or 1. With h = 1.2, as Render sets for orthographic cameras, every pixel
    /// takes the lower branch.
    /// </summary>
    private const string AirFrag = """
        #version 300 es
        precision mediump float;
        in vec2 vUv;
        uniform vec4 uTop;
        uniform vec4 uBottom;
        uniform vec4 uHorizon;
        out vec4 color;
        void main() {
            float h = uHorizon.x;
            vec3 c = vUv.y > h ? mix(uHorizon.yzw, uTop.rgb, clamp((vUv.y - h) / max(1.0 - h, 0.001), 0.0, 1.0)) : mix(uBottom.rgb, uHorizon.yzw, clamp(vUv.y / max(h, 0.001), 0.0, 1.0));
            color = vec4(c, 1.0);
        }
        """;

    // O overlay: posição e cor por vértice, com o exagero vertical.
    private const string OverlayVert = """
        #version 300 es
        precision highp float;
        layout(location = 0) in vec3 aPos;
        layout(location = 1) in vec4 aColor;
        uniform mat4 uMvp;
        uniform vec4 uParams;
        out vec4 vColor;
        void main() { gl_Position = uMvp * vec4(aPos.xy, aPos.z * uParams.x, 1.0); vColor = aColor; }
        """;

    /// <summary>
    /// Overlay color is passed straight through. Render enables alpha blending and turns depth
    /// writes off around this draw, so translucent overlay parts do not hide each other.
    /// </summary>
    private const string OverlayFrag = """
        #version 300 es
        precision mediump float;
        in vec4 vColor;
        out vec4 color;
        void main() { color = vColor; }
        """;

    // Os sólidos das valas só marcam o estêncil.
    private const string StencilVert = """
        #version 300 es
        precision highp float;
        layout(location = 0) in vec3 aPos;
        uniform mat4 uMvp;
        uniform vec4 uParams;
        void main() { gl_Position = uMvp * vec4(aPos.xy, aPos.z * uParams.x, 1.0); }
        """;

    /// <summary>
    /// Writes zero color, but DrawDitches turns the color and depth masks off while this program
    /// runs, so only the stencil operations have an effect.
    /// </summary>
    private const string StencilFrag = """
        #version 300 es
        precision mediump float;
        out vec4 color;
        void main() { color = vec4(0.0); }
        """;

    // Devolve a profundidade ao fundo onde o estêncil marcou.
    private const string DepthResetFrag = """
        #version 300 es
        precision highp float;
        in vec2 vUv;
        out vec4 color;
        void main() { color = vec4(0.0); gl_FragDepth = 1.0; }
        """;

    /// <summary>
    /// Ditch interior vertex shader: position, normal and RGBA color per vertex, with the same
    /// exaggeration and eye distance as the terrain so fog matches.
    /// </summary>
    private const string MeshVert = """
        #version 300 es
        precision highp float;
        layout(location = 0) in vec3 aPos;
        layout(location = 1) in vec3 aNormal;
        layout(location = 2) in vec4 aColor;
        uniform mat4 uMvp;
        uniform vec4 uParams;
        uniform vec4 uEye;
        out vec3 vNormal;
        out vec4 vColor;
        out float vDist;
        void main() {
            vec3 p = vec3(aPos.xy, aPos.z * uParams.x);
            gl_Position = uMvp * vec4(p, 1.0);
            vNormal = aNormal;
            vColor = aColor;
            vDist = distance(p, uEye.xyz);
        }
        """;

    /// <summary>
    /// Scaling the normal's xy by the exaggeration matches a surface whose z was stretched by it.
    /// Half-Lambert (0.5 + 0.5·dot) keeps the range 0..1, so a face turned away gets ambient
    /// instead of black. Color alpha carries the depth below the rim. f = a·2 puts a line at every
    /// 0.5 of a, and whole is 1 within 0.125 of a whole a. Example: a = 1.0 gives line weight 0.85,
    /// a = 0.5 gives 0.45. Alpha 0 skips the lines.
    /// </summary>
    private const string MeshFrag = """
        #version 300 es
        precision highp float;
        in vec3 vNormal;
        in vec4 vColor;
        in float vDist;
        uniform vec4 uParams;
        uniform vec4 uSun;
        uniform vec4 uFog;
        out vec4 color;
        void main() {
            // A normal acompanha o exagero vertical. A luz é suave (o talude virado contra o sol não fica preto).
            vec3 n = normalize(vec3(vNormal.xy * uParams.x, vNormal.z));
            float lit = 0.5 + 0.5 * dot(n, normalize(uSun.xyz));
            vec3 c = vColor.rgb * (uSun.w + (1.0 - uSun.w) * lit) * 1.15;
            if (vColor.a > 0.0) {
                // Nos taludes, uma linha a cada meio metro abaixo da boca (mais forte a cada metro): lê a fundura.
                float f = vColor.a * 2.0;
                float fw = max(fwidth(f), 1e-6);
                float d = abs(fract(f - 0.5) - 0.5) / fw;
                float whole = 1.0 - step(0.25, abs(fract(f * 0.5 - 0.5) - 0.5) * 2.0);
                float fade = clamp((0.30 - fw) / 0.18, 0.0, 1.0);
                float line = (1.0 - smoothstep(0.5, 1.3, d)) * fade;
                c = mix(c, c * 0.45, line * (0.45 + 0.4 * whole));
            }
            if (uFog.w > 0.0) {
                c = mix(c, uFog.rgb, 1.0 - exp(-vDist * uFog.w));
            }
            color = vec4(c, 1.0);
        }
        """;

    // A corrente nas valas: a distância acumulada vem no vértice, o tempo entra por uniforme.
    private const string FlowVert = """
        #version 300 es
        precision highp float;
        layout(location = 0) in vec3 aPos;
        layout(location = 1) in vec3 aFlow;
        uniform mat4 uMvp;
        uniform vec4 uParams;
        uniform vec4 uEye;
        out vec3 vFlow;
        out float vDist;
        void main() {
            vec3 p = vec3(aPos.xy, aPos.z * uParams.x);
            gl_Position = uMvp * vec4(p, 1.0);
            vFlow = aFlow;
            vDist = distance(p, uEye.xyz);
        }
        """;

    /// <summary>
    /// Ditch water. vFlow.x is the accumulated distance along the ditch, vFlow.y the water depth
    /// and vFlow.z the cross position, with middle = 1 - z² peaking at 0. uFlow carries period,
    /// clock and the depth scale 0.6. Dashes rise over turn 0.55..0.85 and fade out over 0.88..1,
    /// sliding as the clock grows. Alpha ramps from 0 at depth 0.002 to 0.92 at 0.03, so a nearly
    /// dry bed stays see-through.
    /// </summary>
    private const string FlowFrag = """
        #version 300 es
        precision highp float;
        in vec3 vFlow;
        in float vDist;
        uniform vec4 uSun;
        uniform vec4 uFog;
        uniform vec4 uFlow;
        out vec4 color;
        void main() {
            // A lâmina dentro da vala: mais escura onde é mais funda, com traços claros descendo com a corrente.
            float deep = 1.0 - exp(-vFlow.y / max(uFlow.z, 0.001));
            vec3 blue = mix(vec3(0.36, 0.64, 0.92), vec3(0.03, 0.15, 0.42), deep);
            float turn = fract(vFlow.x / max(uFlow.x, 0.001) - uFlow.y);
            float dash = smoothstep(0.55, 0.85, turn) * (1.0 - smoothstep(0.88, 1.0, turn));
            float middle = 1.0 - vFlow.z * vFlow.z;
            float shine = uSun.w + (1.0 - uSun.w) * max(normalize(uSun.xyz).z, 0.0);
            vec3 c = mix(blue * shine, vec3(0.78, 0.92, 1.0), dash * middle * 0.5);
            if (uFog.w > 0.0) {
                c = mix(c, uFog.rgb, 1.0 - exp(-vDist * uFog.w));
            }
            color = vec4(c, smoothstep(0.002, 0.03, vFlow.y) * 0.92);
        }
        """;

    /// <summary>Quantos tiles prontos sobem à GPU por quadro.</summary>
    public const int UploadsPerFrame = 4;

    /// <summary>Acima disto os tiles menos usados recentemente são descartados.</summary>
    public const int MaxLoadedTiles = 384;

    // Valores do OpenGL ES.
    private const int Triangles = 4;
    /// <summary>
    /// Named OpenGL ES enum values passed as plain ints to the GlApi wrapper.
    /// </summary>
    private const int ArrayBufferTarget = 34962;
    private const int IndexBufferTarget = 34963;
    private const int StaticDrawHint = 35044;
    private const int DynamicDrawHint = 35048;
    private const int F32 = 5126;
    private const int UnsignedInt = 5125;
    private const int UnsignedByteType = 5121;
    private const int HalfFloatType = 5131;
    private const int TextureTargetHint = 3553;
    private const int UnpackAlignmentPName = 3317;
    private const int Rgba8 = 32856;
    private const int Rgba16F = 34842;
    private const int RgbaFormat = 6408;
    private const int TextureMinFilterName = 10241;
    private const int TextureMagFilterName = 10240;
    private const int TextureWrapSName = 10242;
    private const int TextureWrapTName = 10243;
    private const int Nearest = 9728;
    private const int Linear = 9729;
    private const int LinearMipmapLinear = 9987;
    private const int ClampToEdge = 33071;
    private const int Texture0 = 33984;
    private const int Texture1 = 33985;
    private const int Texture2 = 33986;
    private const int DepthTest = 2929;
    private const int StencilTest = 2960;
    private const int CullFace = 2884;
    private const int Blend = 3042;
    private const int Less = 513;
    private const int Lequal = 515;
    private const int NotEqual = 517;
    private const int Always = 519;
    private const int Front = 1028;
    private const int Back = 1029;
    private const int FrontAndBack = 1032;
    private const int Keep = 7680;
    private const int IncrWrap = 34055;
    private const int DecrWrap = 34056;
    private const int SrcAlpha = 770;
    private const int OneMinusSrcAlpha = 771;
    private const int One = 1;
    /// <summary>
    /// Render passes this to a single Clear so color, depth and stencil all start fresh each frame;
    /// DrawDitches relies on a zero stencil.
    /// </summary>
    private const int ClearAllBits = 17664;   // cor | profundidade | estêncil
    /// <summary>
    /// Three 32-bit floats (x, y, z) per ditch volume vertex: 3 × 4 = 12 bytes.
    /// </summary>
    private const int PositionStrideBytes = 12;
    /// <summary>
    /// Every tile is drawn with this many indices from the shared buffer, so it has to equal the
    /// length of the array TerrainHeightfield.BuildIndices produced in the constructor.
    /// </summary>
    private const int TileIndexCount = 101376;
    /// <summary>
    /// Triangles per drawn tile, used only for the frame statistics.
    /// </summary>
    private const int TileTriangleCount = TileIndexCount / 3;

    private readonly GlApi gl;
    /// <summary>
    /// Terrain, sky and overlay programs. The ditch programs are listed separately below.
    /// </summary>
    private readonly uint program, skyProgram, overlayProgram;
    /// <summary>
    /// Uniform locations of the terrain program, looked up once in the constructor.
    /// </summary>
    private readonly int uMvp, uParams, uEye, uSun, uRange, uUv, uFog, uContour, uImage, uWater, uWaterBox, uWaterParams, uWaterLook, uClass, uStudy;
    /// <summary>
    /// Texture names stay 0 until the first upload. Render and Dispose test for 0 to know whether a
    /// texture exists.
    /// </summary>
    private uint waterTexture, classTexture;
    /// <summary>
    /// The class array last uploaded, compared by reference in Render. Handing over a new array
    /// triggers a re-upload even when ClassVersion is unchanged.
    /// </summary>
    private byte[]? uploadedClasses;
    private TerrainWater? water;
    /// <summary>
    /// False means the next UploadWater must allocate the texture with TexImage2D and refill the
    /// path and phase channels. True means only the depth channel is rewritten and sent with
    /// TexSubImage2D.
    /// </summary>
    private bool waterUploaded;
    private readonly int sTop, sBottom, sHorizon;
    private readonly int oMvp, oParams;
    /// <summary>
    /// indexBuffer holds the one index pattern shared by every tile VAO. emptyVao serves the
    /// full-screen passes whose vertices come from gl_VertexID.
    /// </summary>
    private readonly uint indexBuffer, emptyVao;
    private TerrainHeightfield? field;
    /// <summary>
    /// Bumped by SetField. Background builds capture it and discard their result if it changed.
    /// </summary>
    private int generation;
    private uint imageTexture;
    // O enquadramento da imagem: (oeste, norte, largura, altura).
    private (double West, double North, double Width, double Height) imageBounds;
    /// <summary>
    /// Incremented at the start of each Render. Tiles store the last frame that drew them, for
    /// eviction.
    /// </summary>
    private long frame;
    private uint overlayVao, overlayVertices, overlayIndices;
    /// <summary>
    /// Zero disables the overlay draw even when Overlay is set.
    /// </summary>
    private int overlayIndexCount;
    private readonly uint stencilProgram, depthResetProgram, meshProgram, flowProgram;
    private readonly int stMvp, stParams;
    private readonly int mMvp, mParams, mEye, mSun, mFog;
    private readonly int fMvp, fParams, fEye, fSun, fFog, fFlow;
    /// <summary>
    /// Ditch VAOs and buffers are created together on the first non-empty SetDitches and then
    /// reused. ditchInteriorVao being non-zero is the marker that all six exist.
    /// </summary>
    private uint ditchVolumeVao, ditchVolumeBuffer, ditchInteriorVao, ditchInteriorBuffer, ditchWaterVao, ditchWaterBuffer;
    private int ditchVolumeCount, ditchInteriorCount, ditchWaterCount;
    private uint movingVolumeVao, movingVolumeBuffer, movingInteriorVao, movingInteriorBuffer;
    private int movingVolumeCount, movingInteriorCount;
    /// <summary>
    /// -1 never equals a real version, so the first frame that needs the texture uploads it.
    /// </summary>
    private int classVersion = -1;
    private int waterVersion = -1;
    /// <summary>
    /// Reused between uploads while the grid size is unchanged, four halves per cell.
    /// </summary>
    private Half[] waterPixels = Array.Empty<Half>();
    /// <summary>
    /// Only the calling thread of Render, SetField and Dispose touches this dictionary. Background
    /// tasks only write to pending and inbox.
    /// </summary>
    private readonly Dictionary<TileKey, GpuTile> tiles = new();
    /// <summary>
    /// Used as a concurrent set of keys requested but not yet uploaded, so the same tile is not
    /// built twice.
    /// </summary>
    private readonly ConcurrentDictionary<TileKey, byte> pending = new();
    /// <summary>
    /// Built tiles handed from background tasks to Render.
    /// </summary>
    private readonly ConcurrentQueue<TileData> inbox = new();
    /// <summary>
    /// Caps concurrent tile builds at Builders, which is between 1 and 6.
    /// </summary>
    private readonly SemaphoreSlim buildGate = new(Builders);
    /// <summary>
    /// Cancelled in Dispose. This stops tasks still waiting at the gate.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// -1 forces the overlay vertices to be uploaded on the next draw.
    /// </summary>
    private int overlayFrame = -1;

    /// <summary>Quantos tiles são montados ao mesmo tempo.</summary>
    public static int Builders { get; } = Math.Clamp(Environment.ProcessorCount - 2, 1, 6);

    /// <summary>
    /// Runs on the thread that owns the GL context. It compiles every program and uploads the
    /// shared tile index buffer.
    /// </summary>
    public TerrainLodRenderer(GlApi gl)
    {
        this.gl = gl;
        // The names list matches the layout locations declared in the shaders, in order.
        program = gl.LinkProgram(Vert, Frag, ["aPos", "aAux"]);
        skyProgram = gl.LinkProgram(AirVert, AirFrag, []);
        overlayProgram = gl.LinkProgram(OverlayVert, OverlayFrag, ["aPos", "aColor"]);
        uMvp = gl.GetUniformLocation(program, "uMvp");
        uParams = gl.GetUniformLocation(program, "uParams");
        uEye = gl.GetUniformLocation(program, "uEye");
        uSun = gl.GetUniformLocation(program, "uSun");
        uRange = gl.GetUniformLocation(program, "uRange");
        uUv = gl.GetUniformLocation(program, "uUv");
        uFog = gl.GetUniformLocation(program, "uFog");
        uContour = gl.GetUniformLocation(program, "uContour");
        uImage = gl.GetUniformLocation(program, "uImage");
        uWater = gl.GetUniformLocation(program, "uWater");
        uWaterBox = gl.GetUniformLocation(program, "uWaterBox");
        uWaterParams = gl.GetUniformLocation(program, "uWaterParams");
        uWaterLook = gl.GetUniformLocation(program, "uWaterLook");
        uClass = gl.GetUniformLocation(program, "uClass");
        uStudy = gl.GetUniformLocation(program, "uStudy");
        sTop = gl.GetUniformLocation(skyProgram, "uTop");
        sBottom = gl.GetUniformLocation(skyProgram, "uBottom");
        sHorizon = gl.GetUniformLocation(skyProgram, "uHorizon");
        oMvp = gl.GetUniformLocation(overlayProgram, "uMvp");
        oParams = gl.GetUniformLocation(overlayProgram, "uParams");
        stencilProgram = gl.LinkProgram(StencilVert, StencilFrag, ["aPos"]);
        depthResetProgram = gl.LinkProgram(AirVert, DepthResetFrag, []);
        meshProgram = gl.LinkProgram(MeshVert, MeshFrag, ["aPos", "aNormal", "aColor"]);
        flowProgram = gl.LinkProgram(FlowVert, FlowFrag, ["aPos", "aFlow"]);
        stMvp = gl.GetUniformLocation(stencilProgram, "uMvp");
        stParams = gl.GetUniformLocation(stencilProgram, "uParams");
        mMvp = gl.GetUniformLocation(meshProgram, "uMvp");
        mParams = gl.GetUniformLocation(meshProgram, "uParams");
        mEye = gl.GetUniformLocation(meshProgram, "uEye");
        mSun = gl.GetUniformLocation(meshProgram, "uSun");
        mFog = gl.GetUniformLocation(meshProgram, "uFog");
        fMvp = gl.GetUniformLocation(flowProgram, "uMvp");
        fParams = gl.GetUniformLocation(flowProgram, "uParams");
        fEye = gl.GetUniformLocation(flowProgram, "uEye");
        fSun = gl.GetUniformLocation(flowProgram, "uSun");
        fFog = gl.GetUniformLocation(flowProgram, "uFog");
        fFlow = gl.GetUniformLocation(flowProgram, "uFlow");
        // The index pattern is built once and bound into each tile's VAO in Upload. This is why
        // TileIndexCount must match it.
        indexBuffer = gl.GenBuffer();
        gl.BindBuffer(IndexBufferTarget, indexBuffer);
        gl.BufferData<uint>(IndexBufferTarget, TerrainHeightfield.BuildIndices(), StaticDrawHint);
        gl.BindBuffer(IndexBufferTarget, 0);
        emptyVao = gl.GenVertexArray();   // VAO vazio para os triângulos de tela cheia (o vertex shader gera por gl_VertexID)
    }

    /// <summary>O campo de alturas em exibição.</summary>
    public TerrainHeightfield? Field => field;

    /// <summary>Todos os visuais do terreno num objeto só; vale a partir do próximo <see cref="Render"/>.</summary>
    public TerrainLook Look { get; set; } = new();

    /// <summary>Overlay animado por cima do terreno; <c>null</c> desliga.</summary>
    public TerrainOverlay3D? Overlay { get; private set; }

    /// <summary>Os números do último quadro desenhado.</summary>
    public TerrainFrameStats LastFrame { get; private set; }

    /// <summary>Há tiles em montagem ou prontos esperando subir à GPU.</summary>
    public bool Loading => !pending.IsEmpty || !inbox.IsEmpty;

    /// <summary>Disparado (na thread que montou o tile) quando um tile novo chegou à caixa de entrada.</summary>
    public Action? TileReady { get; set; }

    /// <summary>Troca o campo de exibição: descarta os tiles carregados e invalida os que estão em montagem.</summary>
    public void SetField(TerrainHeightfield? field)
    {
        // Frees the GPU buffers of every loaded tile before clearing the map. The generation bump
        // then makes builds for the old field drop their result.
        foreach (var tile in tiles.Values) Release(tile);
        tiles.Clear();
        generation++;
        // Drains tiles already built for the old field, and clears pending so keys can be
        // requested again for the new one.
        while (inbox.TryDequeue(out _)) { }
        pending.Clear();
        this.field = field;
    }

    /// <summary>Sobe a imagem georreferenciada como textura RGBA8 com mipmaps e a drapa no terreno pelo enquadramento.</summary>
    public unsafe void SetImage(byte[] rgba, int width, int height, double minX, double minY, double maxX, double maxY)
    {
        // The same texture name is reused when the image is replaced.
        if (imageTexture == 0) imageTexture = gl.GenTexture();
        gl.BindTexture(TextureTargetHint, imageTexture);
        // Alignment 1 because an RGBA row of any width need not be padded in the byte array.
        gl.PixelStore(UnpackAlignmentPName, 1);
        fixed (byte* pixels = rgba)
        {
            gl.TexImage2D(TextureTargetHint, 0, Rgba8, width, height, RgbaFormat, UnsignedByteType, pixels);
        }
        // Mipmaps are generated after the upload so the LinearMipmapLinear filter has levels to
        // read when the image is seen from afar.
        gl.GenerateMipmap(TextureTargetHint);
        gl.TexParameter(TextureTargetHint, TextureMinFilterName, LinearMipmapLinear);
        gl.TexParameter(TextureTargetHint, TextureMagFilterName, Linear);
        gl.TexParameter(TextureTargetHint, TextureWrapSName, ClampToEdge);
        gl.TexParameter(TextureTargetHint, TextureWrapTName, ClampToEdge);
        gl.BindTexture(TextureTargetHint, 0);
        // Stores north as maxY because the shader measures v downward from the north edge.
        // Example: minX 100, maxX 300, minY 50, maxY 150 give (100, 150, 200, 100).
        imageBounds = (minX, maxY, Math.Max(maxX - minX, 1e-9), Math.Max(maxY - minY, 1e-9));
    }

    /// <summary>Há imagem georreferenciada drapada.</summary>
    public bool HasImage => imageTexture != 0;

    /// <summary>Troca o campo da água; a textura é refeita no próximo quadro que a mostrar.</summary>
    public void SetWater(TerrainWater? water)
    {
        // Resetting the version and the uploaded flag forces a full rebuild, including the path
        // and phase channels, the next time water is shown.
        this.water = water;
        waterVersion = -1;
        waterUploaded = false;
    }

    public TerrainWater? Water => water;

    // Textura da água em meio-ponto: r = lâmina, g = acumulação, b/a = fase dos traços da corrente.
    private unsafe void UploadWater(TerrainWater water)
    {
        // Requires water.Depth, Path and Distance to hold at least Columns × Rows entries. A size
        // change reallocates the buffer and forces a full upload.
        var count = water.Columns * water.Rows;
        if (waterPixels.Length != count * 4)
        {
            waterPixels = new Half[count * 4];
            waterUploaded = false;
        }
        var pixels = waterPixels;
        if (!waterUploaded)
        {
            // Encoding the phase as cos/sin shifted into 0..1 keeps it continuous where the
            // distance crosses a whole period. The fragment shader recovers it with atan. Example:
            // DashLength 10 and distance 2.5 give phase π/2, so b = 0.5 and a = 1.
            var phaseScale = 2 * Math.PI / Math.Max(water.DashLength, 1e-6);
            // Rows are filled in parallel. Each writes a disjoint slice of the pixel array.
            Parallel.For(0, water.Rows, row =>
            {
                for (var i = row * water.Columns; i < (row + 1) * water.Columns; i++)
                {
                    var phase = water.Distance[i] * phaseScale;
                    pixels[i * 4 + 1] = (Half)water.Path[i];
                    pixels[i * 4 + 2] = (Half)(float)(0.5 + 0.5 * Math.Cos(phase));
                    pixels[i * 4 + 3] = (Half)(float)(0.5 + 0.5 * Math.Sin(phase));
                }
            });
        }
        // The depth channel is refilled on every upload, because Version changes with it while
        // paths and phases are reused.
        var depth = water.Depth;
        Parallel.For(0, water.Rows, row =>
        {
            for (var i = row * water.Columns; i < (row + 1) * water.Columns; i++)
            {
                pixels[i * 4] = (Half)depth[i];
            }
        });
        if (waterTexture == 0) waterTexture = gl.GenTexture();
        gl.BindTexture(TextureTargetHint, waterTexture);
        gl.PixelStore(UnpackAlignmentPName, 1);
        fixed (Half* data = pixels)
        {
            // Once storage of this size exists, only the contents are replaced.
            if (waterUploaded)
            {
                gl.TexSubImage2D(TextureTargetHint, 0, 0, 0, water.Columns, water.Rows, RgbaFormat, HalfFloatType, data);
            }
            else
            {
                gl.TexImage2D(TextureTargetHint, 0, Rgba16F, water.Columns, water.Rows, RgbaFormat, HalfFloatType, data);
                gl.TexParameter(TextureTargetHint, TextureMinFilterName, Linear);
                gl.TexParameter(TextureTargetHint, TextureMagFilterName, Linear);
                gl.TexParameter(TextureTargetHint, TextureWrapSName, ClampToEdge);
                gl.TexParameter(TextureTargetHint, TextureWrapTName, ClampToEdge);
            }
        }
        gl.BindTexture(TextureTargetHint, 0);
        // Marks the texture as current for this Version, so Render skips uploads until the water
        // changes.
        waterUploaded = true;
        waterVersion = water.Version;
    }

    // A classe de drenagem por célula no canal vermelho, sem interpolação.
    private unsafe void UploadClasses(TerrainWater water, byte[] classes)
    {
        // Each upload allocates a fresh RGBA buffer with only red filled. Cells beyond
        // classes.Length stay class 0.
        var count = water.Columns * water.Rows;
        var rgba = new byte[count * 4];
        for (var i = 0; i < count && i < classes.Length; i++)
        {
            rgba[i * 4] = classes[i];
        }
        if (classTexture == 0) classTexture = gl.GenTexture();
        gl.BindTexture(TextureTargetHint, classTexture);
        gl.PixelStore(UnpackAlignmentPName, 1);
        fixed (byte* data = rgba)
        {
            gl.TexImage2D(TextureTargetHint, 0, Rgba8, water.Columns, water.Rows, RgbaFormat, UnsignedByteType, data);
        }
        // Nearest filtering keeps class bytes from being blended. The shader instead takes the
        // largest of four taps half a cell apart.
        gl.TexParameter(TextureTargetHint, TextureMinFilterName, Nearest);
        gl.TexParameter(TextureTargetHint, TextureMagFilterName, Nearest);
        gl.TexParameter(TextureTargetHint, TextureWrapSName, ClampToEdge);
        gl.TexParameter(TextureTargetHint, TextureWrapTName, ClampToEdge);
        gl.BindTexture(TextureTargetHint, 0);
        // Remembering both the version and the array instance lets Render detect either kind of
        // change.
        classVersion = water.ClassVersion;
        uploadedClasses = classes;
    }

    /// <summary>Troca o overlay: sobe os índices; os vértices do quadro atual sobem no desenho. <c>null</c> desliga.</summary>
    public void SetOverlay(TerrainOverlay3D? overlay)
    {
        // Overlay keeps the object even when it has no frames, but a zero index count stops the
        // draw.
        Overlay = overlay;
        if (overlay is null || overlay.Frames.Count == 0)
        {
            overlayIndexCount = 0;
            return;
        }
        if (overlayVao == 0)
        {
            overlayVao = gl.GenVertexArray();
            overlayVertices = gl.GenBuffer();
            overlayIndices = gl.GenBuffer();
        }
        // Binding the index buffer while the VAO is bound records it in the VAO, so the draw only
        // needs BindVertexArray.
        gl.BindVertexArray(overlayVao);
        gl.BindBuffer(IndexBufferTarget, overlayIndices);
        gl.BufferData<uint>(IndexBufferTarget, overlay.Indices, StaticDrawHint);
        overlayIndexCount = overlay.Indices.Length;
        gl.BindVertexArray(0);
        // Forces the vertex data of the current frame to be uploaded on the next Render, since the
        // new overlay may share a frame number with the old.
        overlayFrame = -1;
    }

    /// <summary>As valas: o sólido (estêncil), o interior (taludes e fundo) e a lâmina d'água. <c>null</c> desliga.</summary>
    public void SetDitches(JalteTia.Core.Terrain.DitchMesh? mesh)
    {
        // An empty mesh is stored as null, so Ditches and the counts agree that nothing is drawn.
        Ditches = mesh is not null && !mesh.IsEmpty ? mesh : null;
        var m = Ditches;
        if (m is null)
        {
            ditchVolumeCount = ditchInteriorCount = ditchWaterCount = 0;
            return;
        }
        if (ditchInteriorVao == 0)
        {
            ditchVolumeVao = gl.GenVertexArray();
            ditchVolumeBuffer = gl.GenBuffer();
            ditchInteriorVao = gl.GenVertexArray();
            ditchInteriorBuffer = gl.GenBuffer();
            ditchWaterVao = gl.GenVertexArray();
            ditchWaterBuffer = gl.GenBuffer();
        }
        // Volume holds positions only, three floats per vertex, and feeds the stencil pass.
        gl.BindVertexArray(ditchVolumeVao);
        gl.BindBuffer(ArrayBufferTarget, ditchVolumeBuffer);
        gl.BufferData<float>(ArrayBufferTarget, m.Volume, DynamicDrawHint);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, F32, false, PositionStrideBytes, 0);
        ditchVolumeCount = m.Volume.Length / 3;
        // Interior vertices are ten floats: position, normal and an RGBA color whose alpha the
        // mesh shader reads as depth below the rim.
        gl.BindVertexArray(ditchInteriorVao);
        gl.BindBuffer(ArrayBufferTarget, ditchInteriorBuffer);
        gl.BufferData<float>(ArrayBufferTarget, m.Interior, DynamicDrawHint);
        var stride = 10 * sizeof(float);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, F32, false, stride, 0);                  // posição
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, F32, false, stride, 3 * sizeof(float));  // normal
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 4, F32, false, stride, 6 * sizeof(float));  // cor
        ditchInteriorCount = m.Interior.Length / 10;
        // Water vertices are six floats: position and the flow triple (distance, depth, cross
        // position) read by the flow shader.
        gl.BindVertexArray(ditchWaterVao);
        gl.BindBuffer(ArrayBufferTarget, ditchWaterBuffer);
        gl.BufferData<float>(ArrayBufferTarget, m.Water, DynamicDrawHint);
        stride = 6 * sizeof(float);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, F32, false, stride, 0);                  // posição
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, F32, false, stride, 3 * sizeof(float));  // corrente
        ditchWaterCount = m.Water.Length / 6;
        gl.BindVertexArray(0);
        gl.BindBuffer(ArrayBufferTarget, 0);
    }

    /// <summary>A malha das valas carregada.</summary>
    public JalteTia.Core.Terrain.DitchMesh? Ditches { get; private set; }

    /// <summary>Troca só a lâmina d'água das valas já carregadas.</summary>
    public void SetDitchWater(float[] water)
    {
        // Only replaces the buffer contents. The VAO set up in SetDitches keeps its attribute
        // layout, so the array must still be six floats per vertex.
        if (ditchInteriorVao == 0 || ditchInteriorCount == 0)
        {
            return;
        }
        gl.BindBuffer(ArrayBufferTarget, ditchWaterBuffer);
        gl.BufferData<float>(ArrayBufferTarget, water, DynamicDrawHint);
        gl.BindBuffer(ArrayBufferTarget, 0);
        ditchWaterCount = water.Length / 6;
    }

    /// <summary>Vértices da lâmina d'água das valas.</summary>
    public int DitchWaterVertices => ditchWaterCount;

    /// <summary>As valas em edição (sólido e interior, sem água). <c>null</c> desliga.</summary>
    public void SetMovingDitches(JalteTia.Core.Terrain.DitchMesh? mesh)
    {
        // Same layout as SetDitches for the volume and interior, without a water layer. The
        // buffers are reused between calls.
        if (mesh is null || mesh.IsEmpty)
        {
            movingVolumeCount = movingInteriorCount = 0;
            return;
        }
        if (movingInteriorVao == 0)
        {
            movingVolumeVao = gl.GenVertexArray();
            movingVolumeBuffer = gl.GenBuffer();
            movingInteriorVao = gl.GenVertexArray();
            movingInteriorBuffer = gl.GenBuffer();
        }
        gl.BindVertexArray(movingVolumeVao);
        gl.BindBuffer(ArrayBufferTarget, movingVolumeBuffer);
        gl.BufferData<float>(ArrayBufferTarget, mesh.Volume, DynamicDrawHint);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, F32, false, PositionStrideBytes, 0);
        movingVolumeCount = mesh.Volume.Length / 3;
        gl.BindVertexArray(movingInteriorVao);
        gl.BindBuffer(ArrayBufferTarget, movingInteriorBuffer);
        gl.BufferData<float>(ArrayBufferTarget, mesh.Interior, DynamicDrawHint);
        var stride = 10 * sizeof(float);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, F32, false, stride, 0);                  // posição
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, F32, false, stride, 3 * sizeof(float));  // normal
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 4, F32, false, stride, 6 * sizeof(float));  // cor
        movingInteriorCount = mesh.Interior.Length / 10;
        gl.BindVertexArray(0);
        gl.BindBuffer(ArrayBufferTarget, 0);
    }

    private void DrawDitches(float[] mvp, TerrainLook look, TerrainCamera camera,
                             (float X, float Y, float Z, float W) sun, (float R, float G, float B, float A) fog)
    {
        // Counts, per pixel, how many ditch solids contain the visible terrain point. With depth
        // test Less and culling off, back faces behind the ground add 1 and front faces behind it
        // subtract 1. A point inside a closed solid sees only the back face fail, giving 1. Ground
        // in front of the solid sees both fail, giving 0. Ground behind it sees both pass, giving
        // 0. Color and depth writes are off during this pass.
        var eye = camera.Eye;
        // Os sólidos das valas contam no estêncil onde o terreno está dentro deles (falha de profundidade).
        gl.Enable(StencilTest);
        gl.StencilMask(0xFF);
        gl.ColorMask(false, false, false, false);
        gl.DepthMask(false);
        gl.DepthFunc(Less);
        gl.Disable(CullFace);
        gl.StencilFunc(Always, 0, 0xFF);
        gl.StencilOpSeparate(Back, Keep, IncrWrap, Keep);
        gl.StencilOpSeparate(Front, Keep, DecrWrap, Keep);
        gl.UseProgram(stencilProgram);
        gl.UniformMatrix4(stMvp, mvp);
        gl.Uniform4(stParams, (float)look.Exaggeration, 0f, 0f, 0f);
        if (ditchVolumeCount > 0)
        {
            gl.BindVertexArray(ditchVolumeVao);
            gl.DrawArrays(Triangles, 0, ditchVolumeCount);
        }
        if (movingVolumeCount > 0)
        {
            gl.BindVertexArray(movingVolumeVao);
            gl.DrawArrays(Triangles, 0, movingVolumeCount);
        }
        // Ali a profundidade volta ao fundo, para o interior da vala aparecer através do terreno.
        gl.StencilFunc(NotEqual, 0, 0xFF);
        gl.StencilOpSeparate(FrontAndBack, Keep, Keep, Keep);
        gl.DepthFunc(Always);
        gl.DepthMask(true);
        gl.UseProgram(depthResetProgram);
        gl.BindVertexArray(emptyVao);
        gl.DrawArrays(Triangles, 0, 3);
        gl.ColorMask(true, true, true, true);
        // Lequal lets interior faces that share a depth with the reset background, or with each
        // other, still pass.
        gl.DepthFunc(Lequal);
        gl.UseProgram(meshProgram);
        gl.UniformMatrix4(mMvp, mvp);
        gl.Uniform4(mParams, (float)look.Exaggeration, 0f, 0f, 0f);
        gl.Uniform4(mEye, (float)eye.X, (float)eye.Y, (float)eye.Z, 0f);
        gl.Uniform4(mSun, sun.X, sun.Y, sun.Z, sun.W);
        gl.Uniform4(mFog, fog.R, fog.G, fog.B, fog.A);
        if (ditchInteriorCount > 0)
        {
            gl.BindVertexArray(ditchInteriorVao);
            gl.DrawArrays(Triangles, 0, ditchInteriorCount);
        }
        if (movingInteriorCount > 0)
        {
            gl.BindVertexArray(movingInteriorVao);
            gl.DrawArrays(Triangles, 0, movingInteriorCount);
        }
        if (ditchWaterCount > 0 && ditchInteriorCount > 0)
        {
            // O período dos traços acompanha a distância da câmera, em potências de dois.
            var period = Math.Pow(2, Math.Round(Math.Log2(Math.Max(camera.Distance * 0.035, 0.25))));
            gl.Enable(Blend);
            // Color uses standard alpha blending, while alpha accumulates. Depth writes are off so
            // translucent water does not hide interior faces drawn later in the same pass.
            gl.BlendFuncSeparate(SrcAlpha, OneMinusSrcAlpha, One, OneMinusSrcAlpha);
            gl.DepthMask(false);
            gl.UseProgram(flowProgram);
            gl.UniformMatrix4(fMvp, mvp);
            gl.Uniform4(fParams, (float)look.Exaggeration, 0f, 0f, 0f);
            gl.Uniform4(fEye, (float)eye.X, (float)eye.Y, (float)eye.Z, 0f);
            gl.Uniform4(fSun, sun.X, sun.Y, sun.Z, sun.W);
            gl.Uniform4(fFog, fog.R, fog.G, fog.B, fog.A);
            // Taking the clock modulo 1000 keeps the value small enough for float precision. The
            // 0.6 is the depth at which the water reaches about 63% of its darkest tint.
            gl.Uniform4(fFlow, (float)period, (float)(look.WaterClock % 1000), 0.6f, 0f);
            gl.BindVertexArray(ditchWaterVao);
            gl.DrawArrays(Triangles, 0, ditchWaterCount);
            gl.DepthMask(true);
            gl.Disable(Blend);
        }
        // The stencil values are left as they are; the Clear at the start of the next Render
        // resets them.
        gl.Disable(StencilTest);
        gl.BindVertexArray(0);
    }

    // O que a seleção de LOD sabe de um tile: carregado, vazio e a faixa de cotas.
    private (bool Loaded, bool Empty, float MinZ, float MaxZ) TileState(TileKey key)
    {
        // Passed to TerrainLod.Select as a callback. Empty tiles count as loaded, so they are
        // neither drawn nor requested again.
        if (!tiles.TryGetValue(key, out var tile))
        {
            return (false, false, 0f, 0f);
        }
        return (true, tile.Empty, tile.MinZ, tile.MaxZ);
    }

    // Monta o tile numa thread de fundo; o resultado vai para a caixa de entrada se o campo ainda for o mesmo.
    private void RequestBuild(TileKey key)
    {
        // The field is captured now so the task builds from the field current at request time.
        // TryAdd returns false for a key already pending, which prevents duplicate builds.
        var source = field;
        if (source is null || !pending.TryAdd(key, 0))
        {
            return;
        }
        var stamp = generation;
        var token = lifetime.Token;
        Task.Run(async () =>
        {
            try
            {
                await buildGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // Skips the build entirely if SetField ran while the task waited at the gate.
                    if (stamp == generation)
                    {
                        var built = source.Build(key);
                        // Checked again after building, because the field may have changed during the build.
                        if (stamp == Volatile.Read(ref generation))
                        {
                            inbox.Enqueue(built);
                            // Invoked on the background thread, so a handler that touches UI or GL
                            // must marshal back itself.
                            TileReady?.Invoke();
                        }
                    }
                }
                finally
                {
                    // Released in finally so a failing build does not shrink the number of build
                    // slots.
                    buildGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // On a build failure the key leaves pending so a later frame can request it again.
                // On cancellation it stays.
                pending.TryRemove(key, out _);
            }
        }, token);
    }

    private void Upload(TileData data)
    {
        // The key leaves pending first, whatever happens next, so a key dropped here can be
        // requested again later.
        pending.TryRemove(data.Key, out _);
        if (field is null || tiles.ContainsKey(data.Key))
        {
            return;
        }
        // Empty tiles are still recorded, with no buffers, so the LOD selection treats them as
        // loaded.
        var tile = new GpuTile { Empty = data.Empty, MinZ = data.MinZ, MaxZ = data.MaxZ, LastUsed = frame };
        if (!data.Empty)
        {
            tile.Vao = gl.GenVertexArray();
            tile.Buffer = gl.GenBuffer();
            gl.BindVertexArray(tile.Vao);
            gl.BindBuffer(ArrayBufferTarget, tile.Buffer);
            gl.BufferData<float>(ArrayBufferTarget, data.Vertices, StaticDrawHint);
            gl.EnableVertexAttribArray(0);
            // Six floats per vertex: position in location 0 and the aux triple (slope x, slope y,
            // flag) in location 1.
            gl.VertexAttribPointer(0, 3, F32, false, 6 * sizeof(float), 0);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribPointer(1, 3, F32, false, 6 * sizeof(float), 3 * sizeof(float));
            // Binding the shared index buffer while this VAO is bound stores it in the VAO, and
            // DrawElements reads it from there.
            gl.BindBuffer(IndexBufferTarget, indexBuffer);
            gl.BindVertexArray(0);
        }
        tiles[data.Key] = tile;
    }

    private void Release(GpuTile tile)
    {
        // Only tiles that got a buffer in Upload have GPU objects; empty tiles have a zero buffer
        // and are skipped.
        if (tile.Buffer != 0)
        {
            gl.DeleteBuffer(tile.Buffer);
            gl.DeleteVertexArray(tile.Vao);
        }
    }

    // Acima do limite, descarta os tiles há mais tempo sem uso (nunca a raiz nem os do quadro atual).
    private void Evict()
    {
        // Nothing is freed until the count exceeds the limit.
        if (tiles.Count <= MaxLoadedTiles)
        {
            return;
        }
        var source = field;
        if (source is null)
        {
            return;
        }
        // The root is kept as the coarsest fallback. Tiles drawn in the current frame have
        // LastUsed == frame and are excluded. Example: 400 loaded tiles remove the 16 oldest. When
        // fewer tiles qualify, the count can stay above the limit.
        var stale = tiles
            .Where(p => p.Key != source.Root && p.Value.LastUsed < frame)
            .OrderBy(p => p.Value.LastUsed)
            .Take(tiles.Count - MaxLoadedTiles)
            .ToList();
        foreach (var (key, tile) in stale)
        {
            Release(tile);
            tiles.Remove(key);
        }
    }

    /// <summary>Desenha um quadro: céu, tiles selecionados, valas e overlay.</summary>
    public void Render(TerrainCamera camera, int width, int height)
    {
        // Order matters: clear, sky, tile uploads, LOD selection, terrain, ditches, overlay, then
        // eviction after drawing so this frame's tiles are protected.
        frame++;
        var look = Look;
        gl.Viewport(0, 0, width, height);
        gl.Disable(Blend);
        gl.Disable(DepthTest);
        gl.DepthMask(true);
        gl.Disable(StencilTest);
        gl.StencilMask(0xFF);
        gl.ClearStencil(0);
        gl.ClearColor(look.Background.Item1, look.Background.Item2, look.Background.Item3, 1f);
        // Clears color, depth and stencil together. The stencil must start at zero for the ditch
        // counting.
        gl.Clear(ClearAllBits);
        var horizon = (R: 0.8f, G: 0.86f, B: 0.92f);
        if (look.SkyAndFog)
        {
            // A altura do horizonte na tela segue a elevação da câmera.
            var horizonHeight = camera.IsOrthographic
                ? 1.2
                : 0.5 + Math.Tan(camera.Elevation * Math.PI / 180) / (2 * Math.Tan(camera.FieldOfView * Math.PI / 360));
            gl.UseProgram(skyProgram);
            gl.Uniform4(sTop, 0.36f, 0.56f, 0.82f, 1f);
            gl.Uniform4(sBottom, 0.55f, 0.6f, 0.62f, 1f);
            gl.Uniform4(sHorizon, (float)Math.Clamp(horizonHeight, -0.2, 1.2), horizon.R, horizon.G, horizon.B);
            gl.BindVertexArray(emptyVao);
            gl.DrawArrays(Triangles, 0, 3);
        }
        var heights = field;
        if (heights is null)
        {
            // Without a field only the background and sky are drawn, and the statistics are reset.
            gl.BindVertexArray(0);
            LastFrame = default;
            return;
        }
        // Caps the GPU uploads per frame. Remaining tiles wait in the inbox for later frames.
        for (var uploads = 0; uploads < UploadsPerFrame && inbox.TryDequeue(out var data); uploads++)
        {
            Upload(data);
        }
        var selection = TerrainLod.Select(heights, camera, width, height, look.Exaggeration, TileState, 64);
        foreach (var key in selection.Request)
        {
            RequestBuild(key);
        }
        // The far plane covers the field radius, the exaggerated relief and the distance of the
        // target from the origin.
        var relief = (heights.MaxZ - heights.MinZ) * look.Exaggeration;
        var far = heights.Radius + relief + camera.Target.Length;
        var mvp = TerrainCamera.ToFloat(camera.ViewProjection((double)width / Math.Max(1, height), far));
        var eye = camera.Eye;
        gl.Enable(DepthTest);
        gl.DepthFunc(Lequal);
        gl.UseProgram(program);
        gl.UniformMatrix4(uMvp, mvp);
        var draped = look.Draped && imageTexture != 0;
        // uParams.y tells the shader to sample the draped image instead of the height ramp. It is
        // set only when an image texture exists.
        gl.Uniform4(uParams, (float)look.Exaggeration, draped ? 1f : 0f, 0f, 0f);
        gl.Uniform4(uEye, (float)eye.X, (float)eye.Y, (float)eye.Z, 0f);
        // Azimuth is measured from +Y toward +X. Example: azimuth 90°, altitude 0° gives (1, 0,
        // 0); altitude 90° gives (0, 0, 1). W carries the ambient term.
        var azimuth = look.SunAzimuth * Math.PI / 180;
        var altitude = look.SunAltitude * Math.PI / 180;
        (float X, float Y, float Z, float W) sun = (
            (float)(Math.Sin(azimuth) * Math.Cos(altitude)),
            (float)(Math.Cos(azimuth) * Math.Cos(altitude)),
            (float)Math.Sin(altitude),
            (float)look.Ambient);
        gl.Uniform4(uSun, sun.X, sun.Y, sun.Z, sun.W);
        // uRange.y is the relief used for the color ramp. uRange.z is BaseZ modulo the major
        // interval, which keeps the lines on absolute elevations. Example: BaseZ 1234.5, interval
        // 1, every 5 gives 4.5; a vertex at 0.5 then has zAbs 5, a major line at 1235.
        gl.Uniform4(uRange, 0f, (float)(heights.MaxZ - heights.MinZ),
            (float)FloorMod(heights.BaseZ, Math.Max(look.ContourInterval * Math.Max(1, look.ContourMajorEvery), 1e-9)), 0f);
        // The image bounds are taken relative to the field center, with inverse sizes so the
        // shader only multiplies. v grows southward from the north edge.
        gl.Uniform4(uUv, (float)(imageBounds.West - heights.CenterX), (float)(imageBounds.North - heights.CenterY),
            (float)(1 / Math.Max(imageBounds.Width, 1e-9)), (float)(1 / Math.Max(imageBounds.Height, 1e-9)));
        gl.Uniform4(uContour, (float)look.ContourInterval, Math.Max(1, look.ContourMajorEvery), 1f, 0f);
        (float R, float G, float B, float A) fog = (horizon.R, horizon.G, horizon.B,
            look.SkyAndFog && !camera.IsOrthographic ? (float)(0.35 / Math.Max(heights.Radius * 4, camera.Distance * 3)) : 0f);
        gl.Uniform4(uFog, fog.R, fog.G, fog.B, fog.A);
        if (draped)
        {
            gl.ActiveTexture(Texture0);
            gl.BindTexture(TextureTargetHint, imageTexture);
            gl.Uniform1(uImage, 0);
        }
        var currentWater = water;
        var rain = currentWater is not null && look.ShowRainWater;
        var paths = currentWater is not null && look.ShowWaterPaths;
        // Uploads only when rain or paths are shown and the texture is stale or missing.
        if (currentWater is not null && (rain || paths) && (waterVersion != currentWater.Version || !waterUploaded))
        {
            UploadWater(currentWater);
            gl.UseProgram(program);
        }
        // The level is taken relative to BaseZ like the vertices. Without a level, -1e30 makes
        // every depth term 0.
        var level = look.WaterLevel is { } waterLevel ? (float)(waterLevel - heights.BaseZ) : -1e30f;
        // Without water data the depth scale falls back to 3% of the relief, but never less than
        // 0.2.
        var deepDepth = currentWater?.DeepDepth ?? Math.Max((heights.MaxZ - heights.MinZ) * 0.03, 0.2);
        gl.Uniform4(uWaterParams, rain ? 1f : 0f, level, paths ? (float)(look.WaterClock % 1000) : 0f, paths ? 1f : 0f);
        // The wet threshold is 0.2% of the depth scale, at least 0.0015. Example: a depth scale of
        // 1 makes water fade in between 0.002 and 0.012 of depth.
        gl.Uniform4(uWaterLook, (float)Math.Max(deepDepth * 0.002, 0.0015), (float)deepDepth, 0f, 0f);
        if (currentWater is not null && waterTexture != 0 && (rain || paths))
        {
            var sizeX = currentWater.Columns * currentWater.Cell;
            var sizeY = currentWater.Rows * currentWater.Cell;
            // Maps world positions relative to the field center into 0..1 texture coordinates over
            // the water grid.
            gl.Uniform4(uWaterBox, (float)(currentWater.MinX - heights.CenterX), (float)(currentWater.MinY - heights.CenterY),
                (float)(1 / sizeX), (float)(1 / sizeY));
            gl.ActiveTexture(Texture1);
            gl.BindTexture(TextureTargetHint, waterTexture);
            gl.Uniform1(uWater, 1);
            gl.ActiveTexture(Texture0);
        }
        else
        {
            gl.Uniform1(uWater, 1);
        }
        var classes = currentWater?.Classes;
        // The drainage study is shown only together with rain water, since the shader reads the
        // class only where wet > 0.
        var study = classes is not null && look.ShowStudy && rain;
        // Re-uploads when the class version changes or a different class array instance is
        // present.
        if (study && (classVersion != currentWater!.ClassVersion || uploadedClasses != classes))
        {
            UploadClasses(currentWater, classes!);
            gl.UseProgram(program);
        }
        gl.Uniform4(uStudy, study && classTexture != 0 ? 1f : 0f, 0f, 0f, 0f);
        gl.ActiveTexture(Texture2);
        // With the study off, unit 2 is unbound, and uStudy.x = 0 keeps the shader from reading
        // it.
        gl.BindTexture(TextureTargetHint, study ? classTexture : 0);
        gl.Uniform1(uClass, 2);
        gl.ActiveTexture(Texture0);
        var drawn = 0;
        // Keys not yet loaded, and empty tiles, are skipped. LastUsed is set only for tiles
        // actually drawn.
        foreach (var key in selection.Draw)
        {
            if (tiles.TryGetValue(key, out var tile) && !tile.Empty)
            {
                tile.LastUsed = frame;
                gl.BindVertexArray(tile.Vao);
                gl.DrawElements(Triangles, TileIndexCount, UnsignedInt, 0);
                drawn++;
            }
        }
        // Ditches are drawn only when a solid and an interior both exist for the fixed or the
        // moving set, because the interior depends on the stencil from the solid.
        if ((ditchInteriorCount > 0 && ditchVolumeCount > 0) || (movingInteriorCount > 0 && movingVolumeCount > 0))
        {
            DrawDitches(mvp, look, camera, sun, fog);
            gl.DepthFunc(Lequal);
        }
        var overlay = Overlay;
        if (overlay is not null && overlayIndexCount > 0)
        {
            // A frame index out of range is clamped. Vertex data is re-uploaded only when the
            // index differs from the one uploaded last.
            var index = Math.Clamp(overlay.Frame, 0, overlay.Frames.Count - 1);
            gl.BindVertexArray(overlayVao);
            if (index != overlayFrame)
            {
                gl.BindBuffer(ArrayBufferTarget, overlayVertices);
                gl.BufferData<float>(ArrayBufferTarget, overlay.Frames[index], DynamicDrawHint);
                gl.EnableVertexAttribArray(0);
                // Seven floats per overlay vertex: position, then RGBA color.
                gl.VertexAttribPointer(0, 3, F32, false, 7 * sizeof(float), 0);                  // posição
                gl.EnableVertexAttribArray(1);
                gl.VertexAttribPointer(1, 4, F32, false, 7 * sizeof(float), 3 * sizeof(float));  // cor
                overlayFrame = index;
            }
            gl.Enable(Blend);
            gl.BlendFuncSeparate(SrcAlpha, OneMinusSrcAlpha, One, OneMinusSrcAlpha);
            gl.DepthMask(false);
            gl.UseProgram(overlayProgram);
            gl.UniformMatrix4(oMvp, mvp);
            gl.Uniform4(oParams, (float)look.Exaggeration, 0f, 0f, 0f);
            gl.DrawElements(Triangles, overlayIndexCount, UnsignedInt, 0);
            gl.DepthMask(true);
            gl.Disable(Blend);
        }
        gl.BindVertexArray(0);
        gl.Disable(DepthTest);
        // Runs after drawing so the tiles used in this frame already carry the current frame
        // number.
        Evict();
        // The pending figure counts both builds in progress and tiles waiting in the inbox.
        LastFrame = new TerrainFrameStats(drawn, drawn * TileTriangleCount, pending.Count + inbox.Count, tiles.Count, selection.CellPixels);
    }

    private static double FloorMod(double value, double period)
    {
        // Unlike %, the result lies in [0, period) for a positive period, even for a negative
        // value. Example: FloorMod(-3, 5) = -3 - (-1·5) = 2.
        return value - Math.Floor(value / period) * period;
    }

    public void Dispose()
    {
        // Cancelling first stops tasks still waiting for a build slot before the GPU objects are
        // deleted.
        lifetime.Cancel();
        foreach (var tile in tiles.Values) Release(tile);
        tiles.Clear();
        gl.DeleteBuffer(indexBuffer);
        gl.DeleteVertexArray(emptyVao);
        // Each group of optional objects is deleted only if it was created, tested by its marker
        // VAO.
        if (overlayVao != 0)
        {
            gl.DeleteBuffer(overlayVertices);
            gl.DeleteBuffer(overlayIndices);
            gl.DeleteVertexArray(overlayVao);
        }
        if (ditchInteriorVao != 0)
        {
            gl.DeleteBuffer(ditchVolumeBuffer);
            gl.DeleteBuffer(ditchInteriorBuffer);
            gl.DeleteBuffer(ditchWaterBuffer);
            gl.DeleteVertexArray(ditchVolumeVao);
            gl.DeleteVertexArray(ditchInteriorVao);
            gl.DeleteVertexArray(ditchWaterVao);
        }
        if (movingInteriorVao != 0)
        {
            gl.DeleteBuffer(movingVolumeBuffer);
            gl.DeleteBuffer(movingInteriorBuffer);
            gl.DeleteVertexArray(movingVolumeVao);
            gl.DeleteVertexArray(movingInteriorVao);
        }
        gl.DeleteProgram(stencilProgram);
        gl.DeleteProgram(depthResetProgram);
        gl.DeleteProgram(meshProgram);
        gl.DeleteProgram(flowProgram);
        if (imageTexture != 0) gl.DeleteTexture(imageTexture);
        if (waterTexture != 0) gl.DeleteTexture(waterTexture);
        if (classTexture != 0) gl.DeleteTexture(classTexture);
        gl.DeleteProgram(program);
        gl.DeleteProgram(skyProgram);
        gl.DeleteProgram(overlayProgram);
    }

    /// <summary>
    /// GPU state of one loaded tile. Vao and Buffer stay 0 for empty tiles. MinZ and MaxZ are
    /// reported to the LOD selection, and LastUsed holds the last frame that drew the tile.
    /// </summary>
    private sealed class GpuTile
    {
        public uint Vao;
        public uint Buffer;
        public float MinZ;
        public float MaxZ;
        public bool Empty;
        public long LastUsed;
    }
}
