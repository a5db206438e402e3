/*
 * Builds property-palette rows for dimensions, raster images and paper viewports, and also holds
 * geometry helpers for measurement text, normals, polyline areas and hatch areas. AddDimensionRows
 * puts the dimension, this builder and the dimension's effective style into one DimensionScope.
 * Its row helpers and change callbacks then read from that shared scope, and the dimension's type
 * decides which rows are added and which are flagged. The image and viewport methods work the same
 * way: they load the entity into a small state object and pass that object's setters as row
 * callbacks. The area helpers use the shoelace sum; the polyline version adds arc segments for
 * bulges, and the hatch version subtracts the smaller loops from the largest one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Editor;

public static partial class PropertyPalette
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Adds dimension rows in a fixed call order, grouped by the first argument of each call.
        /// All style-backed values come from scope.effectiveStyle. The isRadial and isAngular tests
        /// below control both which calls run and the trailing flags some rows receive.
        /// </summary>
        private void AddDimensionRows(Dimension dimension)
        {
            var scope = new DimensionScope();

            scope.dimension = dimension;
            scope.builder = this;
            // The style is resolved against the document once, before any row is added, because
            // the branch choices and every style-backed row below read it through the scope.
            scope.effectiveStyle = scope.dimension.EffectiveStyle(document);

            // Diameter and Radius count as radial, and Angular and Angular3Point count as angular,
            // so the two flags are never both true. Every other type is neither and takes the
            // non-radial, non-angular paths.
            bool isRadial = scope.dimension.Type == DimensionType.Diameter || scope.dimension.Type == DimensionType.Radius;
            bool isAngular = scope.dimension.Type == DimensionType.Angular || scope.dimension.Type == DimensionType.Angular3Point;

            int value;
            string separator, toleranceDisplay;
            bool hasTolerance, altToleranceDisabled;
            // The options for the style-name row are every name in document.DimensionStyles, in
            // document order; edits are handed to scope.ParseStyleName.
            this.AddRow(aho.aqe.BW(), aho.aqe.BO(), scope.dimension.StyleName, scope.ParseStyleName, document.DimensionStyles.Select(static style => style.Name).ToList(), false);
            this.AddRow(aho.aqe.BW(), aho.aqe.bZ(), aho.aqe.BX());

            // Radial dimensions get their own set of rows. radialScope.scope is set to the shared
            // scope, so these rows read and edit the same dimension and style as the rest of the
            // method.
            if (isRadial)
            {
                var radialScope = new z();

                radialScope.scope = scope;
                radialScope.scope.OptionalTextRow(aho.aqe.Mv(), aho.aqe.MW(), null);
                radialScope.scope.OnOffRow(aho.aqe.bj(), aho.aqe.bK(), aho.aqe.Lt(), false, false);
                radialScope.centerMark = radialScope.scope.effectiveStyle.Real(aho.aqe.Mw());
                // The sign of the stored real picks the label: positive selects the first option,
                // negative the second, and zero the third. For example, -2.5 shows the second
                // label, and the size row below shows 2.5 because it formats Math.Abs of the
                // value.
                this.AddRow(aho.aqe.bj(), aho.aqe.MX(), radialScope.centerMark > 0.0 ? aho.aqe.MY() : radialScope.centerMark < 0.0 ? aho.aqe.Mx() : aho.aqe.hu(), radialScope.ParseMarkKind, new[] { aho.aqe.MY(), aho.aqe.Mx(), aho.aqe.hu() }, false);
                this.AddRow(aho.aqe.bj(), aho.aqe.My(), FormatDistance(Math.Abs(radialScope.centerMark)), radialScope.ParseMarkSize, null, false);
                radialScope.scope.TextRow(aho.aqe.bj(), aho.aqe.MZ(), aho.aqe.Mz());
                radialScope.scope.ChoiceRow(aho.aqe.bj(), aho.aqe.mA(), aho.aqe.ma(), PrimaryChoices, true, false);
                radialScope.scope.DistanceRow(aho.aqe.bj(), aho.aqe.mB(), aho.aqe.mb());
                radialScope.scope.ScaleRow(aho.aqe.bj(), aho.aqe.mC(), aho.aqe.mc());
                radialScope.scope.TextRow(aho.aqe.bj(), aho.aqe.mD(), aho.aqe.md());
                radialScope.scope.ScaleRow(aho.aqe.bj(), aho.aqe.mE(), aho.aqe.me());
                radialScope.scope.OnOffRow(aho.aqe.bj(), aho.aqe.mF(), aho.aqe.mf(), false, false);
                radialScope.scope.DistanceRow(aho.aqe.bj(), aho.aqe.mG(), aho.aqe.mg());
                radialScope.scope.OnOffRow(aho.aqe.bj(), aho.aqe.mH(), aho.aqe.mh(), false, false);
            }
            else
            {
                scope.OptionalTextRow(aho.aqe.mI(), aho.aqe.mi(), aho.aqe.MW());
                scope.OptionalTextRow(aho.aqe.mJ(), aho.aqe.MW(), aho.aqe.mi());
                scope.OnOffRow(aho.aqe.bj(), aho.aqe.bK(), aho.aqe.Lt(), false, false);
                scope.TextRow(aho.aqe.bj(), aho.aqe.MZ(), aho.aqe.Mz());
                scope.TextRow(aho.aqe.bj(), aho.aqe.mj(), aho.aqe.md());
                scope.ChoiceRow(aho.aqe.bj(), aho.aqe.mK(), aho.aqe.mk(), PrimaryChoices, true, false);
                scope.ChoiceRow(aho.aqe.bj(), aho.aqe.mL(), aho.aqe.ma(), PrimaryChoices, true, false);
                scope.DistanceRow(aho.aqe.bj(), aho.aqe.mB(), aho.aqe.mb());
                scope.ScaleRow(aho.aqe.bj(), aho.aqe.mC(), aho.aqe.mc());
                scope.OnOffRow(aho.aqe.bj(), aho.aqe.ml(), aho.aqe.mM(), false, false);
                scope.ScaleRow(aho.aqe.bj(), aho.aqe.mm(), aho.aqe.me());
                scope.ScaleRow(aho.aqe.bj(), aho.aqe.mN(), aho.aqe.mn());
                scope.ChoiceRow(aho.aqe.bj(), aho.aqe.mO(), aho.aqe.mo(), PrimaryChoices, true, false);
                scope.ChoiceRow(aho.aqe.bj(), aho.aqe.mP(), aho.aqe.mp(), PrimaryChoices, true, false);
                scope.ChoiceRow(aho.aqe.bj(), aho.aqe.mQ(), aho.aqe.mq(), SecondaryChoices, false, false);
                // This row's flag is the negation of the style switch under the same key that the
                // choice row just above edits. Changing that choice therefore decides how this row
                // is built the next time the rows are generated.
                scope.OnOffRow(aho.aqe.bj(), aho.aqe.mR(), aho.aqe.mr(), !scope.effectiveStyle.On(aho.aqe.mq()), false);
                scope.DistanceRow(aho.aqe.bj(), aho.aqe.mG(), aho.aqe.mg());
                scope.OnOffRow(aho.aqe.bj(), aho.aqe.mS(), aho.aqe.mf(), false, false);
                scope.OnOffRow(aho.aqe.bj(), aho.aqe.ms(), aho.aqe.mh(), false, false);
            }

            // The integer picks how the colour row reads. Value 1 and value 0 map to the same two
            // labels that open colorOptions. Any other value shows the indexed colour stored under
            // a second key, clamped to 1..255, so a stored 300 shows colour 255 and a stored 0
            // shows colour 1.
            value = scope.effectiveStyle.Int(aho.aqe.mT());
            string colorSection = aho.aqe.bA(), colorName = aho.aqe.mt(), colorValue;
            switch (value)
            {
                case 1: colorValue = aho.aqe.mu();
                    break;
                case 0:
                    colorValue = aho.aqe.hu();
                    break;
                default: colorValue = PropertyPalette.ColorText(CadColor.FromIndex(Math.Clamp(scope.effectiveStyle.Int(aho.aqe.mU()), 1, 255)));
                    break;
            }
            // label is reused below for the text of a different row, so it only holds the second
            // colour option until the next switch overwrites it.
            string noneLabel = aho.aqe.hu(), label = aho.aqe.mu();
            string[] colorOptions = [noneLabel, label, .. ColorNames];
            this.AddRow(colorSection, colorName, colorValue, scope.a, colorOptions, false);

            // Angular dimensions skip this row. For the others, stored value 1 and stored value 2
            // each get their own label, and any other value, including 0 and negatives, falls to
            // the default label.
            if (!isAngular)
            {
                switch (scope.effectiveStyle.Int(aho.aqe.mV()))
                {
                    case 1: label = aho.aqe.mv();
                        break;
                    case 2: label = aho.aqe.mW();
                        break;
                    default: label = aho.aqe.mw();
                        break;
                }
                this.AddRow(aho.aqe.bA(), aho.aqe.mX(), label);
            }

            scope.DistanceRow(aho.aqe.bA(), aho.aqe.mx(), aho.aqe.mY());
            scope.OnOffRow(aho.aqe.bA(), aho.aqe.bk(), aho.aqe.LU(), false, true);
            scope.OnOffRow(aho.aqe.bA(), aho.aqe.my(), aho.aqe.mZ(), false, false);
            // The trailing isRadial keeps this row for radial dimensions but changes how it is
            // flagged. By contrast, the rows inside the if (!isRadial) blocks are left out
            // entirely.
            scope.ChoiceRow(aho.aqe.bA(), aho.aqe.mz(), aho.aqe.NA(), PrimaryChoices, false, isRadial);
            if (!isRadial)
            {
                scope.NumberedChoiceRow(aho.aqe.bA(), aho.aqe.Na(), aho.aqe.NB(), new[]
                {
                    (0, aho.aqe.Nb()),
                    (1, aho.aqe.NC()),
                    (2, aho.aqe.Nc()),
                    (3, aho.aqe.ND()),
                    (4, aho.aqe.Nd()),
                }, false);
            }
            // Each pair ties a stored integer to its label, so the label is found by value and not
            // by its position in the list.
            scope.NumberedChoiceRow(aho.aqe.bA(), aho.aqe.NE(), aho.aqe.Ne(), new[]
            {
                (0, aho.aqe.Nb()),
                (1, aho.aqe.NF()),
                (2, aho.aqe.bH()),
                (3, aho.aqe.Nf()),
                (4, aho.aqe.NG()),
            }, isRadial);
            string styleSection = aho.aqe.bA(), styleName = aho.aqe.Bn(), styleValue = scope.effectiveStyle.Text(aho.aqe.Ng());
            Func<string, (string, Action)> styleChanged = scope.B;
            List<string> styleOptions = document.TextStyles.Select(static style => style.Name).ToList();
            this.AddRow(styleSection, styleName, styleValue, styleChanged, styleOptions, false);
            scope.ChoiceRow(aho.aqe.bA(), aho.aqe.NH(), aho.aqe.Nh(), PrimaryChoices, false, isRadial);
            // TextMiddlePoint is used when TextLocation is null. The X and Y rows both start from
            // this one point, and their edits go through scope.SetTextX and scope.SetTextY.
            scope.textPosition = scope.dimension.TextLocation ?? scope.dimension.TextMiddlePoint;
            this.DistanceRow(aho.aqe.bA(), aho.aqe.NI(), scope.textPosition.X, scope.SetTextX, false);
            this.DistanceRow(aho.aqe.bA(), aho.aqe.Ni(), scope.textPosition.Y, scope.SetTextY, false);
            this.AngleRow(aho.aqe.bA(), aho.aqe.NJ(), scope.dimension.TextRotation, scope.SetTextRotation);
            // The style switch picks which of two labels shows, and the options list repeats the
            // same two labels with the off label first.
            this.AddRow(aho.aqe.bA(), aho.aqe.Nj(), scope.effectiveStyle.On(aho.aqe.NK()) ? aho.aqe.NL() : aho.aqe.Nk(), scope.b, new[] { aho.aqe.Nk(), aho.aqe.NL() }, false);
            // The measurement is formatted as an angle for angular types and as a distance for all
            // other types.
            this.AddRow(aho.aqe.bA(), aho.aqe.Cg(), isAngular ? this.FormatAngle(scope.dimension.Measurement) : this.FormatDistance(scope.dimension.Measurement));
            this.AddRow(aho.aqe.bA(), aho.aqe.CH(), scope.dimension.TextOverride, scope.ParseTextOverride, null, false);
            scope.ChoiceRow(aho.aqe.jt(), aho.aqe.Nl(), aho.aqe.NM(), SecondaryChoices, false, false);
            if (!isRadial)
            {
                scope.ChoiceRow(aho.aqe.jt(), aho.aqe.Nm(), aho.aqe.NN(), PrimaryChoices, true, false);
            }
            scope.OnOffRow(aho.aqe.jt(), aho.aqe.Nn(), aho.aqe.NO(), false, true);
            // The stored integers are listed as 3, 1, 2, 0. Matching is done on the integer, so
            // this list order does not change which value a label writes.
            scope.NumberedChoiceRow(aho.aqe.jt(), aho.aqe.jt(), aho.aqe.No(), new[]
            {
                (3, aho.aqe.NP()),
                (1, aho.aqe.Np()),
                (2, aho.aqe.bA()),
                (0, aho.aqe.NQ()),
            }, isRadial);
            scope.ChoiceRow(aho.aqe.jt(), aho.aqe.Nq(), aho.aqe.NR(), SecondaryChoices, false, isRadial);
            scope.NumberedChoiceRow(aho.aqe.jt(), aho.aqe.Nr(), aho.aqe.NS(), new[]
            {
                (0, aho.aqe.Ns()),
                (1, aho.aqe.NT()),
                (2, aho.aqe.Nt()),
            }, false);

            // The separator is stored as an integer character code and shown as a one-character
            // string, so a stored 44 displays ",". The cast keeps only the low 16 bits of larger
            // values.
            separator = ((char)scope.effectiveStyle.Int(aho.aqe.I())).ToString();
            this.AddRow(aho.aqe.NU(), aho.aqe.Nu(), separator, scope.c, new[] { aho.aqe.ao(), aho.aqe.hU(), aho.aqe.bn() }, false);
            scope.TextRowWithFallback(aho.aqe.NU(), aho.aqe.NV(), aho.aqe.Nv(), aho.aqe.Im(), false);
            // Angular dimensions get a row set with its own precision and choice rows. The other
            // branch adds extra rows for linear types only, guarded by the inner !isRadial checks.
            if (isAngular)
            {
                scope.AffixedTextRow(aho.aqe.NU(), aho.aqe.NW(), aho.aqe.Nw(), aho.aqe.NX(), null, null, false);
                scope.IntRow(aho.aqe.NU(), aho.aqe.Nx(), aho.aqe.NY(), 0, 8, false, aho.aqe.D());
                scope.NumberedChoiceRow(aho.aqe.NU(), aho.aqe.Ny(), aho.aqe.NZ(), new[]
                {
                    (0, aho.aqe.Nz()),
                    (1, aho.aqe.nA()),
                    (2, aho.aqe.na()),
                    (3, aho.aqe.nB()),
                }, false);
            }
            else
            {
                if (!isRadial)
                {
                    this.AddRow(aho.aqe.NU(), aho.aqe.nb(), scope.effectiveStyle.Text(aho.aqe.nC()), scope.D, null, false);
                }
                scope.OnOffRow(aho.aqe.NU(), aho.aqe.nc(), aho.aqe.nD(), false, false);
                scope.OnOffRow(aho.aqe.NU(), aho.aqe.nd(), aho.aqe.nE(), false, true);
                if (!isRadial)
                {
                    scope.OnOffRow(aho.aqe.NU(), aho.aqe.ne(), aho.aqe.nF(), true, false);
                }
                scope.NumberedChoiceRow(aho.aqe.NU(), aho.aqe.nf(), aho.aqe.nG(), new[]
                {
                    (1, aho.aqe.ng()),
                    (2, aho.aqe.nH()),
                    (3, aho.aqe.nh()),
                    (4, aho.aqe.nI()),
                    (5, aho.aqe.ni()),
                    (6, aho.aqe.nJ()),
                }, false);
                scope.AffixedTextRow(aho.aqe.NU(), aho.aqe.T(), aho.aqe.Nw(), aho.aqe.NX(), aho.aqe.nj(), aho.aqe.nK(), false);
                scope.IntRow(aho.aqe.NU(), aho.aqe.nk(), aho.aqe.h(), 0, 8, false, aho.aqe.nL());
            }

            // The alternate-unit rows are added only for non-angular types. altEnabled reads the
            // same style key that the first choice row edits, and each later row in this block
            // receives !altEnabled, so they are all flagged when that switch is off.
            if (!isAngular)
            {
                var altScope = new aD();

                altScope.scope = scope;
                bool altEnabled = altScope.scope.effectiveStyle.On(aho.aqe.nl());
                altScope.scope.ChoiceRow(aho.aqe.nM(), aho.aqe.nm(), aho.aqe.nl(), SecondaryChoices, false, false);

                altScope.scope.NumberedChoiceRow(aho.aqe.nM(), aho.aqe.nN(), aho.aqe.nn(), new[]
                {
                    (1, aho.aqe.ng()),
                    (2, aho.aqe.nH()),
                    (3, aho.aqe.nh()),
                    (4, aho.aqe.nO()),
                    (5, aho.aqe.no()),
                    (6, aho.aqe.nI()),
                    (7, aho.aqe.ni()),
                    (8, aho.aqe.nJ()),
                }, !altEnabled);

                altScope.scope.IntRow(aho.aqe.nM(), aho.aqe.nP(), aho.aqe.np(), 0, 8, !altEnabled, aho.aqe.nL());
                altScope.scope.OnOffRow(aho.aqe.nM(), aho.aqe.nQ(), aho.aqe.nq(), !altEnabled, false);
                altScope.scope.OnOffRow(aho.aqe.nM(), aho.aqe.nR(), aho.aqe.nr(), !altEnabled, true);

                if (!isRadial)
                {
                    altScope.scope.OnOffRow(aho.aqe.nM(), aho.aqe.nS(), aho.aqe.ns(), true, false);
                }
                // The integer is a bit set. Bits 4 and 8 drive the two flag rows, and the low two
                // bits drive the two text rows. For example, 6 sets bit 4 and leaves a low value
                // of 2: the first text row shows the Bx label (for 0 or 2) and the second shows BX
                // (it needs 0 or 3).
                altScope.zeroSuppression = altScope.scope.effectiveStyle.Int(aho.aqe.nT());
                altScope.scope.FlagRow(aho.aqe.nM(), aho.aqe.nt(), (altScope.zeroSuppression & 4) != 0, altScope.A, !altEnabled);
                altScope.scope.FlagRow(aho.aqe.nM(), aho.aqe.nU(), (altScope.zeroSuppression & 8) != 0, altScope.a, !altEnabled);
                value = altScope.zeroSuppression & 3;
                this.AddRow(aho.aqe.nM(), aho.aqe.nu(), value == 0 || value == 2 ? aho.aqe.Bx() : aho.aqe.BX());
                // The low bits are masked again only so the second row's test reads the same way;
                // the value is unchanged from the line above.
                value = altScope.zeroSuppression & 3;
                this.AddRow(aho.aqe.nM(), aho.aqe.nV(), value == 0 || value == 3 ? aho.aqe.Bx() : aho.aqe.BX());
                altScope.scope.TextRowWithFallback(aho.aqe.nM(), aho.aqe.nv(), aho.aqe.nW(), aho.aqe.nw(), false);
                if (!isRadial)
                {
                    this.AddRow(aho.aqe.nM(), aho.aqe.nX(), altScope.scope.effectiveStyle.Text(aho.aqe.nx()), altScope.scope.d, null, false);
                }
            }

            // The display mode is chosen in this order: the first switch on gives Ob. Otherwise,
            // with the second switch off, the sign of a stored real picks OB (negative) or Mg.
            // Otherwise the two tolerance limits are compared, equal within 1e-12 giving Oa and
            // different giving OA. For example, with limits 0.1 and 0.1 the result is Oa.
            toleranceDisplay = scope.effectiveStyle.On(aho.aqe.nY())
                ? aho.aqe.Ob()
                : !scope.effectiveStyle.On(aho.aqe.ny())
                ? scope.effectiveStyle.Real(aho.aqe.mZ()) < 0.0
                    ? aho.aqe.OB()
                    : aho.aqe.Mg()
                : Math.Abs(scope.effectiveStyle.Real(aho.aqe.nZ()) - scope.effectiveStyle.Real(aho.aqe.nz())) < 1e-12
                ? aho.aqe.Oa()
                : aho.aqe.OA();
            // The three modes Ob, Oa and OA count as having a tolerance; Mg and OB do not. Rows
            // further down receive !hasTolerance.
            hasTolerance = toleranceDisplay != aho.aqe.Mg() && toleranceDisplay != aho.aqe.OB();
            // scope.bpq and scope.bpQ differ only in the case of the last letter and are read from
            // different style keys. bpq drives the rows at the end of the method, and bpQ drives
            // the middle flag rows.
            scope.bpq = scope.effectiveStyle.Int(aho.aqe.OC());
            // The alternate tolerance rows are flagged for angular types, when the alternate-unit
            // switch is off, or when there is no tolerance. Any one of these is enough.
            altToleranceDisabled = isAngular || !scope.effectiveStyle.On(aho.aqe.nl()) || !hasTolerance;
            if (!isAngular)
            {
                value = scope.bpq & 3;
                this.AddRow(aho.aqe.Oc(), aho.aqe.OD(), value == 0 || value == 3 ? aho.aqe.Bx() : aho.aqe.BX());
            }
            this.AddRow(aho.aqe.Oc(), aho.aqe.Od(), aho.aqe.OE());
            // The five options cover every result the chain above can produce, so the current
            // value always appears among them.
            this.AddRow(aho.aqe.Oc(), aho.aqe.Oe(), toleranceDisplay, scope.E, new[] { aho.aqe.Mg(), aho.aqe.Oa(), aho.aqe.OA(), aho.aqe.Ob(), aho.aqe.OB() }, false);
            scope.OnOffRow(aho.aqe.Oc(), aho.aqe.OF(), aho.aqe.nZ(), !hasTolerance, false);
            scope.OnOffRow(aho.aqe.Oc(), aho.aqe.Of(), aho.aqe.nz(), !hasTolerance, false);
            scope.NumberedChoiceRow(aho.aqe.Oc(), aho.aqe.OG(), aho.aqe.Og(), new[]
            {
                (0, aho.aqe.OH()),
                (1, aho.aqe.hv()),
                (2, aho.aqe.Oh()),
            }, false);
            scope.IntRow(aho.aqe.Oc(), aho.aqe.OI(), aho.aqe.Oi(), 0, 8, !hasTolerance, aho.aqe.nL());
            scope.bpQ = scope.effectiveStyle.Int(aho.aqe.OJ());
            scope.FlagRow(aho.aqe.Oc(), aho.aqe.Oj(), (scope.bpQ & 4) != 0, scope.A, !hasTolerance);
            scope.FlagRow(aho.aqe.Oc(), aho.aqe.OK(), (scope.bpQ & 8) != 0, scope.a, !hasTolerance);
            if (!isAngular)
            {
                value = scope.bpQ & 3;
                // The two low bits of bpQ feed two rows with different tests: the first shows Bx
                // for 0 or 2, the second for 0 or 3. A stored 1 shows BX in both.
                this.AddRow(aho.aqe.Oc(), aho.aqe.Ok(), value == 0 || value == 2 ? aho.aqe.Bx() : aho.aqe.BX());
                value = scope.bpQ & 3;
                this.AddRow(aho.aqe.Oc(), aho.aqe.OL(), value == 0 || value == 3 ? aho.aqe.Bx() : aho.aqe.BX());
            }
            scope.OnOffRow(aho.aqe.Oc(), aho.aqe.Ol(), aho.aqe.OM(), !hasTolerance, true);
            if (!isAngular)
            {
                // The rows in this block use bpq rather than bpQ and receive altToleranceDisabled,
                // tying them to the alternate-unit and tolerance settings together.
                scope.IntRow(aho.aqe.Oc(), aho.aqe.Om(), aho.aqe.ON(), 0, 8, altToleranceDisabled, aho.aqe.nL());
                scope.FlagRow(aho.aqe.Oc(), aho.aqe.On(), (scope.bpq & 4) != 0, scope.B, altToleranceDisabled);
                scope.FlagRow(aho.aqe.Oc(), aho.aqe.OO(), (scope.bpq & 8) != 0, scope.b, altToleranceDisabled);
                value = scope.bpq & 3;
                this.AddRow(aho.aqe.Oc(), aho.aqe.Oo(), value == 0 || value == 2 ? aho.aqe.Bx() : aho.aqe.BX());
            }
        }

        /// <summary>
        /// Splits text at the first ordinal match of the separator and skips two characters after
        /// the match. For a match at index 3, it returns text[..3] and text[5..]. Without a match
        /// it returns an empty prefix and the whole text.
        /// </summary>
        private static (string, string) SplitMeasurement(string text)
        {
            int index = text.IndexOf(aho.aqe.Lu(), StringComparison.Ordinal);
            if (index >= 0)
            {
                return (text[..index], text[(index + 2)..]);
            }
            return (string.Empty, text);
        }

        /// <summary>
        /// An empty prefix returns the value alone, mirroring the empty prefix that
        /// SplitMeasurement gives when no separator is found. Otherwise the separator is put back
        /// between the two parts.
        /// </summary>
        private static string JoinMeasurement(string prefix, string value)
        {
            if (prefix.Length != 0)
            {
                return prefix + aho.aqe.Lu() + value;
            }
            return value;
        }

        /// <summary>
        /// The state object holds this builder and the image; its setters are the callbacks for the
        /// rows below. Brightness, contrast and fade are shown as integer rows.
        /// </summary>
        private void AddRasterImageRows(RasterImage image)
        {
            var state = new ImageState();

            state.builder = this;
            state.image = image;

            state.IntRow(aho.aqe.OP(), state.image.Brightness, state.SetBrightness);
            state.IntRow(aho.aqe.Op(), state.image.Contrast, state.SetContrast);
            state.IntRow(aho.aqe.OQ(), state.image.Fade, state.SetFade);

            // The size is the length of the axis vector times the pixel count, so a U vector of
            // length 0.5 with a pixel width of 200 gives a width of 100. The scale row is also
            // seeded with this width.
            state.currentWidth = state.image.UVector.Length * state.image.PixelWidth;
            state.currentHeight = state.image.VVector.Length * state.image.PixelHeight;
            // Rotation is the angle of the U vector in radians from Atan2, so U = (0, 1) gives
            // π/2. V is not used here.
            state.currentRotation = Math.Atan2(state.image.UVector.Y, state.image.UVector.X);
            this.VectorRows(aho.aqe.bb(), AxisCaptions.Rows.Image, state.image.InsertPoint, state.SetInsertPoint);
            this.AngleRow(aho.aqe.bb(), aho.aqe.bB(), state.currentRotation, state.SetRotation);
            this.DistanceRow(aho.aqe.bb(), aho.aqe.BV(), state.currentWidth, state.SetWidth, true);
            this.DistanceRow(aho.aqe.bb(), aho.aqe.Bv(), state.currentHeight, state.SetHeight, true);
            this.ScaleRow(aho.aqe.bb(), aho.aqe.bf(), state.currentWidth, state.SetScale, true);

            // The name row shows the file name without folder or extension, so "site.png" shows
            // "site". The next row shows the full stored path.
            this.AddRow(aho.aqe.BW(), aho.aqe.bE(), Path.GetFileNameWithoutExtension(state.image.FilePath));
            this.AddRow(aho.aqe.BW(), aho.aqe.Oq(), state.image.FilePath);
            this.BoolRow(aho.aqe.BW(), aho.aqe.OR(), state.image.ShowImage, state.SetShowImage);
            this.BoolRow(aho.aqe.BW(), aho.aqe.Or(), state.image.ClippingOn, state.SetClipping);
            this.BoolRow(aho.aqe.BW(), aho.aqe.OS(), state.image.Transparent, state.SetTransparent);
        }

        /// <summary>
        /// Unlike the image state, this state only receives the viewport. The centre, height and
        /// width rows edit it through its setters.
        /// </summary>
        private void AddPaperViewportRows(PaperViewport viewport)
        {
            var state = new ViewportState();

            state.viewport = viewport;
            this.VectorRows(aho.aqe.bb(), AxisCaptions.Rows.Viewport, state.viewport.Center, state.SetCenter);
            this.DistanceRow(aho.aqe.bb(), aho.aqe.Bv(), state.viewport.Height, state.SetHeight, true);
            this.DistanceRow(aho.aqe.bb(), aho.aqe.BV(), state.viewport.Width, state.SetWidth, true);

            this.BoolRow(aho.aqe.BW(), aho.aqe.Io(), state.viewport.IsOn, state.SetOn);
            this.AddRow(aho.aqe.BW(), aho.aqe.Os(), aho.aqe.BX());
            this.BoolRow(aho.aqe.BW(), aho.aqe.OT(), state.viewport.DisplayLocked, state.SetDisplayLocked);
            this.AddRow(aho.aqe.BW(), aho.aqe.Ot(), document.Settings.AnnotationScale);

            // When no entry matches the current scale, FirstOrDefault returns a default tuple
            // whose string Item1 is null, so the fallback label is shown instead.
            string scaleText = ScaleChoices.FirstOrDefault(state.IsCurrentScale).Item1;
            this.AddRow(aho.aqe.BW(), aho.aqe.By(), scaleText ?? aho.aqe.OU(), state.ParseScaleChoice, ScaleChoices.Select(static scale => scale.Item1).ToList(), false);

            // The invariant culture keeps the decimal separator the same on every system locale,
            // and the format string comes from the same source as the labels.
            this.AddRow(aho.aqe.BW(), aho.aqe.BZ(), state.viewport.Scale.ToString(aho.aqe.Ou(), System.Globalization.CultureInfo.InvariantCulture), state.ParseScale, null, false);
            this.AddRow(aho.aqe.BW(), aho.aqe.OV(), aho.aqe.Bx());
            // This row shows one label when the viewport has any frozen layers and the other label
            // when it has none.
            this.AddRow(aho.aqe.BW(), aho.aqe.Ov(), state.viewport.FrozenLayers.Count > 0 ? aho.aqe.Bx() : aho.aqe.BX());
            this.AddRow(aho.aqe.BW(), aho.aqe.OW(), aho.aqe.Ow());
            this.AddRow(aho.aqe.BW(), aho.aqe.OX(), aho.aqe.Ox());
            this.AddRow(aho.aqe.BW(), aho.aqe.OY(), aho.aqe.BX());
        }

        /// <summary>
        /// Returns true when X and Y are within 1e-12 of zero and Z is positive. The length is not
        /// checked, so (0, 0, 5) is true and (0, 0, -1) is false.
        /// </summary>
        private static bool IsWorldZ(Vector3d normal)
        {
            return Math.Abs(normal.X) < 1e-12 && Math.Abs(normal.Y) < 1e-12 && normal.Z > 0.0;
        }

        /// <summary>Shoelace area including bulge arc segments.</summary>
        private static double PolylineArea(Polyline polyline)
        {
            // With fewer than two vertices the area is zero. The result is signed, positive for
            // counter-clockwise vertex order; a unit square listed counter-clockwise gives 1.
            int count = polyline.Vertices.Count;
            if (count < 2)
            {
                return 0.0;
            }
            double area = 0.0;
            for (int i = 0; i < count; ++i)
            {
                PolylineVertex current = polyline.Vertices[i];
                // The index wraps with % count, so the straight-edge part always closes the
                // polygon, even for an open polyline.
                PolylineVertex next = polyline.Vertices[(i + 1) % count];
                area += ((current.Location.X * next.Location.Y) - (next.Location.X * current.Location.Y)) / 2.0;
                // Only real segments add arc area. The last vertex's bulge counts only when the
                // polyline is closed, because an open polyline has no segment after it.
                bool hasSegment = i < count - 1 || polyline.IsClosed;
                if (hasSegment && Math.Abs(current.Bulge) > 1e-12)
                {
                    double chord = (next.Location - current.Location).Length,
                        angle = 4.0 * Math.Atan(current.Bulge);
                    // Chord / (2 sin (|θ| / 2)) gives the arc radius; the segment's
                    // signed area is r² (|θ| - sin |θ|) / 2 with bulge sign on θ.
                    double radius = chord / (2.0 * Math.Sin(Math.Abs(angle) / 2.0));
                    // The bulge sign decides whether the arc adds area or removes it. Bulge 1
                    // gives θ = 4·atan(1) = π, a semicircle; a chord of 2 gives radius 1, and the
                    // area added is π/2.
                    area += (Math.Sign(current.Bulge) * radius * radius * (Math.Abs(angle) - Math.Sin(Math.Abs(angle)))) / 2.0;
                }
            }
            return area;
        }

        /// <summary>A hatch's area: the largest flattened loop's area minus
        /// the areas of the other loops, never below zero.</summary>
        private static double HatchArea(Hatch hatch)
        {
            double area = 0.0;
            var loopAreas = new List<double>();
            foreach (CurvePath loop in hatch.Loops)
            {
                // Each loop is flattened to points, and its shoelace sum wraps back to the first
                // point. The absolute value makes loop direction irrelevant; an empty point list
                // gives 0.
                var points = loop.Flatten(64);
                double loopArea = 0.0;
                for (int i = 0; i < points.Count; ++i)
                {
                    Vector3d p = points[i], q = points[(i + 1) % points.Count];
                    loopArea += ((p.X * q.Y) - (q.X * p.Y)) / 2.0;
                }
                loopAreas.Add(Math.Abs(loopArea));
            }
            if (loopAreas.Count > 0)
            {
                // After the ascending sort the last entry is the largest. Loops of 100, 10 and 5
                // give 85. Two equal loops of 10 give 0, and a hatch with no loops also gives 0.
                loopAreas.Sort();
                area = loopAreas[^1];
                for (int i = 0; i < loopAreas.Count - 1; ++i)
                {
                    area -= loopAreas[i];
                }
            }
            // The clamp keeps the result at zero when the smaller loops together exceed the
            // largest one, for example loops of 10, 8 and 7.
            return Math.Max(0.0, area);
        }
    }
}
