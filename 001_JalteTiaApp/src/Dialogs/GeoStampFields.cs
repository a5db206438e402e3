using System.Linq;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Uma linha de campo da planilha &#8211; &#233; o dado bruto, a primeira camada. De
/// onde ele veio (<see cref="Source"/>), o texto que ele tem e o que falta.
/// </summary>
public sealed record GeoStampFieldRow(
	string Field,
	string Label,
	string Value,
	GeoStampSource Source,
	System.Collections.Generic.IReadOnlyList<string> Missing);

/// <summary>
/// A planilha como dado &#8211; a primeira camada. Para cada linha diz o texto
/// que aparece, de qual dado do imovel ela vem, o comando que a escreve e de
/// onde ela vem: e pura (uma entrada, uma saida) e nao toca no projeto, no
/// carimbo desenhado nem na interface.
/// </summary>
public static class GeoStampFields
{
	// Os comandos que escrevem o dado de cada linha.
	public const string ProjectCommand = "_DADOSPROJETO";
	public const string PropertyCommand = "_QUADROIMOVEL";
	public const string DataCommand = "_DADOSIMOVEL";
	/// <summary>
	/// The sheet and model commands are the same command with different options, so they must be
	/// passed as a whole string, not only the command name.
	/// </summary>
	public const string SheetCommand = "_PRANCHAGEO _Edit";
	public const string ModelCommand = "_PRANCHAGEO _Stamp";
	public const string SaveCommand = "_SAVEAS";

	/// <summary>
	/// O texto que a planilha mostra para a linha &#8211; o dado, ou, se falta,
	/// o "a preencher" que <see cref="GeoStampFieldRow.Missing"/> indica como
	/// preencher. E o comando (<see cref="CommandOf"/>) que escreve o dado de
	/// verdade; isto aqui e so o que aparece na grade.
	/// </summary>
	public static string ValueText(GeoStampFieldRow row)
		=> row.Missing.Count > 0
			? "A preencher: " + string.Join(", ", row.Missing.Select(GeoStamp.HowToFill))
			: row.Value;

	/// <summary>
	/// De qual dado do imovel (<see cref="GeoDataField"/>) a linha vem &#8211;
	/// <c>null</c> para o que nao e um dado. O dado e o <c>Missing</c> da linha,
	/// que ja diz o que falta (<see cref="GeoPropertyData.OfMissing"/>); sem isso,
	/// o nome do campo decide.
	/// </summary>
	public static string? DataOf(GeoStampFieldRow row)
	{
		// A row that lists missing items takes its data key from the first item that maps to a
		// GeoDataField, so the field name below is consulted only when nothing missing maps to
		// one.
		var missing = row.Missing.Select(GeoPropertyData.OfMissing).OfType<GeoDataField>().FirstOrDefault()?.Key;
		if (missing is not null)
			return missing;
		// Several field names share one key, for example "Cadastral", "CadastralCode" and "Cc" all
		// map to "Cadastre"; unknown names yield null.
		return row.Field switch
		{
			"Holder" or "OwnerName" => "Owner",
			"Registration" or "RegistrationNumber" => "Registration",
			"Cadastral" or "CadastralCode" or "Cc" => "Cadastre",
			"Address" => "Address",
			"IncraKey" => "Code",
			"Note" => "Note",
			"Location" => "Location",
			"Key" => "Key",
			"FieldNote" => "Observation",
			"CadastralReference" => "Reference",
			"Denomination" or "PropertyName" => "Name",
			"Municipality" => "City",
			_ => null,
		};
	}

	/// <summary>
	/// O comando que escreve o dado da linha &#8211; o _DADOSIMOVEL, para um dado
	/// do imovel; senao, o comando da origem da linha. Nulo para o que nao e
	/// escrita nenhuma.
	/// </summary>
	public static string? CommandOf(GeoStampFieldRow row)
	{
		// Any row tied to a property data item is written by _DADOSIMOVEL, whatever its Source
		// says; Source only decides for rows with no data item.
		if (DataOf(row) is not null)
			return DataCommand;
		// A Data row with nothing missing has no edit command and yields null; a Data row that
		// still lacks something is sent to _DADOSPROJETO.
		return row.Source switch
		{
			GeoStampSource.Projeto => ProjectCommand,
			GeoStampSource.Planta => SheetCommand,
			GeoStampSource.Arquivo => SaveCommand,
			GeoStampSource.Sgl => PropertyCommand,
			GeoStampSource.Modelo => ModelCommand,
			GeoStampSource.Imovel when row.Missing.Count > 0 => ProjectCommand,
			_ => null,
		};
	}

	/// <summary>
	/// De onde a linha vem &#8211; o catalogo onde a escrita acontece, para dado
	/// bruto; ou, senao, a fonte como ela veio.
	/// </summary>
	public static string SourceName(GeoStampFieldRow row)
		=> DataOf(row) is not null ? "GEOROAD_GEOSTAMP_DATA"
			: row.Source switch
			{
				GeoStampSource.Modelo => "Carimbo do desenho",
				GeoStampSource.Projeto or GeoStampSource.Imovel => "GEOROAD_GEOSTAMP_CATALOGO",
				GeoStampSource.Planta => "Dado informado",
				GeoStampSource.Sgl => "Calculado",
				_ => "Ausente",
			};
}
