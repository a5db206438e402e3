/*
 * Small helpers that every part of CadastroDb runs its SQL and row reads through. Run and Scalar
 * bind each named parameter, sending a C# null as DBNull; Scalar turns a DBNull result back into
 * null, so callers test results with patterns such as is long.
 */
using Microsoft.Data.Sqlite;

namespace JalteTia.Geo.Cadastro;

public sealed partial class CadastroDb
{
    // The handful of statements every part of the register needs — kept together so the rest
    // of the file reads as decisions rather than as SQL.

    private static void Run(SqliteConnection connection, string sql, params (string Name, object? Value)[] args)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A query that returns no row also gives null, so to callers no row and a NULL value look
    /// alike.
    /// </summary>
    private static object? Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] args)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var found = command.ExecuteScalar();
        return found is DBNull ? null : found;
    }

    private static List<long> Ids(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var ids = new List<long>();
        while (reader.Read())
            ids.Add(reader.GetInt64(0));
        return ids;
    }

    /// <summary>
    /// NULL text becomes an empty string, so loaded records carry no null strings from these
    /// columns.
    /// </summary>
    private static string Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    private static double? OptionalReal(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);

    /// <summary>
    /// Lets an empty document tail be stored as NULL instead of an empty string.
    /// </summary>
    private static string? NullIfEmpty(string value) =>
        value.Length == 0 ? null : value;

    /// <summary>The value, unless it is blank; then the fallback.</summary>
    internal static string? FirstNonBlank(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
