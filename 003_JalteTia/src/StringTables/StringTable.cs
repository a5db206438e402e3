/*
 * Holds a table of text entries stored as encoded UTF-8 bytes and hands each one out on request.
 * The static constructor decodes the whole byte array in place once. Each TextN accessor then
 * returns its cached string, or, on first use, decodes its fixed byte slice through Decode and
 * stores the result in Cache at its own index. The slices lie end to end, each starting where the
 * previous one stops.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
namespace StringTables;
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)] class StringTable {
    /// <summary>
    /// Once the static constructor has run, this holds plain UTF-8 bytes, so the accessors' offsets
    /// and lengths count bytes, not characters.
    /// </summary>
    internal static byte[] EncodedData;
    /// <summary>
    /// One slot per accessor, 23 in all; null means that entry has not been decoded yet.
    /// </summary>
    internal static string[] Cache = new string[23];
    static StringTable() {
        EncodedData = new byte[] {255, 198, 202, 219, 203, 195, 192, 204, 225, 194, 196, 143, 224, 200, 202, 209, 201, 149, 202, 220, 210, 214, 217, 219, 159, 192, 217, 223, 209, 219, 209, 217, 227, 229, 237, 167, 193, 201, 192, 163, 246, 251, 244, 211, 227, 228, 241, 247, 233, 244, 184, 185, 240, 92, 63, 242, 178, 246, 254, 242, 249, 249, 224, 231, 139, 143, 135, 199, 212, 207, 141, 158, 145, 138, 142, 128, 146, 146, 150, 132, 218, 168, 176, 161, 222, 145, 63, 94, 157, 211, 149, 159, 149, 152, 154, 129, 184, 170, 172, 168, 224, 142, 185, 185, 173, 128, 129, 133, 235, 255, 242, 255, 250, 181, 27, 122, 177, 255, 31, 116, 242, 166, 189, 241, 183, 165, 165, 160, 67, 93, 71, 9, 125, 103, 116, 13, 65, 76, 77, 81, 79, 75, 69, 65, 85, 21, 77, 87, 87, 89, 83, 83, 70, 81, 89, 86, 80, 88, 90, 65, 121, 99, 105, 121, 107, 124, 54, 45, 118, 106, 112, 110, 38, 99, 97, 37, 73, 83, 64, 57, 122, 122, 111, 126, 125, 125, 120, 116, 117, 126, 112, 122, 74, 67, 65, 71, 84, 79, 31, 5, 3, 19, 5, 65, 70, 18, 8, 17, 8, 26, 8, 24, 13, 12, 29, 93, 29, 83, 22, 24, 27, 87, 16, 26, 106, 42, 58, 56, 59, 38, 58, 34, 108, 99, 38, 46, 52, 38, 100, 33, 53, 123, 57, 43, 47, 42, 53, 43, 61, 125, 126, 34, 62, 47, 7, 61, 210, 251, 199, 192, 192, 219, 140, 214, 130, 251, 128, 156, 134, 139, 132, 252, 154, 134, 152, 203, 219, 211, 213, 216, 212, 158, 195, 216, 216, 208, 216, 208, 230, 226, 230, 236, 160, 250, 239, 235, 215, 238, 226, 243, 227, 235, 232, 228, 217, 250, 252, 183, 216, 240, 242, 233, 225, 189, 226, 244, 250, 254, 241, 243, 199, 152, 129, 135, 137, 131, 137, 129, 139, 141, 133, 207, 147, 132, 130, 223, 218, 157, 145, 148, 222, 150, 146, 152, 129, 131, 149, 131, 151, 147, 155, 213, 174, 164, 232, 168, 188, 190, 185, 164, 180, 172, 224, 146, 142, 159, 234, 250};
        // Each byte is XORed with the low byte of its own index and with 170, so equal stored
        // values at different positions decode differently. For example, a stored 0 at index 1
        // would become 1 ^ 170 = 171.
        for(int i = 0; i < EncodedData.Length; i++)EncodedData[i] = (byte)(EncodedData[i] ^ i ^ 170);
    }
    /// <summary>
    /// Turns length bytes starting at offset into a string and stores it under index; calling it
    /// again for the same index just replaces the slot with an equal string.
    /// </summary>
    static string Decode(int index, int offset, int length) {
        var text = Encoding.UTF8.GetString(EncodedData, offset, length);
        Cache[index] = text;
        return text;
    }
    /// <summary>
    /// Each accessor reads its slice only while its Cache slot is null; later calls return the
    /// stored string.
    /// </summary>
    public static string Text0() => Cache[0] ?? Decode(0, 0, 43);
    public static string Text1() => Cache[1] ?? Decode(1, 43, 8);
    public static string Text2() => Cache[2] ?? Decode(2, 51, 17);
    public static string Text3() => Cache[3] ?? Decode(3, 68, 33);
    public static string Text4() => Cache[4] ?? Decode(4, 101, 10);
    public static string Text5() => Cache[5] ?? Decode(5, 111, 35);
    public static string Text6() => Cache[6] ?? Decode(6, 146, 7);
    public static string Text7() => Cache[7] ?? Decode(7, 153, 7);
    public static string Text8() => Cache[8] ?? Decode(8, 160, 6);
    public static string Text9() => Cache[9] ?? Decode(9, 166, 28);
    public static string Text10() => Cache[10] ?? Decode(10, 194, 2);
    public static string Text11() => Cache[11] ?? Decode(11, 196, 8);
    public static string Text12() => Cache[12] ?? Decode(12, 204, 29);
    public static string Text13() => Cache[13] ?? Decode(13, 233, 17);
    public static string Text14() => Cache[14] ?? Decode(14, 250, 4);
    public static string Text15() => Cache[15] ?? Decode(15, 254, 8);
    public static string Text16() => Cache[16] ?? Decode(16, 262, 3);
    public static string Text17() => Cache[17] ?? Decode(17, 265, 4);
    public static string Text18() => Cache[18] ?? Decode(18, 269, 6);
    public static string Text19() => Cache[19] ?? Decode(19, 275, 21);
    public static string Text20() => Cache[20] ?? Decode(20, 296, 39);
    public static string Text21() => Cache[21] ?? Decode(21, 335, 32);
    /// <summary>
    /// The last slice is a single byte ending at byte 368.
    /// </summary>
    public static string Text22() => Cache[22] ?? Decode(22, 367, 1);
}
