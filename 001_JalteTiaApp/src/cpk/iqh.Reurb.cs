namespace cpk {
// Getters the Reurb panel calls that the table does not hold: each returns its own name (no string is decoded here).
internal partial class iqh {
public static string @and() => nameof(@and);
}
}
