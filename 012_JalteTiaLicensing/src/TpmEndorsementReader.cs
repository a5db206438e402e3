/*
 * Gathers TPM evidence on Windows: an RSA endorsement public key from the platform key storage
 * provider, re-encoded as SubjectPublicKeyInfo, plus endorsement certificates read from TPM NV
 * memory with raw commands sent through TBS. Read gets the key first and reads certificates only
 * when a key exists. Certificate reading lists NV indices, reads each one in chunks, splits the
 * bytes into DER elements and keeps those that parse as distinct X.509 certificates. Native calls
 * that report a nonzero status lead to null or empty results rather than exceptions.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HardwareIdentity;

namespace JalteTia.Licensing;

/// <summary>Lê a chave de endosso do TPM e os certificados de endosso guardados na memória NV.</summary>
internal static class TpmEndorsementReader
{
    private const uint PrimeiroIndiceCertificado = 0x01C00002;
    private const uint UltimoIndiceCertificado = 0x01C001FF;
    private const int MaximoCertificados = 16;
    /// <summary>
    /// Declared NV sizes below 64 bytes or above this many make LerIndiceNv skip the index.
    /// </summary>
    private const int TamanhoMaximoNv = 8192;

    /// <summary>
    /// Returns null off Windows, when no key is readable, or on DLL, entry point or cryptographic
    /// exceptions; other exceptions propagate, and the certificate list may be empty.
    /// </summary>
    public static TpmEndorsement? Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var chave = LerChaveEndosso();
            if (chave is null)
            {
                return null;
            }

            return new TpmEndorsement(chave, LerCertificados());
        }
        catch (Exception erro) when (erro is DllNotFoundException or EntryPointNotFoundException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Divide uma sequência de certificados DER com comprimento longo de dois bytes.</summary>
    internal static IEnumerable<byte[]> DividirCertificados(byte[] dados)
    {
        // Each element must start with 0x30 0x82 and carry its length in the next two bytes
        // big-endian, so 30 82 03 A1 spans 4 + 929 = 933 bytes; splitting stops at the first other
        // prefix, when fewer than four bytes remain, or at an element running past the end.
        var posicao = 0;
        while (posicao + 4 <= dados.Length && dados[posicao] == 0x30 && dados[posicao + 1] == 0x82)
        {
            var tamanho = 4 + BinaryPrimitives.ReadUInt16BigEndian(dados.AsSpan(posicao + 2));
            if (posicao + tamanho > dados.Length)
            {
                yield break;
            }

            yield return dados[posicao..(posicao + tamanho)];
            posicao += tamanho;
        }
    }

    /// <summary>Converte um blob público RSA do CNG em SubjectPublicKeyInfo.</summary>
    internal static byte[]? ConverterBlobRsa(byte[] blob)
    {
        // The 24-byte header holds the exponent and modulus lengths as little-endian int32 at
        // offsets 8 and 12, and the exponent then the modulus follow it.
        if (blob.Length < 24)
        {
            return null;
        }

        var tamanhoExpoente = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(8));
        var tamanhoModulo = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(12));
        // With a 3-byte exponent and a 256-byte modulus the blob needs 24 + 3 + 256 = 283 bytes,
        // with the exponent at 24..27 and the modulus at 27..283.
        if (tamanhoExpoente <= 0 || tamanhoExpoente > 8 || tamanhoModulo < 128 || tamanhoModulo > 1024
            || blob.Length < 24 + tamanhoExpoente + tamanhoModulo)
        {
            return null;
        }

        using var rsa = RSA.Create(new RSAParameters
        {
            Exponent = blob[24..(24 + tamanhoExpoente)],
            Modulus = blob[(24 + tamanhoExpoente)..(24 + tamanhoExpoente + tamanhoModulo)]
        });
        return rsa.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Tries two key properties in order and returns the first that converts; the provider is freed
    /// in finally.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[]? LerChaveEndosso()
    {
        if (Nativo.NCryptOpenStorageProvider(out var provedor, FrasesSistema.ProvedorCriptoPlataforma, 0) != 0)
        {
            return null;
        }

        try
        {
            foreach (var propriedade in new[] { FrasesSistema.PropriedadeChaveEndosso, FrasesSistema.PropriedadeChaveEndossoRsa })
            {
                // A null buffer asks only for the size; sizes outside 1–4096 skip this property.
                if (Nativo.NCryptGetProperty(provedor, propriedade, null, 0, out var tamanho, 0) != 0
                    || tamanho <= 0 || tamanho > 4096)
                {
                    continue;
                }

                var dados = new byte[tamanho];
                if (Nativo.NCryptGetProperty(provedor, propriedade, dados, tamanho, out tamanho, 0) != 0)
                {
                    continue;
                }

                var chave = ConverterBlobRsa(dados[..tamanho]);
                if (chave is not null)
                {
                    return chave;
                }
            }

            return null;
        }
        finally
        {
            Nativo.NCryptFreeObject(provedor);
        }
    }

    /// <summary>
    /// Keeps certificates in index order, dropping unparsable items, byte-identical repeats and
    /// anything past MaximoCertificados; a context that fails to open gives an empty list.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<byte[]> LerCertificados()
    {
        var certificados = new List<byte[]>();
        var parametros = new Nativo.ParametrosContexto { Versao = 2, Opcoes = 4 };
        if (Nativo.Tbsi_Context_Create(ref parametros, out var contexto) != 0)
        {
            return certificados;
        }

        try
        {
            foreach (var indice in ListarIndicesCertificado(contexto))
            {
                var conteudo = LerIndiceNv(contexto, indice);
                if (conteudo is null)
                {
                    continue;
                }

                foreach (var certificado in DividirCertificados(conteudo))
                {
                    if (certificados.Count < MaximoCertificados && EhCertificado(certificado)
                        && !certificados.Any(existente => existente.AsSpan().SequenceEqual(certificado)))
                    {
                        certificados.Add(certificado);
                    }
                }
            }
        }
        finally
        {
            Nativo.Tbsip_Context_Close(contexto);
        }

        return certificados;
    }

    /// <summary>
    /// Only a CryptographicException from X509Certificate2 counts as not a certificate.
    /// </summary>
    private static bool EhCertificado(byte[] dados)
    {
        try
        {
            using var certificado = new X509Certificate2(dados);
            return certificado.RawData.Length != 0;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Lista os índices NV da faixa de certificados de endosso (TPM2_GetCapability).</summary>
    [SupportedOSPlatform("windows")]
    private static List<uint> ListarIndicesCertificado(nint contexto)
    {
        var indices = new List<uint>();
        // The size 22 is tag 2 + size 4 + command code 4 + three 4-byte parameters, all
        // big-endian.
        var comando = new List<byte> { 0x80, 0x01 };
        comando.AddRange(Grande32(22));
        comando.AddRange(Grande32(0x17A));
        comando.AddRange(Grande32(1));
        comando.AddRange(Grande32(0x01C00000));
        comando.AddRange(Grande32(254));
        var resposta = Enviar(contexto, comando.ToArray());
        if (resposta is null || resposta.Length < 9)
        {
            return indices;
        }

        // Enviar has already removed the 10-byte header; the count is at offset 5 and handles
        // start at 9, and the loop also stops at the buffer end, so an oversized count cannot
        // overrun.
        var quantidade = BinaryPrimitives.ReadInt32BigEndian(resposta.AsSpan(5));
        for (var i = 0; i < quantidade && 9 + 4 * i + 4 <= resposta.Length; i++)
        {
            var indice = BinaryPrimitives.ReadUInt32BigEndian(resposta.AsSpan(9 + 4 * i));
            if (indice >= PrimeiroIndiceCertificado && indice <= UltimoIndiceCertificado)
            {
                indices.Add(indice);
            }
        }

        return indices;
    }

    /// <summary>Lê o conteúdo de um índice NV (TPM2_NV_ReadPublic seguido de TPM2_NV_Read em blocos).</summary>
    [SupportedOSPlatform("windows")]
    private static byte[]? LerIndiceNv(nint contexto, uint indice)
    {
        var pedidoPublico = new List<byte> { 0x80, 0x01 };
        pedidoPublico.AddRange(Grande32(14));
        pedidoPublico.AddRange(Grande32(0x169));
        pedidoPublico.AddRange(Grande32(indice));
        var publico = Enviar(contexto, pedidoPublico.ToArray());
        if (publico is null || publico.Length < 2)
        {
            return null;
        }

        // The data size is the last two bytes of the public structure: with tamanhoPublico 14 the
        // structure is bytes 2–15 and the size is read from bytes 14–15.
        var tamanhoPublico = BinaryPrimitives.ReadUInt16BigEndian(publico);
        if (tamanhoPublico < 2 || publico.Length < 2 + tamanhoPublico)
        {
            return null;
        }

        int tamanhoDados = BinaryPrimitives.ReadUInt16BigEndian(publico.AsSpan(tamanhoPublico));
        if (tamanhoDados < 64 || tamanhoDados > TamanhoMaximoNv)
        {
            return null;
        }

        // Reads up to 512 bytes per command at the current offset, so 1200 bytes take reads of
        // 512, 512 and 176 bytes at offsets 0, 512 and 1024.
        var dados = new List<byte>(tamanhoDados);
        while (dados.Count < tamanhoDados)
        {
            // The 9 is the size of the 4 + 2 + 1 + 2 bytes written after it; the body totals 25
            // bytes, so the request built below is 35 bytes.
            var parametros = new List<byte>();
            parametros.AddRange(Grande32(indice));
            parametros.AddRange(Grande32(indice));
            parametros.AddRange(Grande32(9));
            parametros.AddRange(Grande32(0x40000009));
            parametros.AddRange(Grande16(0));
            parametros.Add(0);
            parametros.AddRange(Grande16(0));
            parametros.AddRange(Grande16(Math.Min(512, tamanhoDados - dados.Count)));
            parametros.AddRange(Grande16(dados.Count));
            var corpo = parametros.ToArray();

            var pedidoLeitura = new List<byte> { 0x80, 0x02 };
            pedidoLeitura.AddRange(Grande32((uint)(10 + corpo.Length)));
            pedidoLeitura.AddRange(Grande32(0x14E));
            pedidoLeitura.AddRange(corpo);
            var leitura = Enviar(contexto, pedidoLeitura.ToArray());
            if (leitura is null || leitura.Length < 6)
            {
                return null;
            }

            // The length sits at offset 4 and the data at 6; a zero length aborts, so the loop
            // cannot spin without progress.
            int lidos = BinaryPrimitives.ReadUInt16BigEndian(leitura.AsSpan(4));
            if (lidos == 0 || leitura.Length < 6 + lidos)
            {
                return null;
            }

            dados.AddRange(leitura[6..(6 + lidos)]);
        }

        return dados.ToArray();
    }

    /// <summary>
    /// Returns null on a failed submission, a reply under 10 bytes, or a nonzero response code at
    /// bytes 6–9; replies are capped at 4096 bytes.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[]? Enviar(nint contexto, byte[] comando)
    {
        var resposta = new byte[4096];
        var tamanho = (uint)resposta.Length;
        if (Nativo.Tbsip_Submit_Command(contexto, 0, 200, comando, (uint)comando.Length, resposta, ref tamanho) != 0
            || tamanho < 10
            || BinaryPrimitives.ReadUInt32BigEndian(resposta.AsSpan(6)) != 0)
        {
            return null;
        }

        return resposta[10..(int)tamanho];
    }

    private static byte[] Grande32(uint valor)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, valor);
        return bytes;
    }

    /// <summary>
    /// Keeps the low 16 bits, high byte first; callers pass at most 8192.
    /// </summary>
    private static byte[] Grande16(int valor) => [(byte)(valor >> 8), (byte)valor];

    /// <summary>
    /// The callers treat a zero return as success.
    /// </summary>
    private static class Nativo
    {
        [DllImport("ncrypt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int NCryptOpenStorageProvider(out nint provedor, string nome, int opcoes);

        [DllImport("ncrypt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int NCryptGetProperty(nint objeto, string propriedade, byte[]? saida, int tamanhoSaida, out int tamanho, int opcoes);

        [DllImport("ncrypt.dll", ExactSpelling = true)]
        public static extern int NCryptFreeObject(nint objeto);

        [DllImport("tbs.dll", ExactSpelling = true)]
        public static extern uint Tbsi_Context_Create(ref ParametrosContexto parametros, out nint contexto);

        [DllImport("tbs.dll", ExactSpelling = true)]
        public static extern uint Tbsip_Submit_Command(nint contexto, uint localidade, uint prioridade, byte[] comando, uint tamanhoComando, byte[] resposta, ref uint tamanhoResposta);

        [DllImport("tbs.dll", ExactSpelling = true)]
        public static extern uint Tbsip_Context_Close(nint contexto);

        public struct ParametrosContexto
        {
            public uint Versao;
            public uint Opcoes;
        }
    }
}
