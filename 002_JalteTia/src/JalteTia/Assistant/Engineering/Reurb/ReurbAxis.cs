using JalteTia.Assistant.Engineering.Reurb;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Um eixo viário: a entidade, o que ela diz de si e onde ela está.</summary>
public sealed record ReurbAxis( Entity Entity, ReurbAxisData Data, IReadOnlyList<Vector3d> Raw, IReadOnlyList<Vector3d> Points, bool Registered ) {
    /// <summary>O nome, sem os espaços nas pontas.</summary>
    public string Name => this.Data.Name.Trim();

    /// <summary>A chave do eixo, feita do nome e do handle da entidade.</summary>
    public string Key => ReurbStreets.Key( this.Data.Name, this.Entity.Handle );

    /// <summary>A extensão do eixo, em m — a soma dos seus segmentos.</summary>
    public double Length {
        get {
            var sum = 0.0;
            // With fewer than two points the loop never runs, so the length is 0.
            for ( var i = 0; i + 1 < this.Points.Count; i++ ) sum += Distance( this.Points[ i ], this.Points[ i + 1 ] );
            return sum;
        }
    }

    /// <summary>Se <paramref name="other"/> é <i>o mesmo traçado</i>, no mesmo sentido.</summary>
    public bool SameLine( IReadOnlyList<Vector3d> other )
        => other.Count == this.Raw.Count
            && other.Count >= 2
            && Enumerable.Range( 0, other.Count ).All( i => Distance( other[ i ], this.Raw[ i ] ) < 1e-6 );

    /// <summary>
    /// Only X and Y are used, so Z is ignored and lengths are planar. For example, (0,0,0) to
    /// (3,4,9) gives 5.
    /// </summary>
    private static double Distance( Vector3d a, Vector3d b ) => Math.Sqrt( (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) );
}

/// <summary>Compara dois nomes — numérico, quando os dois são numéricos; senão, sem distinguir maiúsculas.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    /// <summary>A instância única.</summary>
    public static NaturalComparer Instance { get; } = new();

    /// <inheritdoc />
    public int Compare( string? x, string? y )
    {
        // A null name is treated as empty, so null and "" compare as equal.
        var ax = x ?? string.Empty;
        var ay = y ?? string.Empty;
        // Both names must parse as int for a numeric order, so "9" comes before "10". If only one
        // parses, or a value overflows int, the text order applies, where "10" sorts before "9".
        if ( int.TryParse( ax, out var bx ) && int.TryParse( ay, out var by ) ) return bx.CompareTo( by );
        return string.Compare( ax, ay, StringComparison.OrdinalIgnoreCase );
    }
}
