/*
 * Makes the shared series-dimension logic run in baseline mode by returning true from IsBaseline;
 * the name, local name, two aliases and description all come from the string table.
 */
using System.Collections.Generic;

namespace JalteTia.Editor.Commands;

/// <summary>DIMBASELINE: a series of dimensions measured from a common baseline.</summary>
public sealed class DimBaselineCommand : SeriesDimensionCommandBase
{
    public override string Name => Strings.CommandDimBaseline;

    public override string LocalName => Strings.CommandDimBaselineLocal;

    public override IReadOnlyList<string> Aliases => [Strings.CommandDimBaselineAlias, Strings.CommandDimBaselineAliasLong];

    public override string Description => Strings.CommandDimBaselineDescription;

    protected override bool IsBaseline => true;
}
