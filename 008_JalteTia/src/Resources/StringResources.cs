/*
 * Holds 106 UTF-8 strings packed end to end in one byte array, stored masked and unmasked in place
 * once by the static constructor. Each numbered getter returns one string: it reads its slot in
 * CachedStrings and, only while that slot is null, calls Decode with its own fixed index, byte
 * offset and byte count. Decode converts that byte range and stores the result in the slot. The
 * runtime runs the static constructor before the first getter call, so getters only ever see
 * unmasked bytes. The ranges are contiguous, each offset being the previous offset plus the
 * previous count.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Compression;
namespace Resources;
/// <summary>
/// The layout and character-set settings bear only on how instances are laid out or marshalled, and
/// every member of this class is static.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringResources
{
  /// <summary>
  /// Holds the masked bytes until the static constructor rewrites them in place; after that it
  /// holds the plain UTF-8 bytes that Decode reads. Both fields are first set to null by their
  /// initializers, which run before the constructor body that replaces them.
  /// </summary>
  internal static byte[] EncodedBytes = null;
  /// <summary>
  /// One slot per getter, indexed 0 to 105; a null slot means that string has not been decoded yet,
  /// and Decode fills it so later calls skip the conversion.
  /// </summary>
  internal static string[] CachedStrings = null;
  static StringResources()
  {
    // The size must cover every getter index; a getter with index 106 or more would throw
    // IndexOutOfRangeException on its cache read, before any decoding.
    CachedStrings = new string[106];
    EncodedBytes = new byte[] {255, 198, 202, 219, 203, 195, 192, 204, 225, 194, 196, 143, 231, 212, 215, 204, 201, 207, 221, 215, 202, 218, 146, 232, 223, 209, 194, 212, 218, 219, 213, 246, 235, 239, 233, 250, 253, 230, 255, 249, 231, 237, 244, 228, 239, 233, 247, 241, 251, 245, 251, 240, 255, 236, 178, 247, 225, 252, 254, 191, 226, 250, 228, 191, 196, 129, 155, 134, 128, 197, 194, 135, 145, 140, 142, 207, 146, 138, 148, 168, 153, 139, 186, 139, 151, 155, 155, 152, 187, 157, 131, 133, 151, 153, 151, 144, 131, 165, 174, 166, 238, 180, 236, 157, 176, 172, 163, 164, 181, 180, 141, 161, 250, 230, 248, 245, 254, 143, 181, 173, 183, 243, 237, 241, 250, 247, 144, 167, 75, 92, 65, 71, 73, 15, 17, 13, 14, 3, 115, 85, 71, 85, 80, 64, 94, 110, 76, 90, 30, 2, 28, 15, 2, 1, 5, 28, 6, 1, 25, 4, 50, 98, 108, 103, 111, 98, 105, 121, 107, 119, 108, 100, 98, 98, 119, 102, 104, 114, 104, 109, 119, 112, 114, 116, 124, 99, 101, 101, 69, 116, 124, 112, 7, 10, 9, 7, 0, 0, 24, 12, 22, 10, 15, 15, 21, 21, 1, 4, 30, 52, 22, 21, 7, 55, 21, 19, 6, 28, 0, 20, 24, 32, 27, 7, 38, 47, 0, 32, 32, 59, 41, 63, 48, 44, 50, 34, 41, 35, 33, 40, 63, 40, 43, 56, 57, 58, 31, 50, 60, 54, 40, 146, 245, 56, 116, 48, 196, 200, 205, 219, 220, 206, 200, 204, 140, 236, 128, 244, 203, 197, 214, 192, 214, 215, 217, 153, 253, 254, 248, 157, 212, 214, 211, 217, 217, 194, 148, 218, 255, 171, 236, 236, 253, 227, 229, 234, 237, 246, 160, 238, 166, 198, 247, 246, 243, 232, 236, 252, 240, 235, 249, 189, 219, 210, 176, 245, 227, 229, 245, 251, 158, 142, 200, 136, 206, 128, 156, 136, 144, 130, 35, 70, 37, 68, 139, 203, 144, 136, 151, 151, 140, 143, 159, 207, 220, 195, 130, 148, 133, 130, 152, 129, 169, 164, 166, 189, 171, 161, 184, 185, 187, 179, 165, 181, 163, 191, 176, 172, 169, 158, 170, 171, 177, 173, 177, 184, 166, 187, 191, 181, 230, 249, 229, 251, 26, 6, 5, 64, 64, 92, 88, 76, 76, 64, 69, 12, 11, 78, 74, 86, 78, 90, 86, 90, 91, 76, 17, 91, 93, 95, 84, 84, 68, 26, 25, 67, 111, 121, 123, 96, 97, 97, 6, 86, 114, 108, 110, 117, 99, 90, 36, 85, 127, 117, 124, 112, 112, 120, 95, 113, 123, 118, 126, 101, 95, 115, 52, 40, 74, 71, 72, 36, 11, 27, 4, 2, 6, 67, 93, 65, 74, 71, 51, 4, 19, 15, 29, 11, 94, 66, 92, 13, 27, 23, 20, 20, 5, 18, 26, 29, 37, 42, 42, 44, 60, 59, 45, 18, 39, 46, 36, 37, 105, 10, 9, 106, 35, 34, 33, 32, 126, 23, 20, 103, 63, 62, 51, 62, 56, 50, 55, 33, 203, 207, 201, 217, 207, 221, 205, 192, 209, 207, 201, 210, 210, 248, 205, 203, 201, 207, 217, 215, 221, 218, 207, 206, 215, 223, 213, 210, 194, 232, 221, 219, 249, 255, 233, 231, 237, 234, 237, 255, 229, 246, 237, 228, 232, 243, 247, 203, 89, 56, 247, 185, 246, 92, 61, 189, 199, 254, 242, 227, 243, 251, 248, 244, 202, 168, 169, 173, 206, 140, 131, 128, 194, 140, 192, 160, 149, 148, 141, 150, 142, 158, 150, 141, 155, 223, 181, 188, 210, 157, 159, 209, 134, 133, 155, 150, 175, 184, 187, 166, 238, 225, 236, 152, 177, 166, 224, 173, 175, 180, 176, 154, 179, 181, 171, 173, 191, 177, 191, 184, 161, 253, 158, 18, 117, 184, 244, 179, 69, 66, 8, 89, 65, 92, 95, 238, 143, 85, 69, 77, 6, 68, 75, 75, 95, 88, 76, 88, 76, 31, 93, 82, 18, 67, 66, 94, 85, 82, 71, 70, 101, 43, 38, 74, 97, 97, 105, 110, 118, 98, 100, 110, 38, 102, 107, 37, 79, 118, 122, 107, 123, 115, 112, 124, 50, 80, 81, 85, 54, 63, 100, 103, 5, 8, 13, 26, 29, 0, 76, 65, 66, 7, 5, 18, 3, 9, 12, 10, 90, 82, 86, 23, 17, 11, 21, 27, 27, 16, 17, 5, 31, 24, 26, 6, 101, 63, 39, 38, 34, 60, 99, 33, 43, 48, 52, 30, 37, 47, 37, 43, 61, 62, 60, 45, 49, 48, 48, 46, 125, 48, 49, 61, 58, 24, 116, 0, 199, 201, 218, 204, 194, 195, 205, 141, 225, 226, 228, 129, 200, 100, 7, 202, 154, 222, 203, 205, 125, 30, 156, 220, 208, 214, 194, 197, 217, 151, 156, 218, 255, 171, 231, 169, 207, 252, 255, 228, 241, 247, 229, 239, 242, 226, 164, 204, 219, 187, 253, 234, 234, 92, 61, 189, 246, 246, 227, 253, 255, 240, 245, 241, 133, 203, 134, 140, 130, 138, 197, 195, 194, 162, 130, 147, 135, 199, 139, 197, 175, 150, 154, 139, 155, 147, 144, 156, 210, 176, 177, 181, 214, 146, 212, 129, 175, 165, 188, 172, 238, 171, 169, 237, 172, 172, 182, 174, 232, 129, 165, 169, 178, 186, 248, 184, 177, 255, 191, 178, 188, 182, 179, 165, 183, 165, 244, 180, 69, 11, 88, 91, 65, 76, 73, 94, 81, 76, 0, 27, 6, 78, 74, 76, 78, 82, 89, 85, 87, 69, 89, 77, 64, 92, 68, 94, 85, 88, 88, 99, 111, 121, 123, 96, 97, 97, 111, 108, 114, 98, 98, 104, 106, 110, 112, 108, 127, 104, 123, 117, 119, 122, 114, 105, 91, 125, 118, 126, 67, 122, 118, 103, 15, 7, 4, 8, 45, 14, 8, 67, 47, 0, 16, 35, 20, 14, 0, 2, 31, 13, 29, 11, 13, 22, 19, 19, 28, 28, 4, 24, 16, 30, 23, 20, 62, 34, 39, 39, 61, 96, 37, 35, 43, 55, 41, 32, 42, 46, 62, 32, 62, 24, 55, 55, 59, 60, 40, 60, 54, 60, 112, 48, 57, 119, 36, 39, 197, 200, 205, 218, 221, 192, 140, 236, 130, 192, 207, 207, 195, 223, 103, 6, 213, 155, 219, 214, 211, 159, 211, 157, 231, 222, 210, 195, 211, 219, 216, 212, 170, 200, 201, 205, 174, 236, 237, 228, 247, 173, 160, 213, 227, 233, 240, 224, 186, 255, 253, 185, 240, 240, 234, 242, 188, 227, 249, 255, 241, 227, 251, 250, 134, 152, 199, 133, 135, 156, 152, 153, 141, 140, 140, 146, 138, 142, 151, 145, 185, 147, 153, 151, 153, 154, 152, 142, 151, 129, 134, 148, 132, 190, 154, 147, 165, 190, 165, 171, 188, 170, 160, 161, 163, 238, 163, 160, 162, 146, 169, 167, 168, 190, 180, 181, 191, 255, 159, 156, 150, 186, 190, 162, 162, 165, 161, 182, 94, 66, 71, 71, 93, 105, 73, 95, 80, 66, 77, 68, 72, 83, 69, 86, 26, 95, 87, 25, 107, 82, 94, 79, 87, 95, 92, 80, 22, 116, 117, 113, 42, 35, 75, 72, 74, 47, 62, 73, 43, 45, 32, 82, 99, 39, 108, 106, 111, 109, 125, 107, 62, 114, 125, 116, 97, 51, 116, 116, 54, 98, 121, 53, 63, 6, 10, 27, 11, 3, 0, 12, 66, 2, 2, 4, 20, 19, 11, 73, 90, 14, 11, 28, 94, 19, 21, 14, 6, 44, 25, 31, 5, 3, 21, 27, 41, 46, 59, 105, 43, 111, 63, 40, 46, 38, 35, 53, 25, 46, 42, 54, 46, 58, 54, 58, 59, 113, 50, 50, 38, 58, 54, 56, 53, 54, 32, 60, 197, 197, 219, 134, 192, 192, 216, 196, 196, 202, 195, 192, 210, 206, 203, 203, 201, 148, 219, 216, 208, 220, 217, 209, 222, 214, 212, 195, 211, 198, 193, 208, 249, 255, 193, 237, 195, 76, 37, 249, 237, 231, 239, 161, 166, 238, 234, 225, 243, 232, 232, 246, 240, 92, 49, 235, 247, 255, 176, 226, 243, 250, 180, 224, 135, 138, 200, 128, 128, 156, 152, 46, 64, 141, 131, 136, 135, 199, 128, 138, 218, 174, 149, 155, 140, 154, 144, 145, 147, 211, 179, 176, 178, 217, 184, 156, 185, 191, 169, 187, 238, 166, 162, 190, 182, 0, 98, 175, 165, 174, 165, 182, 250, 191, 183, 249, 139, 178, 190, 175, 183, 191, 188, 176, 246, 148, 149, 145, 102, 66, 91, 93, 79, 15, 67, 94, 2, 118, 77, 67, 84, 66, 72, 73, 91, 27, 123, 120, 122, 31, 93, 95, 87, 65, 68, 94, 69, 23, 87, 90, 103, 43, 103, 41, 79, 124, 127, 100, 113, 119, 101, 111, 114, 98, 36, 76, 91, 59, 116, 112, 121, 126, 120, 114, 50, 59, 96, 99, 121, 116, 113, 102, 25, 4, 72, 12, 78, 11, 9, 30, 7, 13, 8, 14, 79, 71, 1, 69, 11, 14, 25, 21, 94, 26, 15, 9, 177, 210, 80, 18, 25, 25, 17, 22, 62, 42, 44, 38, 96, 32, 46, 39, 39, 32, 52, 49, 52, 40, 52, 32, 40, 47, 49, 60, 45, 26, 47, 62, 61, 63, 56, 52, 36, 119, 61, 59, 217, 223, 107, 11, 192, 204, 197, 204, 130, 199, 207, 129, 243, 202, 198, 215, 223, 215, 212, 216, 158, 252, 253, 249, 241, 220, 222, 212, 213, 195, 213, 149, 235, 248, 168, 239, 235, 253, 254, 236, 239, 230, 238, 245, 231, 244, 164, 228, 186, 244, 237, 237, 236, 254, 188, 244, 252, 224, 228, 82, 52, 249, 247, 252, 139, 203, 140, 134, 206, 186, 129, 143, 144, 134, 140, 141, 135, 199, 167, 164, 190, 219, 153, 155, 155, 141, 136, 156, 210, 219, 133, 130, 147, 215, 155, 213, 186, 162, 172, 233, 170, 170, 236, 161, 171, 176, 180, 158, 175, 169, 183, 177, 187, 181, 187, 188, 173, 246, 242, 180, 188, 167, 181, 182, 179, 165, 132, 167, 69, 72, 77, 90, 93, 64, 12, 73, 67, 3, 73, 79, 85, 83, 231, 135, 84, 88, 81, 88, 16, 77, 89, 76, 71, 90, 66, 84, 82, 101, 81, 70, 122, 100, 123, 125, 111, 47, 126, 104, 97, 118, 115, 96, 98, 102, 62, 37, 74, 105, 119, 122, 123, 108, 111, 114, 50, 51, 116, 116, 101, 116, 123, 123, 15, 8, 28, 6, 27, 65, 38, 62, 45, 45, 64, 8, 8, 17, 167, 196, 22, 18, 28, 22, 80, 50, 25, 19, 1, 18, 23, 20, 27, 87, 6, 16, 41, 62, 59, 40, 42, 46, 118, 109, 18, 38, 36, 40, 34, 40, 100, 44, 52, 45, 155, 248, 50, 54, 56, 50, 124};
    // Unmasks every byte once, in place. The mask for a position is that position XOR 170, cut to
    // its low eight bits: position 1 uses 171, position 2 uses 168, and position 256 gives 426,
    // which cuts back to 170, so the mask repeats every 256 bytes. Because XOR undoes itself, a
    // second pass would restore the masked bytes; a static constructor runs only once per type, so
    // this cannot happen.
    for (int index = 0; index < EncodedBytes.Length; ++index)
    {
      // buffer is only another reference to the same array, so the write below changes
      // EncodedBytes itself.
      byte[] buffer = EncodedBytes;
      // The XOR is computed as a uint and then narrowed to byte; in the default unchecked context
      // the narrowing keeps the low eight bits and drops whatever high bits the index contributed.
      buffer[index] = (byte)(buffer[index] ^ (uint)((uint)index ^ 170U));
    }
  }
  /// <summary>
  /// Converts count bytes starting at offset into a string with UTF-8, stores it in slot index and
  /// returns it. Count is a byte count, not a character count, so a character that takes several
  /// UTF-8 bytes leaves the string shorter than count. Offset plus count must stay within
  /// EncodedBytes, or GetString throws ArgumentOutOfRangeException.
  /// </summary>
  private static string Decode(int index, int offset, int count)
  {
    // Encoding.UTF8 replaces invalid byte sequences with the replacement character instead of
    // throwing, so a malformed range still yields a string.
    string text = System.Text.Encoding.UTF8.GetString(StringResources.EncodedBytes, offset, count);
    // Storing the result is what lets the ?? in each getter skip Decode on later calls; GetString
    // never returns null, so a filled slot stays filled. Two threads that reach an empty slot
    // together each decode the same bytes and store equal text.
    StringResources.CachedStrings[index] = text;
    return text;
  }
  public static string GetString0()
  {
    // Every getter has this shape: a filled slot is returned as is, and an empty one is filled by
    // Decode with a fixed index, offset and byte count. Here the range is offset 0 with count 23,
    // bytes 0 through 22, so the next string starts at byte 23.
    return StringResources.CachedStrings[0] ?? StringResources.Decode(0, 0, 23);
  }
  public static string GetString1()
  {
    // Offset 23 equals the previous offset 0 plus its count of 23. This chaining holds for every
    // getter through index 105, so changing one count means shifting every later offset by the
    // same amount.
    return StringResources.CachedStrings[1] ?? StringResources.Decode(1, 23, 11);
  }
  public static string GetString2()
  {
    return StringResources.CachedStrings[2] ?? StringResources.Decode(2, 34, 10);
  }
  public static string GetString3()
  {
    return StringResources.CachedStrings[3] ?? StringResources.Decode(3, 44, 10);
  }
  public static string GetString4()
  {
    return StringResources.CachedStrings[4] ?? StringResources.Decode(4, 54, 5);
  }
  public static string GetString5()
  {
    return StringResources.CachedStrings[5] ?? StringResources.Decode(5, 59, 4);
  }
  public static string GetString6()
  {
    return StringResources.CachedStrings[6] ?? StringResources.Decode(6, 63, 6);
  }
  public static string GetString7()
  {
    return StringResources.CachedStrings[7] ?? StringResources.Decode(7, 69, 10);
  }
  public static string GetString8()
  {
    return StringResources.CachedStrings[8] ?? StringResources.Decode(8, 79, 9);
  }
  public static string GetString9()
  {
    return StringResources.CachedStrings[9] ?? StringResources.Decode(9, 88, 12);
  }
  public static string GetString10()
  {
    // Offset 100 is 88 plus the 12 bytes read by GetString9, and this 3-byte range ends at 102,
    // which is why GetString11 starts at 103.
    return StringResources.CachedStrings[10] ?? StringResources.Decode(10, 100, 3);
  }
  public static string GetString11()
  {
    return StringResources.CachedStrings[11] ?? StringResources.Decode(11, 103, 12);
  }
  public static string GetString12()
  {
    return StringResources.CachedStrings[12] ?? StringResources.Decode(12, 115, 9);
  }
  public static string GetString13()
  {
    return StringResources.CachedStrings[13] ?? StringResources.Decode(13, 124, 12);
  }
  public static string GetString14()
  {
    return StringResources.CachedStrings[14] ?? StringResources.Decode(14, 136, 15);
  }
  public static string GetString15()
  {
    return StringResources.CachedStrings[15] ?? StringResources.Decode(15, 151, 10);
  }
  public static string GetString16()
  {
    // A 2-byte range, bytes 161 and 162; because counts are in UTF-8 bytes, this can decode to two
    // one-byte characters or to one two-byte character.
    return StringResources.CachedStrings[16] ?? StringResources.Decode(16, 161, 2);
  }
  public static string GetString17()
  {
    return StringResources.CachedStrings[17] ?? StringResources.Decode(17, 163, 4);
  }
  public static string GetString18()
  {
    return StringResources.CachedStrings[18] ?? StringResources.Decode(18, 167, 5);
  }
  public static string GetString19()
  {
    return StringResources.CachedStrings[19] ?? StringResources.Decode(19, 172, 11);
  }
  public static string GetString20()
  {
    return StringResources.CachedStrings[20] ?? StringResources.Decode(20, 183, 11);
  }
  public static string GetString21()
  {
    // GetString19 through GetString21 each read 11 bytes, at 172, 183 and 194, so this range ends
    // at 204.
    return StringResources.CachedStrings[21] ?? StringResources.Decode(21, 194, 11);
  }
  public static string GetString22()
  {
    return StringResources.CachedStrings[22] ?? StringResources.Decode(22, 205, 12);
  }
  public static string GetString23()
  {
    return StringResources.CachedStrings[23] ?? StringResources.Decode(23, 217, 13);
  }
  public static string GetString24()
  {
    return StringResources.CachedStrings[24] ?? StringResources.Decode(24, 230, 5);
  }
  public static string GetString25()
  {
    return StringResources.CachedStrings[25] ?? StringResources.Decode(25, 235, 4);
  }
  public static string GetString26()
  {
    return StringResources.CachedStrings[26] ?? StringResources.Decode(26, 239, 7);
  }
  public static string GetString27()
  {
    return StringResources.CachedStrings[27] ?? StringResources.Decode(27, 246, 19);
  }
  public static string GetString28()
  {
    // Range 265 through 335, 71 bytes, the largest count up to this point; GetString29 therefore
    // starts at 265 plus 71, which is 336.
    return StringResources.CachedStrings[28] ?? StringResources.Decode(28, 265, 71);
  }
  public static string GetString29()
  {
    return StringResources.CachedStrings[29] ?? StringResources.Decode(29, 336, 7);
  }
  public static string GetString30()
  {
    return StringResources.CachedStrings[30] ?? StringResources.Decode(30, 343, 3);
  }
  public static string GetString31()
  {
    return StringResources.CachedStrings[31] ?? StringResources.Decode(31, 346, 6);
  }
  public static string GetString32()
  {
    return StringResources.CachedStrings[32] ?? StringResources.Decode(32, 352, 7);
  }
  public static string GetString33()
  {
    return StringResources.CachedStrings[33] ?? StringResources.Decode(33, 359, 4);
  }
  public static string GetString34()
  {
    return StringResources.CachedStrings[34] ?? StringResources.Decode(34, 363, 4);
  }
  public static string GetString35()
  {
    return StringResources.CachedStrings[35] ?? StringResources.Decode(35, 367, 7);
  }
  public static string GetString36()
  {
    return StringResources.CachedStrings[36] ?? StringResources.Decode(36, 374, 6);
  }
  public static string GetString37()
  {
    return StringResources.CachedStrings[37] ?? StringResources.Decode(37, 380, 5);
  }
  public static string GetString38()
  {
    return StringResources.CachedStrings[38] ?? StringResources.Decode(38, 385, 10);
  }
  public static string GetString39()
  {
    return StringResources.CachedStrings[39] ?? StringResources.Decode(39, 395, 18);
  }
  public static string GetString40()
  {
    return StringResources.CachedStrings[40] ?? StringResources.Decode(40, 413, 9);
  }
  public static string GetString41()
  {
    // A single byte at position 422. One byte decodes to one character only when its unmasked
    // value is below 128; otherwise UTF-8 decoding yields the replacement character.
    return StringResources.CachedStrings[41] ?? StringResources.Decode(41, 422, 1);
  }
  public static string GetString42()
  {
    return StringResources.CachedStrings[42] ?? StringResources.Decode(42, 423, 8);
  }
  public static string GetString43()
  {
    return StringResources.CachedStrings[43] ?? StringResources.Decode(43, 431, 7);
  }
  public static string GetString44()
  {
    // Three equal 11-byte ranges follow, at 438, 449 and 460; only their offsets differ.
    return StringResources.CachedStrings[44] ?? StringResources.Decode(44, 438, 11);
  }
  public static string GetString45()
  {
    return StringResources.CachedStrings[45] ?? StringResources.Decode(45, 449, 11);
  }
  public static string GetString46()
  {
    return StringResources.CachedStrings[46] ?? StringResources.Decode(46, 460, 11);
  }
  public static string GetString47()
  {
    return StringResources.CachedStrings[47] ?? StringResources.Decode(47, 471, 3);
  }
  public static string GetString48()
  {
    return StringResources.CachedStrings[48] ?? StringResources.Decode(48, 474, 7);
  }
  public static string GetString49()
  {
    return StringResources.CachedStrings[49] ?? StringResources.Decode(49, 481, 9);
  }
  public static string GetString50()
  {
    // Offset 490 with 16 bytes covers 490 through 505, so GetString51 starts at 506.
    return StringResources.CachedStrings[50] ?? StringResources.Decode(50, 490, 16);
  }
  public static string GetString51()
  {
    return StringResources.CachedStrings[51] ?? StringResources.Decode(51, 506, 9);
  }
  public static string GetString52()
  {
    return StringResources.CachedStrings[52] ?? StringResources.Decode(52, 515, 6);
  }
  public static string GetString53()
  {
    return StringResources.CachedStrings[53] ?? StringResources.Decode(53, 521, 14);
  }
  public static string GetString54()
  {
    return StringResources.CachedStrings[54] ?? StringResources.Decode(54, 535, 15);
  }
  public static string GetString55()
  {
    return StringResources.CachedStrings[55] ?? StringResources.Decode(55, 550, 9);
  }
  public static string GetString56()
  {
    // Offset 559 is 550 plus GetString55's count of 9; this range runs 54 bytes, up to 612.
    return StringResources.CachedStrings[56] ?? StringResources.Decode(56, 559, 54);
  }
  public static string GetString57()
  {
    return StringResources.CachedStrings[57] ?? StringResources.Decode(57, 613, 21);
  }
  public static string GetString58()
  {
    return StringResources.CachedStrings[58] ?? StringResources.Decode(58, 634, 40);
  }
  public static string GetString59()
  {
    // Another one-byte range, at position 674, directly after the 40 bytes GetString58 reads from
    // 634.
    return StringResources.CachedStrings[59] ?? StringResources.Decode(59, 674, 1);
  }
  public static string GetString60()
  {
    return StringResources.CachedStrings[60] ?? StringResources.Decode(60, 675, 36);
  }
  public static string GetString61()
  {
    return StringResources.CachedStrings[61] ?? StringResources.Decode(61, 711, 10);
  }
  public static string GetString62()
  {
    return StringResources.CachedStrings[62] ?? StringResources.Decode(62, 721, 2);
  }
  public static string GetString63()
  {
    return StringResources.CachedStrings[63] ?? StringResources.Decode(63, 723, 32);
  }
  public static string GetString64()
  {
    return StringResources.CachedStrings[64] ?? StringResources.Decode(64, 755, 10);
  }
  public static string GetString65()
  {
    // 112 bytes from 765 through 876, so GetString66 starts at 877. The whole range is converted
    // in one GetString call and then cached, so later calls do no conversion.
    return StringResources.CachedStrings[65] ?? StringResources.Decode(65, 765, 112);
  }
  public static string GetString66()
  {
    return StringResources.CachedStrings[66] ?? StringResources.Decode(66, 877, 30);
  }
  public static string GetString67()
  {
    // Offset 907 is 877 plus GetString66's 30 bytes.
    return StringResources.CachedStrings[67] ?? StringResources.Decode(67, 907, 2);
  }
  public static string GetString68()
  {
    return StringResources.CachedStrings[68] ?? StringResources.Decode(68, 909, 10);
  }
  public static string GetString69()
  {
    return StringResources.CachedStrings[69] ?? StringResources.Decode(69, 919, 15);
  }
  public static string GetString70()
  {
    return StringResources.CachedStrings[70] ?? StringResources.Decode(70, 934, 12);
  }
  public static string GetString71()
  {
    return StringResources.CachedStrings[71] ?? StringResources.Decode(71, 946, 10);
  }
  public static string GetString72()
  {
    return StringResources.CachedStrings[72] ?? StringResources.Decode(72, 956, 21);
  }
  public static string GetString73()
  {
    return StringResources.CachedStrings[73] ?? StringResources.Decode(73, 977, 7);
  }
  public static string GetString74()
  {
    return StringResources.CachedStrings[74] ?? StringResources.Decode(74, 984, 25);
  }
  public static string GetString75()
  {
    return StringResources.CachedStrings[75] ?? StringResources.Decode(75, 1009, 22);
  }
  public static string GetString76()
  {
    // 50 bytes starting at 1031 and ending at 1080; GetString77 picks up at 1081.
    return StringResources.CachedStrings[76] ?? StringResources.Decode(76, 1031, 50);
  }
  public static string GetString77()
  {
    return StringResources.CachedStrings[77] ?? StringResources.Decode(77, 1081, 4);
  }
  public static string GetString78()
  {
    return StringResources.CachedStrings[78] ?? StringResources.Decode(78, 1085, 10);
  }
  public static string GetString79()
  {
    return StringResources.CachedStrings[79] ?? StringResources.Decode(79, 1095, 5);
  }
  public static string GetString80()
  {
    return StringResources.CachedStrings[80] ?? StringResources.Decode(80, 1100, 11);
  }
  public static string GetString81()
  {
    return StringResources.CachedStrings[81] ?? StringResources.Decode(81, 1111, 10);
  }
  public static string GetString82()
  {
    return StringResources.CachedStrings[82] ?? StringResources.Decode(82, 1121, 12);
  }
  public static string GetString83()
  {
    return StringResources.CachedStrings[83] ?? StringResources.Decode(83, 1133, 12);
  }
  public static string GetString84()
  {
    return StringResources.CachedStrings[84] ?? StringResources.Decode(84, 1145, 12);
  }
  public static string GetString85()
  {
    // The largest range in the table, 113 bytes from 1157 through 1269.
    return StringResources.CachedStrings[85] ?? StringResources.Decode(85, 1157, 113);
  }
  public static string GetString86()
  {
    return StringResources.CachedStrings[86] ?? StringResources.Decode(86, 1270, 14);
  }
  public static string GetString87()
  {
    return StringResources.CachedStrings[87] ?? StringResources.Decode(87, 1284, 23);
  }
  public static string GetString88()
  {
    return StringResources.CachedStrings[88] ?? StringResources.Decode(88, 1307, 9);
  }
  public static string GetString89()
  {
    return StringResources.CachedStrings[89] ?? StringResources.Decode(89, 1316, 8);
  }
  public static string GetString90()
  {
    return StringResources.CachedStrings[90] ?? StringResources.Decode(90, 1324, 50);
  }
  public static string GetString91()
  {
    return StringResources.CachedStrings[91] ?? StringResources.Decode(91, 1374, 34);
  }
  public static string GetString92()
  {
    // 101 bytes from 1408, ending at 1508; GetString93 starts at 1509.
    return StringResources.CachedStrings[92] ?? StringResources.Decode(92, 1408, 101);
  }
  public static string GetString93()
  {
    return StringResources.CachedStrings[93] ?? StringResources.Decode(93, 1509, 6);
  }
  public static string GetString94()
  {
    return StringResources.CachedStrings[94] ?? StringResources.Decode(94, 1515, 10);
  }
  public static string GetString95()
  {
    return StringResources.CachedStrings[95] ?? StringResources.Decode(95, 1525, 35);
  }
  public static string GetString96()
  {
    // 95 bytes from 1560 through 1654.
    return StringResources.CachedStrings[96] ?? StringResources.Decode(96, 1560, 95);
  }
  public static string GetString97()
  {
    return StringResources.CachedStrings[97] ?? StringResources.Decode(97, 1655, 7);
  }
  public static string GetString98()
  {
    return StringResources.CachedStrings[98] ?? StringResources.Decode(98, 1662, 23);
  }
  public static string GetString99()
  {
    // 8 bytes at 1685, directly after the 23 bytes GetString98 reads from 1662.
    return StringResources.CachedStrings[99] ?? StringResources.Decode(99, 1685, 8);
  }
  public static string GetString100()
  {
    return StringResources.CachedStrings[100] ?? StringResources.Decode(100, 1693, 19);
  }
  public static string GetString101()
  {
    return StringResources.CachedStrings[101] ?? StringResources.Decode(101, 1712, 9);
  }
  public static string GetString102()
  {
    return StringResources.CachedStrings[102] ?? StringResources.Decode(102, 1721, 13);
  }
  public static string GetString103()
  {
    return StringResources.CachedStrings[103] ?? StringResources.Decode(103, 1734, 15);
  }
  public static string GetString104()
  {
    return StringResources.CachedStrings[104] ?? StringResources.Decode(104, 1749, 19);
  }
  public static string GetString105()
  {
    // The last range, offset 1768 with 17 bytes, ends at byte 1784, so the chained ranges span
    // bytes 0 through 1784, 1785 bytes in all. Index 105 is the final slot of the 106-entry cache.
    return StringResources.CachedStrings[105] ?? StringResources.Decode(105, 1768, 17);
  }
}
