/*
 * Declares a contract of two byte-array-to-byte-array methods, Protect and Unprotect.
 */
using Microsoft.Data.Sqlite;

namespace JalteTia.Geo.Cadastro;

public interface ICadastroProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
