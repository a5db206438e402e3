/*
 * Encrypts an API key for the current Windows user with DPAPI and stores it as prefixed Base64
 * text. Unprotect reverses that, returning null for unprefixed, malformed or undecryptable input.
 * Tail gives a masked form for display.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace JalteTia.Geo;

public static class ApiKeyProtector
{
 /// <summary>
 /// Marks stored values as encrypted; Unprotect rejects anything lacking it.
 /// </summary>
 private const string Prefix = "dpapi:";

 public static bool IsSupported => OperatingSystem.IsWindows();

 public static string Protect(string key)
 {
 if (!OperatingSystem.IsWindows())
 throw new PlatformNotSupportedException("API-Key-Geheimnis nur unter Windows (DPAPI).");

 // Trimming means surrounding whitespace is lost on a round trip.
 var plain = Encoding.UTF8.GetBytes(key.Trim());
 var enc = ProtectedData.Protect(plain, AppEntropy, DataProtectionScope.CurrentUser);
 return Prefix + Convert.ToBase64String(enc);
 }

 public static string Unprotect(string stored)
 {
 if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)
 || !OperatingSystem.IsWindows())
 return null;
 try
 {
 var blob = Convert.FromBase64String(stored.Substring(Prefix.Length));
 var plain = ProtectedData.Unprotect(blob, AppEntropy, DataProtectionScope.CurrentUser);
 return Encoding.UTF8.GetString(plain);
 }
 catch (Exception ex) when (ex is CryptographicException or FormatException)
 {
 return null;
 }
 }

 public static string Tail(string key)
 {
 if (string.IsNullOrEmpty(key))
 return string.Empty;
 // Keeps at most the last four characters, so "abcdef12" gives "… ef12" and "ab" gives "… ab".
 return "\u2026 " + key[^Math.Min(4, key.Length)..];
 }

 /// <summary>
 /// Both directions must use identical bytes, or decryption fails and Unprotect returns null.
 /// </summary>
 private static readonly byte[] AppEntropy =
 Encoding.UTF8.GetBytes("JalteTia.GeoImport.WinApi.v1");
}
