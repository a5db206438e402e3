/*
 * Carries a decoded image's width and height together with its pixel bytes.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace JalteTia.Core.Raster;

public sealed record DecodedJpeg(int Width, int Height, byte[] Rgba);
