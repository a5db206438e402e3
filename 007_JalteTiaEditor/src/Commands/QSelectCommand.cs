/*
 * Implements a quick-select command. It gathers a scope, a type pattern, a property, an operator,
 * a value and an include/exclude mode, then replaces the editor selection with the entities that
 * pass. RunAsync asks the prompts in a fixed order and returns without touching the selection on
 * any cancel, while Filter applies the same logic without prompts. Both rely on TryBuildPredicate
 * to turn the property, operator and value into a Func<Entity, bool>, and on MatchesType for the
 * type pattern. An entity is kept when the combined test equals the include flag.
 */
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Mirrors QSELECT: builds a selection set by entity type or by a property filter with comparison operators.</summary>
public sealed class QSelectCommand : EditorCommand
{
    /// <summary>
    /// Each keyword list is parsed once, when the type is initialized, and is shared by every run.
    /// </summary>
    private static readonly KeywordList ApplyKeywords = KeywordList.Parse(aho.aqe.Xi(), aho.aqe.XJ());
    private static readonly KeywordList PropertyKeywords = KeywordList.Parse(aho.aqe.Xj(), aho.aqe.XK());
    private static readonly KeywordList OperatorKeywords = KeywordList.Parse(aho.aqe.Xk(), aho.aqe.XL());
    private static readonly KeywordList ModeKeywords = KeywordList.Parse(aho.aqe.Xl(), aho.aqe.XM());

    /// <summary>
    /// Name and LocalName return the same string.
    /// </summary>
    public override string Name => aho.aqe.Xc();
    public override string LocalName => aho.aqe.Xc();
    public override string Description => aho.aqe.XD();

    public const string ApplyPrompt = "Aplicar a [Desenho inteiro/Seleção atual] <Seleção atual>:";

    public const string TypePrompt = "Tipo de objeto (LINE, CIRCLE, INSERT... ou * para todos) <*>:";
    public const string PropertyPrompt = "Propriedade [Cor/CAmada/TIpolinha/escalaTL/ESplinha] <CAmada>:";
    public const string OperatorPrompt = "Operador [Igual/Diferente/MAior/MEnor/Tudo] <Igual>:";
    public const string ValuePrompt = "Valor:";
    public const string ModePrompt = "Como aplicar [Incluir/Excluir] <Incluir>:";

    public override async Task RunAsync(EditorSession session)
    {
        // The pick-first selection is taken before any prompt. The apply question is asked only
        // when it holds at least one entity; otherwise the scope stays as all selectable entities
        // of the current space.
        var pickFirst = session.Ui.TakePickFirstSelection();

        IEnumerable<Entity> scope = session.Document.CurrentSpace.Entities.Where(EditorSession.IsSelectable);
        if (pickFirst.Count > 0)
        {
            var apply = await session.GetKeywordAsync(new KeywordPrompt { Message = ApplyPrompt, Keywords = ApplyKeywords, Default = aho.aqe.aGr() });
            if (apply.IsCancel) return;
            // Only the keyword equal to the prompt's default narrows the scope to the pick-first
            // set, and any other accepted keyword keeps the whole space.
            if (apply.Keyword == aho.aqe.aGr()) scope = pickFirst;
        }

        var typePrompt = await session.GetStringAsync(TypePrompt, false);
        if (typePrompt.IsCancel) return;
        // Blank or whitespace-only input becomes the same token that MatchesType treats as
        // match-all.
        var typeSpec = typePrompt.Text.Trim().Length == 0 ? aho.aqe.RR() : typePrompt.Text.Trim();

        var propertyKeyword = await session.GetKeywordAsync(new KeywordPrompt { Message = PropertyPrompt, Keywords = PropertyKeywords, Default = aho.aqe.Xe() });
        if (propertyKeyword.IsCancel) return;

        var operatorKeyword = await session.GetKeywordAsync(new KeywordPrompt { Message = OperatorPrompt, Keywords = OperatorKeywords, Default = aho.aqe.aGt() });
        if (operatorKeyword.IsCancel) return;

        // The filter starts as accept-all. When the operator keyword equals the value from
        // aho.aqe.Xd(), no value is asked and only the type test filters.
        Func<Entity, bool> match = _ => true;
        if (operatorKeyword.Keyword != aho.aqe.Xd())
        {
            // The value prompt repeats until the value parses for the chosen property, printing
            // the error each time. Only a cancel leaves the loop without a predicate.
            while (true)
            {
                var valuePrompt = await session.GetStringAsync(ValuePrompt, false);
                if (valuePrompt.IsCancel) return;
                var value = valuePrompt.Text.Trim();

                if (TryBuildPredicate(propertyKeyword.Keyword, operatorKeyword.Keyword, value, out match, out var error)) break;
                session.WriteLine(error);
            }
        }

        var modeKeyword = await session.GetKeywordAsync(new KeywordPrompt { Message = ModePrompt, Keywords = ModeKeywords, Default = aho.aqe.aGV() });
        if (modeKeyword.IsCancel) return;
        // Include is false only for the keyword returned by aho.aqe.aGv(), so the default keeps it
        // true.
        var include = modeKeyword.Keyword != aho.aqe.aGv();

        // The combined test is compared with include, so exclude mode keeps entities that fail
        // either the type or the property check. For example, a matching entity is kept when
        // include is true and dropped when it is false.
        var result = scope.Where(e => (MatchesType(e, typeSpec) && match(e)) == include).ToList();
        // The same list becomes both the stored previous selection and the UI selection before the
        // count is printed.
        session.PreviousSelection = result;
        session.Ui.SetSelection(result);
        session.WriteLine($"{result.Count}{aho.aqe.aGW()}");
    }

    /// <summary>Matches a type token: * means all; otherwise a wildcard match over the DXF name or display name.</summary>
    public static bool MatchesType(Entity e, string spec)
        => spec == aho.aqe.RR() || WildcardPattern.IsMatch(e.DxfName, spec) || WildcardPattern.IsMatch(e.DisplayName, spec);

    /// <summary>Filters <paramref name="scope"/> as QSELECT does: an entity is kept when matching both the type and the property test equals <paramref name="include"/>.</summary>
    public static List<Entity> Filter(IEnumerable<Entity> scope, string typeSpec, string property, string op, string value, bool include, out string error)
    {
        error = string.Empty;
        Func<Entity, bool> match = _ => true;
        // Returns null, with error set by TryBuildPredicate, when the value cannot be parsed, so
        // the result must be checked before use.
        if (op != aho.aqe.Xd() && !TryBuildPredicate(property, op, value.Trim(), out match, out error)) return null;

        return scope.Where(e => (MatchesType(e, typeSpec) && match(e)) == include).ToList();
    }

    /// <summary>
    /// Compares an entity property with a value within a small tolerance.
    /// Returns -1, 0 or 1.
    /// </summary>
    internal static int? Compare(double entityValue, double value)
        => entityValue < value - 1e-9 ? -1 : entityValue > value + 1e-9 ? 1 : 0;

    private static bool TryBuildPredicate(string property, string op, string value, out Func<Entity, bool> predicate, out string error)
    {
        // The predicate defaults to reject-all, so a false return never leaves it null.
        predicate = _ => false;
        error = string.Empty;

        if (property == aho.aqe.XE())
        {
            if (!PropertyEdits.TryParseColor(value, out var target)) { error = aho.aqe.Lv(); return false; }

            // For these two operators the target's Index must lie in 1..255. Entity colors outside
            // that range map to NaN, which Compare reports as 0, so those entities never satisfy
            // the > 0 or < 0 test.
            if (op == aho.aqe.XG() || op == aho.aqe.Xg())
            {
                var targetAci = target.Index;
                if (targetAci is < 1 or > 255) { error = aho.aqe.XH(); return false; }
                predicate = WithNumericComparison(e => e.Color.Index is < 1 or > 255 ? double.NaN : e.Color.Index, targetAci);
                return true;
            }

            // Every other operator compares whole color values; the operator from Xh() negates
            // equality and any remaining one tests equality.
            predicate = op == aho.aqe.Xh() ? e => e.Color != target : e => e.Color == target;
            return true;
        }
        if (property == aho.aqe.Xe())
        {
            // Layer and linetype names are matched with WildcardPattern against the trimmed value
            // as typed.
            predicate = WithOperator(e => e.Layer.Name, value);
            return true;
        }
        if (property == aho.aqe.XF())
        {
            predicate = WithOperator(e => e.LineTypeName, value);
            return true;
        }
        if (property == aho.aqe.Xf())
        {
            // The scale is compared within Compare's 1e-9 tolerance, so an entity scale of
            // 1.0000000005 counts as equal to a value of 1.
            if (!InputParser.TryParseNumber(value, out var number)) { error = aho.aqe.Lz(); return false; }
            predicate = WithNumericComparison(e => e.LineTypeScale, number);
            return true;
        }

        // Any property keyword not matched above falls through to the lineweight branch.
        if (!TryParseLineWeight(value, out var lineWeight)) { error = aho.aqe.XI(); return false; }
        predicate = WithNumericComparison(e => e.LineWeight.Value, lineWeight);
        return true;

        // Maps the operator to a sign test on Compare. Any operator not named in the first three
        // checks, including the default one, tests equality.
        Func<Entity, bool> WithNumericComparison(Func<Entity, double> getter, double threshold)
        {
            if (op == aho.aqe.XG()) return e => Compare(getter(e), threshold) > 0;
            if (op == aho.aqe.Xg()) return e => Compare(getter(e), threshold) < 0;
            if (op == aho.aqe.Xh()) return e => Compare(getter(e), threshold) != 0;
            return e => Compare(getter(e), threshold) == 0;
        }

        Func<Entity, bool> WithOperator(Func<Entity, string> getter, string pattern)
        {
            // Only the Xh() operator negates the wildcard match; every other operator, comparison
            // ones included, keeps a plain match for names.
            if (op == aho.aqe.Xh()) return e => !WildcardPattern.IsMatch(getter(e), pattern);
            return e => WildcardPattern.IsMatch(getter(e), pattern);
        }
    }

    private static bool TryParseLineWeight(string text, out short value)
    {
        var weight = default(JalteTia.Core.Model.LineWeight);
        // The parsed weight's Value is copied out whether or not parsing succeeded, and
        // TryBuildPredicate uses it only when the returned flag is true.
        var ok = JalteTia.Core.Model.LineWeight.TryParse(text, out weight);
        value = weight.Value;
        return ok;
    }
}
