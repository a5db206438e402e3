/*
 * Describes the application's files as a list of relative path, size and SHA-256, and checks that
 * list. Gerar builds it from a folder, and Escrever writes one tab-separated line per file. Ler
 * parses that text back, rejecting malformed lines, unsafe paths or a list without JalteTia.exe,
 * and Sha256Arquivo produces the lowercase hex hashes that are compared against it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JalteTia.Setup.Nucleo
{
    /// <summary>um arquivo do manifesto: caminho relativo, tamanho e SHA-256</summary>
    public sealed class ArquivoManifesto
    {
        public ArquivoManifesto(string caminho, long tamanho, string sha256)
        { Caminho = caminho; Tamanho = tamanho; Sha256 = sha256; }
        public string Caminho { get; }
        public long Tamanho { get; }
        public string Sha256 { get; }
    }

    public sealed class Manifesto
    {
        /// <summary>o executável do aplicativo; sem ele o manifesto não é do JalteTia</summary>
        public const string Executavel = "JalteTia.exe";
        public Manifesto(IEnumerable<ArquivoManifesto> arquivos)
        {
            // The sequence is copied once, so later changes to the source do not reach the
            // manifest.
            Arquivos = arquivos.ToList();
        }
        public IReadOnlyList<ArquivoManifesto> Arquivos { get; }
        /// <summary>
        /// Recomputed on every access by summing the sizes.
        /// </summary>
        public long TotalBytes => Arquivos.Sum(a => a.Tamanho);

        /// <summary>gera o manifesto da pasta do aplicativo (build do instalador)</summary>
        public static Manifesto Gerar(string pasta)
        {
            // A trailing separator is forced so Substring removes the root and its separator,
            // turning "<root>\bin\a.dll" into "bin/a.dll".
            var raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Ordinal ordering keeps the output independent of culture and gives the alphabetical
            // order Escrever's format describes.
            var itens = Directory.EnumerateFiles(raiz, "*", SearchOption.AllDirectories)
                .Select(f => new ArquivoManifesto(
                    f.Substring(raiz.Length).Replace(Path.DirectorySeparatorChar, '/'),
                    new FileInfo(f).Length,
                    Sha256Arquivo(f)))
                .OrderBy(a => a.Caminho, StringComparer.Ordinal)
                .ToList();
            if (!itens.Any(a => a.Caminho == Executavel))
                throw new InvalidDataException("pasta do aplicativo sem o " + Executavel);
            return new Manifesto(itens);
        }

        /// <summary>formato: linhas "sha256<TAB>tamanho<TAB>caminho relativo com /"; ordem alfabética dos caminhos</summary>
        public void Escrever(TextWriter w)
        {
            // Lines end with '\n' on every platform, and the size uses invariant culture so Ler
            // parses it the same anywhere.
            foreach (var a in Arquivos)
                w.Write(a.Sha256 + '\t' + a.Tamanho.ToString(CultureInfo.InvariantCulture) + '\t' + a.Caminho + '\n');
        }

        public static Manifesto Ler(TextReader r)
        {
            var itens = new List<ArquivoManifesto>();
            string linha;
            while ((linha = r.ReadLine()) != null)
            {
                if (linha.Length == 0) continue;
                var partes = linha.Split('\t');
                // A line is rejected unless it has exactly three fields and a 64-character hash,
                // and its path has no "..", no colon and no root; empty lines are skipped, and a
                // non-numeric size makes long.Parse throw.
                if (partes.Length != 3 || partes[0].Length != 64 || partes[2].Contains("..") || Path.IsPathRooted(partes[2]) || partes[2].Contains(":"))
                    throw new InvalidDataException("manifesto inválido");
                itens.Add(new ArquivoManifesto(partes[2], long.Parse(partes[1], CultureInfo.InvariantCulture), partes[0]));
            }
            if (!itens.Any(a => a.Caminho == Executavel)) throw new InvalidDataException("manifesto sem o " + Executavel);
            return new Manifesto(itens);
        }

        public static string Sha256Arquivo(string caminho)
        {
            using (var f = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
                return Sha256(f);
        }

        public static string Sha256(Stream s)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(s);
                var sb = new StringBuilder(64);
                // Each of the 32 hash bytes becomes two lowercase hex digits, giving the 64
                // characters Ler requires.
                foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
