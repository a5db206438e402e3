using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering;

/// <summary>What an import brought in, in words for the screen.</summary>
public sealed record CadastroTransferResult(int People, int NewPeople, int Properties, int NewProperties, int Technicians, int NewTechnicians)
{
    public string Text =>
        $"{People} pessoa(s) ({NewPeople} nova(s)), {Properties} imóvel(is) ({NewProperties} novo(s)), {Technicians} técnico(s) ({NewTechnicians} novo(s))";
}

/// <summary>
/// The portable cadastral file: people, properties and technicians of a database written as JSON
/// and sealed with AES-GCM under a key derived from a password (PBKDF2-SHA256), so the file can
/// travel to another machine and be merged there into its database.
/// </summary>
public static class CadastroTransfer
{
    private static readonly byte[] Magic = "JTCAD1"u8.ToArray();
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, Iterations = 200_000;

    private sealed record Payload(IReadOnlyList<CadPerson> People, IReadOnlyList<CadProperty> Properties, IReadOnlyList<CadTechnician> Technicians);

    /// <summary>Writes every person, property and technician of <paramref name="db"/> to <paramref name="path"/>.</summary>
    public static void ExportFile(CadastroDb db, string path, string password)
    {
        var payload = new Payload(db.AllPeople(), db.AllProperties().Select(p => db.GetProperty(p.Id) ?? p).ToList(), db.Technicians());
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(payload);
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize), nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] cipher = new byte[plain.Length], tag = new byte[TagSize];
        using (var aes = new AesGcm(Key(password, salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag);
        using var file = File.Create(path);
        foreach (var part in new[] { Magic, salt, nonce, tag, cipher }) file.Write(part);
    }

    /// <summary>Merges the file into <paramref name="db"/>: stored rows keep their values and only get
    /// their blanks filled; the property links follow the people to their ids in this database.</summary>
    /// <exception cref="CadastroException">The file is not a cadastral transfer or the password does not open it.</exception>
    public static CadastroTransferResult ImportFile(CadastroDb db, string path, string password)
    {
        byte[] all = File.ReadAllBytes(path);
        int head = Magic.Length + SaltSize + NonceSize + TagSize;
        if (all.Length < head || !all.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CadastroException("O arquivo não é uma transferência do cadastro: " + path);
        var salt = all.AsSpan(Magic.Length, SaltSize);
        var nonce = all.AsSpan(Magic.Length + SaltSize, NonceSize);
        var tag = all.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize);
        var cipher = all.AsSpan(head);
        byte[] plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(Key(password, salt.ToArray()), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (AuthenticationTagMismatchException e)
        {
            throw new CadastroException("Senha incorreta ou arquivo alterado: " + path, e);
        }
        var payload = JsonSerializer.Deserialize<Payload>(plain) ?? throw new CadastroException("Transferência vazia: " + path);

        var ids = new Dictionary<long, long>();
        int newPeople = 0, newProperties = 0, newTechnicians = 0;
        foreach (var person in payload.People)
        {
            var (id, isNew) = db.MergePerson(person with { Id = 0 });
            ids[person.Id] = id;
            if (isNew) newPeople++;
        }
        var technicians = new Dictionary<long, long>();
        foreach (var technician in payload.Technicians)
        {
            var (id, isNew) = db.MergeTechnician(technician with { Id = 0 });
            technicians[technician.Id] = id;
            if (isNew) newTechnicians++;
        }
        foreach (var property in payload.Properties)
        {
            var moved = property with
            {
                Id = 0,
                People = [.. property.People.Select(p => p with { PersonId = ids.GetValueOrDefault(p.PersonId, p.PersonId) })],
                TechnicianId = property.TechnicianId is long t && technicians.TryGetValue(t, out var nt) ? nt : null,
            };
            // A property already stored is left as it is.
            if (db.FindPropertyMatch(moved) is not null) continue;
            db.SaveProperty(moved);
            newProperties++;
        }
        return new CadastroTransferResult(payload.People.Count, newPeople, payload.Properties.Count, newProperties, payload.Technicians.Count, newTechnicians);
    }

    private static byte[] Key(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
