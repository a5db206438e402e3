/*
 * Holds a named dimension style that stores only the variables set on it, in a case-insensitive
 * dictionary, and falls back to each variable's default from DimensionVariables when read. Every
 * read and write goes through the indexer, which looks the name up and keys storage by the
 * definition's Name, so different spellings of one variable share an entry. The typed helpers and
 * named properties all read through that indexer. Clone and With build copies through CopyFrom,
 * Differences compares two styles across DimensionVariables.All, and Iso25 fills a new style with
 * preset values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTia.Core.Model
{
    public sealed class DimensionStyle
    {
        readonly string CAD;
        /// <summary>
        /// Only explicitly set variables live here, so unset ones report defaults and CopyFrom
        /// carries over just the explicit settings.
        /// </summary>
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DimensionStyle(string name) { CAD = name; }
        public string Name => CAD;

        /// <summary>A DIMVAR by name, always holding a correctly-typed value.</summary>
        public object this[string variable]
        {
            get
            {
                // An unknown name throws rather than yielding null, and the key is the
                // definition's Name, not the caller's spelling.
                var def = DimensionVariables.Find(variable) ?? throw new ArgumentException(SystemVariables.iq() + variable, SystemVariables.iR());
                return values.TryGetValue(def.Name, out var v) ? v : def.Default;
            }
            set
            {
                var def = DimensionVariables.Find(variable) ?? throw new ArgumentException(SystemVariables.iq() + variable, SystemVariables.iR());
                // The value is normalized against its definition before storage, so the typed
                // getters below can convert it.
                values[def.Name] = DimensionVariables.Normalize(def, value);
            }
        }

        /// <summary>
        /// Real and Int convert whatever the indexer yields using the invariant culture. Text casts
        /// directly, so it throws InvalidCastException when the stored value is not a string.
        /// </summary>
        public double Real(string variable) => Convert.ToDouble(this[variable], CultureInfo.InvariantCulture);
        public int Int(string variable) => Convert.ToInt32(this[variable], CultureInfo.InvariantCulture);
        /// <summary>
        /// Any nonzero integer counts as on, for example 1 or -1.
        /// </summary>
        public bool On(string variable) => Int(variable) != 0;
        public string Text(string variable) => (string)this[variable];

        /// <summary>
        /// A scale of zero or less, such as 0 or -2, gives 1.0, so sizes multiplied by Scale are
        /// never zeroed or flipped.
        /// </summary>
        public double Scale => Real(SystemVariables.Io()) > 0 ? Real(SystemVariables.Io()) : 1.0;
        public double ArrowSize => Real(SystemVariables.hd());
        public double ExtensionOffset => Real(SystemVariables.ht());
        public double ExtensionExtension => Real(SystemVariables.hs());
        public double BaselineSpacing => Real(SystemVariables.hq());
        public double Gap => Real(SystemVariables.hx());
        public double TextHeight => Real(SystemVariables.iM());
        public string TextStyleName => Text(SystemVariables.ik());
        public int TextVertical => Int(SystemVariables.Iu());
        public int TextJustify => Int(SystemVariables.hz());
        public bool TextInsideHorizontal => On(SystemVariables.Iz());
        public bool TextOutsideHorizontal => On(SystemVariables.ie());
        public int Decimals => Int(SystemVariables.ho());
        public int AngularDecimals => Int(SystemVariables.Hq());
        /// <summary>
        /// The variable holds an integer character code, which is cast straight to char.
        /// </summary>
        public char DecimalSeparator => (char)Int(SystemVariables.hr());
        public double TickSize => Real(SystemVariables.ii());
        public double CenterMark => Real(SystemVariables.hk());

        public void CopyFrom(DimensionStyle from)
        {
            // This replaces the values rather than merging them: a variable set here but not in
            // from reverts to its default. Name is left unchanged.
            values.Clear();
            foreach (var (name, value) in from.values) values[name] = value;
        }

        public DimensionStyle Clone(string? name = null)
        {
            // A null name keeps this style's name.
            var copy = new DimensionStyle(name ?? Name);
            copy.CopyFrom(this);
            return copy;
        }

        public DimensionStyle With(IReadOnlyDictionary<string, object>? overrides)
        {
            var copy = Clone();
            // Overrides go through the indexer, so an unknown name throws and each value is
            // normalized. The original style stays untouched, and null overrides return a plain
            // copy.
            if (overrides != null) foreach (var (name, value) in overrides) copy[name] = value;
            return copy;
        }

        /// <summary>DIMVARs that differ between two styles.</summary>
        public IEnumerable<DimensionVariable> Differences(DimensionStyle other, bool exact = false)
            => DimensionVariables.All.Where(v => exact
                ? !DimensionVariables.SameValueExact(v, this[v.Name], other[v.Name])
                : !DimensionVariables.SameValue(v, this[v.Name], other[v.Name]));

        public static DimensionStyle Iso25(string name = "ISO-25")
        {
            // This starts from an empty style, so any variable not assigned below keeps its
            // definition default.
            var style = new DimensionStyle(name);
            style[SystemVariables.hd()] = 2.5;
            style[SystemVariables.hk()] = 2.5;
            style[SystemVariables.hq()] = 3.75;
            style[SystemVariables.hs()] = 1.25;
            style[SystemVariables.ht()] = 0.625;
            style[SystemVariables.hx()] = 0.625;
            style[SystemVariables.iM()] = 2.5;
            style[SystemVariables.Iu()] = 1;
            style[SystemVariables.Iz()] = 0;
            style[SystemVariables.ie()] = 0;
            style[SystemVariables.ho()] = 2;
            style[SystemVariables.Iv()] = 2;
            style[SystemVariables.Hs()] = 3;
            style[SystemVariables.Hx()] = 3;
            style[SystemVariables.Ht()] = 0.0394;
            style[SystemVariables.hr()] = 44;
            style[SystemVariables.iP()] = 8;
            style[SystemVariables.iN()] = 8;
            style[SystemVariables.ig()] = 0;
            style[SystemVariables.id()] = 1;
            style[SystemVariables.If()] = SystemVariables.ir();
            style[SystemVariables.Id()] = SystemVariables.ir();
            style[SystemVariables.Ie()] = SystemVariables.ir();
            return style;
        }

        public override string ToString() => Name;
    }
}
