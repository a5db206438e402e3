/*
 * Turns text typed into a property palette into validated edits, either on selected entities or on
 * the drawing's current settings. General, Current and Geometry each build a list of
 * EditableProperty rows, each holding a category, a label, the value to show and a callback that
 * parses the input. A callback returns an error string when the input is rejected, or null once
 * the change is applied. Entity changes go through ApplyToEntities inside one undoable
 * transaction, and settings changes go through SetValue, which records undo and redo actions.
 * Callers can add rows for any entity through Register, and Geometry appends those rows via Extra.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

/// <summary>
/// Applica valori editati dalla palette Proprietà: alterazioni su una o più
/// entità (proprietà generali) o sulle variabili di default (proprietà del
/// documento). Le modifiche alle entità passano per Transaction.Modify.
/// </summary>
public static partial class PropertyEdits
{
    public const string LocalName = "PROPRIEDADES";
    /// <summary>
    /// Invariant culture is used for every number formatted or parsed here, so a value shows and
    /// parses the same way whatever the user's locale is.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Holds the extension row providers added through Register. Register and Extra lock on this
    /// list because both read or change it.
    /// </summary>
    private static readonly List<Func<EditorSession, Entity, IEnumerable<EditableProperty>>> Список = new List<Func<EditorSession, Entity, IEnumerable<EditableProperty>>>();

    /// <summary>
    /// Adds a row provider that Extra will call for each entity shown in Geometry. Registering a
    /// delegate that is already in the list does nothing, so it never runs twice per entity.
    /// </summary>
    public static void Register(Func<EditorSession, Entity, IEnumerable<EditableProperty>> @extension)
    {
        lock (Список)
        {
            if (!Список.Contains(@extension))
            {
                Список.Add(@extension);
            }
        }
    }

    /// <summary>
    /// Builds the shared rows for a selection of one or more entities. The shown value comes from
    /// CommonValue, so the selection must not be empty. Each callback applies the change to the
    /// whole selection in one transaction, which makes it a single undo step.
    /// </summary>
    public static IReadOnlyList<EditableProperty> General(EditorSession s, IReadOnlyList<Entity> selection)
    {
        return new EditableProperty[]
        {
            new EditableProperty(Strings.GeneralCategory, Strings.Layer, CommonValue(selection, (Entity e) => e.Layer.Name), delegate(string v)
            {
                // Layer lookup uses the trimmed input. An unknown name returns an error message
                // and leaves every entity unchanged.
                Layer layer = s.Document.Layers[v.Trim()];
                if (layer == null)
                {
                    return Strings.LayerNotFoundPrefix + v.Trim() + Strings.NotFoundSuffix;
                }
                return ApplyToEntities(s, selection, delegate(Entity e)
                {
                    e.Layer = layer;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.Color, CommonValue(selection, (Entity e) => e.Color.ToString()), delegate(string v)
            {
                if (!TryParseColor(v, out var color))
                {
                    return Strings.InvalidColor;
                }
                return ApplyToEntities(s, selection, delegate(Entity e)
                {
                    e.Color = color;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.LineType, CommonValue(selection, (Entity e) => e.LineTypeName), delegate(string v)
            {
                string name = v.Trim();
                // A line type is accepted if it is one of the two keywords (compared without
                // regard to case) or a name found in the document's line types. The trimmed name
                // is stored as it was typed.
                bool num = name.Equals(Strings.ByLayer, StringComparison.OrdinalIgnoreCase) || name.Equals(Strings.ByBlock, StringComparison.OrdinalIgnoreCase) || s.Document.LineTypes[name] != null;
                return (!num) ? (Strings.LineTypeNotFoundPrefix + name + Strings.LineTypeNotFoundSuffix) : ApplyToEntities(s, selection, delegate(Entity e)
                {
                    e.LineTypeName = name;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.LineTypeScale, CommonValue(selection, (Entity e) => e.LineTypeScale.ToString(Strings.Format2, Ci)), delegate(string v)
            {
                // The negated comparison also rejects NaN, because NaN > 0 is false. Zero and
                // negative scales fail the same way.
                if (!TryParseNumber(v, out var num) || !(num > 0.0))
                {
                    return Strings.InvalidLineTypeScale;
                }
                return ApplyToEntities(s, selection, delegate(Entity e)
                {
                    e.LineTypeScale = num;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.Transparency, CommonValue(selection, (Entity e) => e.Transparency.ToString()), delegate(string v)
            {
                if (!TryTransparency(v, out var value))
                {
                    return Strings.InvalidTransparency;
                }
                return ApplyToEntities(s, selection, delegate(Entity e)
                {
                    // TryTransparency has already turned the input into a canonical string such as
                    // a keyword or a number from 0 to 90, and that string is what gets parsed
                    // here.
                    e.Transparency = CadTransparency.Parse(value);
                });
            })
        };
    }

    /// <summary>
    /// Edits the document's defaults for new objects rather than existing entities. Each callback
    /// goes through SetValue, so entering the value that is already set makes no transaction and no
    /// undo step.
    /// </summary>
    public static IReadOnlyList<EditableProperty> Current(EditorSession s)
    {
        Document document = s.Document;
        DrawingSettings settings = document.Settings;
        return new EditableProperty[]
        {
            new EditableProperty(Strings.GeneralCategory, Strings.Color, settings.CurrentColor.ToString(), delegate(string v)
            {
                if (!PropertyPalette.TryParseColor(v, out var color))
                {
                    return Strings.InvalidColorValue;
                }
                return SetValue(s, settings.CurrentColor, color, delegate(CadColor c)
                {
                    settings.CurrentColor = c;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.Layer, document.CurrentLayer.Name, delegate(string v)
            {
                Layer layer = document.Layers[v.Trim()];
                if (layer == null)
                {
                    return Strings.LayerNotFoundPrefix + v.Trim() + Strings.NotFoundSuffix;
                }
                // A frozen layer is found but refused as the current layer. The stored value is
                // the layer's own Name rather than the typed text.
                return (!layer.IsFrozen) ? SetValue(s, settings.CurrentLayerName, layer.Name, delegate(string n)
                {
                    settings.CurrentLayerName = n;
                }) : Strings.LayerFrozen;
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.LineType, settings.CurrentLineTypeName, delegate(string v)
            {
                // The input is normalized before lookup, and the found line type's Name is stored.
                // This way the setting always holds the spelling used in the document's table.
                string text = LineTypeTools.NormalizeName(v.Trim());
                LineType lineType = document.LineTypes[text];
                return (lineType == null) ? (Strings.LineTypeNotFoundPrefix + text + Strings.LineTypeNotFoundSuffix) : SetValue(s, settings.CurrentLineTypeName, lineType.Name, delegate(string n)
                {
                    settings.CurrentLineTypeName = n;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.LineTypeScale, settings.CurrentLineTypeScale.ToString(Strings.Format2, Ci), delegate(string v)
            {
                if (!TryParseNumber(v, out var num) || !(num > 0.0))
                {
                    return Strings.InvalidLineTypeScale;
                }
                return SetValue(s, settings.CurrentLineTypeScale, num, delegate(double n)
                {
                    settings.CurrentLineTypeScale = n;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.LineWeight, settings.CurrentLineWeight.ToString(), delegate(string v)
            {
                LineWeight result = default;
                if (!LineWeight.TryParse(v, out result))
                {
                    return Strings.InvalidLineWeight;
                }
                return SetValue(s, settings.CurrentLineWeight, result, delegate(LineWeight n)
                {
                    settings.CurrentLineWeight = n;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.Transparency, settings.CurrentTransparency, delegate(string v)
            {
                if (!TryTransparency(v, out var value))
                {
                    return Strings.InvalidTransparency;
                }
                return SetValue(s, settings.CurrentTransparency, value, delegate(string n)
                {
                    settings.CurrentTransparency = n;
                });
            }),
            new EditableProperty(Strings.GeneralCategory, Strings.Thickness, settings.Thickness.ToString(Strings.Format2, Ci), delegate(string v)
            {
                // Unlike line type scale, thickness takes any number that parses, including zero
                // and negative values.
                if (!TryParseNumber(v, out var num))
                {
                    return Strings.InvalidThickness;
                }
                return SetValue(s, settings.Thickness, num, delegate(double n)
                {
                    settings.Thickness = n;
                });
            }),
            new EditableProperty(Strings.StylesCategory, Strings.TextStyle, settings.CurrentTextStyleName, delegate(string v)
            {
                TextStyle textStyle = document.TextStyles[v.Trim()];
                return (textStyle == null) ? (Strings.TextStyleNotFoundPrefix + v.Trim() + Strings.MissingSuffix) : SetValue(s, settings.CurrentTextStyleName, textStyle.Name, delegate(string n)
                {
                    settings.CurrentTextStyleName = n;
                });
            }),
            new EditableProperty(Strings.StylesCategory, Strings.DimensionStyle, document.CurrentDimensionStyle.Name, delegate(string v)
            {
                // The row shows document.CurrentDimensionStyle.Name but writes
                // settings.CurrentDimensionStyleName. The style is checked to exist in
                // DimensionStyles first.
                DimensionStyle dimensionStyle = document.DimensionStyles[v.Trim()];
                return (dimensionStyle == null) ? (Strings.DimensionStyleNotFoundPrefix + v.Trim() + Strings.NotFoundSuffix) : SetValue(s, settings.CurrentDimensionStyleName, dimensionStyle.Name, delegate(string n)
                {
                    settings.CurrentDimensionStyleName = n;
                });
            })
        };
    }

    /// <summary>
    /// Accepts the two keyword pairs or a whole number from 0 to 90 inclusive. For example "45"
    /// gives "45" and true, while "91" or "-1" gives false.
    /// </summary>
    public static bool TryTransparency(string text, out string value)
    {
        // Value is set first to the by-layer keyword, so a by-layer match only has to return true.
        // On failure the out value is still this default.
        value = Strings.ByLayer;
        string text2 = Keyword.Normalize(text.Trim());
        if (text2 == Strings.ByLayerKeyword || text2 == Strings.ByLayerKeywordAlt)
        {
            return true;
        }
        if (text2 == Strings.ByBlockKeyword || text2 == Strings.ByBlockKeywordAlt)
        {
            value = Strings.ByBlock;
            return true;
        }
        // Keywords are matched on the normalized text, but the number is parsed from the trimmed
        // raw text. It is then written back in invariant form, so "045" is stored as "45".
        if (int.TryParse(text.Trim(), NumberStyles.Integer, Ci, out var result) && result >= 0 && result <= 90)
        {
            value = result.ToString(Ci);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Applies one settings value as an undoable change. It returns null in every case, so a
    /// callback that reaches it always reports success.
    /// </summary>
    private static string? SetValue<T>(EditorSession session, T oldValue, T newValue, Action<T> setter)
    {
        // An unchanged value returns at once, before any transaction is started, so nothing empty
        // is pushed onto the undo history.
        if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
        {
            return null;
        }
        using Transaction transaction = session.StartTransaction(Strings.ChangePropertiesUndo);
        setter(newValue);
        // The undo delegate puts back oldValue and the redo delegate applies newValue again. Both
        // are the values captured when the call was made.
        transaction.Record(delegate
        {
            setter(oldValue);
        }, delegate
        {
            setter(newValue);
        }, false);
        transaction.Commit();
        return null;
    }

    /// <summary>
    /// Builds the rows for a single entity, chosen by its runtime type. The first matching branch
    /// of the if-chain wins, and entities not matched get no geometry rows. Rows from registered
    /// extensions are added last in every case.
    /// </summary>
    public static IReadOnlyList<EditableProperty> Geometry(EditorSession s, Entity entity)
    {
        List<EditableProperty> list = new List<EditableProperty>();

        // Each point row is edited alone. TryParsePoint gets the current value, so input with two
        // coordinates keeps the old Z.
        void AddPoint(string label, Vector3d value, Action<Vector3d> setter)
        {
            list.Add(new EditableProperty(Strings.GeometryCategory, label, FormatPoint(value), delegate(string v)
            {
                // The point is parsed before the transaction starts, so bad input never opens one.
                if (!TryParsePoint(v, value, out var parsed))
                {
                    return Strings.InvalidPoint;
                }
                return ApplyToEntities(s, [entity], delegate
                {
                    setter(parsed);
                });
            }));
        }

        // Number rows built here accept only values greater than zero, which suits radius,
        // diameter, width and height.
        void AddNumber(string label, double value, Action<double> setter)
        {
            list.Add(new EditableProperty(Strings.GeometryCategory, label, value.ToString(Strings.Format2, Ci), delegate(string v)
            {
                if (!TryParseNumber(v, out var number) || !(number > 0.0))
                {
                    return Strings.PositiveNumberRequired;
                }
                return ApplyToEntities(s, [entity], delegate
                {
                    setter(number);
                });
            }));
        }

        Line line;
        Arc arc;
        Circle circle;
        Point point;
        PaperViewport paperViewport;
        Text text;
        Insert insert;
        MText mText;
        Hatch hatch;
        Dimension dimension;
        Polyline polyline;
        if ((line = entity as Line) != null)
        {
            AddPoint(Strings.StartPoint, line.Start, delegate(Vector3d v)
            {
                line.Start = v;
            });
            AddPoint(Strings.EndPoint, line.End, delegate(Vector3d v)
            {
                line.End = v;
            });
        }
        else if ((arc = entity as Arc) != null && IsWorldZ(arc.Normal))
        {
            // Arcs get rows only when IsWorldZ(arc.Normal) holds. A non-world-Z arc falls through
            // to the later type tests.
            AddPoint(Strings.Center, arc.Center, delegate(Vector3d v)
            {
                arc.Center = v;
            });
            AddNumber(Strings.Radius, arc.Radius, delegate(double v)
            {
                arc.Radius = v;
            });
        }
        else if ((circle = entity as Circle) != null)
        {
            // A circle is caught by its branch whatever its normal, but rows are added only in the
            // world-Z case. Any other circle gets only the extension rows.
            if (IsWorldZ(circle.Normal))
            {
                AddPoint(Strings.Center, circle.Center, delegate(Vector3d v)
                {
                    circle.Center = v;
                });
                AddNumber(Strings.Radius, circle.Radius, delegate(double v)
                {
                    circle.Radius = v;
                });
                // Diameter is shown as twice the radius and written back as half the input. For
                // example, entering 10 sets Radius to 5.
                AddNumber(Strings.Diameter, circle.Radius * 2.0, delegate(double v)
                {
                    circle.Radius = v / 2.0;
                });
            }
        }
        else if ((point = entity as Point) != null)
        {
            AddPoint(Strings.Position, point.Location, delegate(Vector3d v)
            {
                point.Location = v;
            });
        }
        else if ((paperViewport = entity as PaperViewport) != null)
        {
            // Only viewports where IsPaperView is false get geometry and display rows.
            if (!paperViewport.IsPaperView)
            {
                AddPoint(Strings.Center, paperViewport.Center, delegate(Vector3d v)
                {
                    paperViewport.Center = v;
                });
                AddNumber(Strings.Width, paperViewport.Width, delegate(double v)
                {
                    paperViewport.Width = v;
                });
                AddNumber(Strings.Height, paperViewport.Height, delegate(double v)
                {
                    // Scale is read before Height is set and written back afterwards, so the scale
                    // stays the same even if the Height setter changes it.
                    double scale = paperViewport.Scale;
                    paperViewport.Height = v;
                    paperViewport.Scale = scale;
                });
                list.Add(new EditableProperty(Strings.MiscCategory, Strings.ViewportOn, paperViewport.IsOn ? Strings.Yes : Strings.No, delegate(string v)
                {
                    bool? answer = ParseYesNo(v);
                    if (!answer.HasValue)
                    {
                        return Strings.InvalidYesNo;
                    }
                    bool on = answer.Value;
                    return ApplyToEntities(s, [entity], delegate
                    {
                        paperViewport.IsOn = on;
                    });
                }));
                list.Add(new EditableProperty(Strings.MiscCategory, Strings.DisplayLocked, paperViewport.DisplayLocked ? Strings.Yes : Strings.No, delegate(string v)
                {
                    bool? answer = ParseYesNo(v);
                    if (!answer.HasValue)
                    {
                        return Strings.InvalidYesNo;
                    }
                    bool @lock = answer.Value;
                    return ApplyToEntities(s, [entity], delegate
                    {
                        paperViewport.DisplayLocked = @lock;
                    });
                }));
                // Shows the name for the current scale from ViewportScales and accepts any input
                // that ViewportScales.TryParse can read.
                list.Add(new EditableProperty(Strings.MiscCategory, Strings.StandardScale, ViewportScales.NameOf(paperViewport.Scale), delegate(string v)
                {
                    double result = 0.0;
                    return (!ViewportScales.TryParse(v, out result)) ? Strings.InvalidScale : ApplyToEntities(s, [entity], delegate
                    {
                        paperViewport.Scale = result;
                    });
                }));
                // Gives a second way to set the same Scale, as a raw positive number, shown with
                // the five-place format.
                list.Add(new EditableProperty(Strings.MiscCategory, Strings.CustomScale, paperViewport.Scale.ToString(Strings.Format5, Ci), delegate(string v)
                {
                    return (!TryParseNumber(v, out var num) || !(num > 0.0)) ? Strings.PositiveNumberRequired : ApplyToEntities(s, [entity], delegate
                    {
                        paperViewport.Scale = num;
                    });
                }));
            }
        }
        else if ((text = entity as Text) != null)
        {
            if (IsWorldZ(text.Normal))
            {
                // Contents are taken as typed, with no checks. Every text edit then calls
                // UpdateInsertPointFromAlignment so the insert point matches the new size,
                // rotation or contents under the text's alignment.
                list.Add(new EditableProperty(Strings.TextCategory, Strings.Contents, text.Value, (string v) => ApplyToEntities(s, [entity], delegate
                {
                    text.Value = v;
                    text.UpdateInsertPointFromAlignment(s.TextMeasurer);
                })));
                list.Add(new EditableProperty(Strings.TextCategory, Strings.Height, text.Height.ToString(Strings.Format2, Ci), (string v) => (!TryParseNumber(v, out double value) || !(value > 0.0)) ? Strings.PositiveNumberRequired : ApplyToEntities(s, [entity], delegate
                {
                    text.Height = value;
                    text.UpdateInsertPointFromAlignment(s.TextMeasurer);
                })));
                // Rotation is stored in radians but shown and typed in degrees. For example, a
                // stored π/2 shows as 90, and typing 45 stores about 0.785.
                list.Add(new EditableProperty(Strings.TextCategory, Strings.Rotation, (text.Rotation * 180.0 / Math.PI).ToString(Strings.Format2, Ci), (string v) => (TryParseNumber(v, out double value)) ? ApplyToEntities(s, [entity], delegate
                {
                    text.Rotation = value * Math.PI / 180.0;
                    text.UpdateInsertPointFromAlignment(s.TextMeasurer);
                }) : Strings.InvalidAngle));
                // The anchor is the first grip point, read once when the rows are built. Setting a
                // position moves the whole text by the offset from that anchor, so its shape and
                // alignment stay intact.
                Vector3d anchor = text.GetGripPoints().First();
                AddPoint(Strings.Position, anchor, delegate(Vector3d v)
                {
                    text.TransformBy(Matrix3d.Translation(v - anchor));
                });
            }
        }
        else if ((insert = entity as Insert) != null)
        {
            if (IsWorldZ(insert.Normal))
            {
                AddPoint(Strings.Position, insert.InsertPoint, delegate(Vector3d v)
                {
                    // Moving by the offset from the insert point, rather than setting it directly,
                    // lets TransformBy carry the whole insert along.
                    insert.TransformBy(Matrix3d.Translation(v - insert.InsertPoint));
                });
            }
        }
        else if ((mText = entity as MText) != null)
        {
            if (IsWorldZ(mText.Normal))
            {
                AddPoint(Strings.Position, mText.InsertPoint, delegate(Vector3d v)
                {
                    mText.TransformBy(Matrix3d.Translation(v - mText.InsertPoint));
                });
            }
        }
        else if ((hatch = entity as Hatch) != null)
        {
            AddHatchProperties(s, hatch, list);
        }
        else if ((dimension = entity as Dimension) != null)
        {
            AddDimensionProperties(s, dimension, list);
        }
        else if ((polyline = entity as Polyline) != null && !polyline.Is3D)
        {
            // Only 2D polylines get this row. It takes "1", "0" or the yes, no, enabled and
            // disabled keywords.
            list.Add(new EditableProperty(Strings.GeometryCategory, Strings.LineTypeGeneration, polyline.LineTypeGeneration ? Strings.Enabled : Strings.Disabled, delegate(string v)
            {
                // The input is upper-cased with the invariant culture, so keyword matching here
                // does not depend on case.
                string answer = v.Trim().ToUpperInvariant();
                if (answer == "1" || answer == Strings.YesKeywordAlt || answer == Strings.EnabledKeyword)
                {
                    return ApplyToEntities(s, [entity], delegate
                    {
                        polyline.LineTypeGeneration = true;
                    });
                }
                if (answer == "0" || answer == Strings.NoKeywordAlt || answer == Strings.NoKeywordAccented || answer == Strings.DisabledKeyword)
                {
                    return ApplyToEntities(s, [entity], delegate
                    {
                        polyline.LineTypeGeneration = false;
                    });
                }
                return Strings.InvalidEnabledValue;
            }));
        }
        // Extension rows are added after the type-specific ones for every entity, even when no
        // branch matched.
        list.AddRange(Extra(s, entity));
        return list;
    }

    /// <summary>
    /// Gathers the rows from every registered provider, in the order they were registered.
    /// </summary>
    public static IReadOnlyList<EditableProperty> Extra(EditorSession s, Entity entity)
    {
        Func<EditorSession, Entity, IEnumerable<EditableProperty>>[] array;
        // The list is copied under the lock and the providers run after it is released. A provider
        // that calls Register therefore does not change the loop or block on the lock.
        lock (Список)
        {
            array = Список.ToArray();
        }
        List<EditableProperty> list = new List<EditableProperty>();
        Func<EditorSession, Entity, IEnumerable<EditableProperty>>[] array2 = array;
        foreach (Func<EditorSession, Entity, IEnumerable<EditableProperty>> func in array2)
        {
            list.AddRange(func(s, entity));
        }
        return list;
    }

    /// <summary>
    /// Adds hatch rows that depend on the fill kind. Pattern name appears only without a gradient,
    /// angle for patterns or gradients, and scale only for non-solid pattern fills. Island style
    /// and associativity appear for every hatch.
    /// </summary>
    private static void AddHatchProperties(EditorSession session, Hatch hatch, List<EditableProperty> list)
    {
        // This flag is read once, when the rows are built, and passed to every RebuildPattern call
        // made from these rows.
        bool rebuild = session.Document.Settings.Measurement == 1;

        // Runs the change and then rebuilds the pattern inside the same transaction, so the change
        // and the rebuild form one undo step.
        string? ApplyToHatch(Action update)
        {
            return ApplyToEntities(session, [hatch], delegate
            {
                update();
                hatch.RebuildPattern(session.HatchPatterns, rebuild);
            });
        }

        if (hatch.Gradient == null)
        {
            list.Add(new EditableProperty(Strings.HatchCategory, Strings.PatternName, (hatch.PatternType == HatchPatternType.UserDefined) ? Strings.UserPattern : hatch.PatternName, delegate(string v)
            {
                string name = v.Trim().ToUpperInvariant();
                // Both solid keywords set IsSolid with the predefined type. The name is stored as
                // the upper-cased input.
                if (name == Strings.SolidPattern || name == Strings.SolidPatternAlt)
                {
                    return ApplyToHatch(delegate
                    {
                        hatch.IsSolid = true;
                        hatch.PatternName = name;
                        hatch.PatternType = HatchPatternType.Predefined;
                    });
                }
                if (name == Strings.UserPattern || name == Strings.UserPatternAlt)
                {
                    return ApplyToHatch(delegate
                    {
                        hatch.IsSolid = false;
                        hatch.PatternName = Strings.UserPattern;
                        hatch.PatternType = HatchPatternType.UserDefined;
                    });
                }
                // Any other name must be found in the session's hatch patterns, or an error comes
                // back and the hatch is left alone.
                if (session.HatchPatterns.Find(name) != null)
                {
                    return ApplyToHatch(delegate
                    {
                        hatch.IsSolid = false;
                        hatch.PatternName = name;
                        hatch.PatternType = HatchPatternType.Predefined;
                    });
                }
                return Strings.PatternNotFoundPrefix + name + Strings.MissingSuffix;
            }));
        }
        if (!hatch.IsSolid || hatch.Gradient != null)
        {
            // The angle comes from the gradient when there is one, or else from the pattern. For
            // example, a pattern angle of π/4 is shown as 45 degrees.
            double num = hatch.Gradient?.Angle ?? hatch.PatternAngle;
            double num2 = num * 180.0 / Math.PI;
            list.Add(new EditableProperty(Strings.HatchCategory, Strings.Angle, num2.ToString(Strings.Format2, Ci), (string v) => (TryParseNumber(v, out double value)) ? ApplyToHatch(delegate
            {
                double value2 = value * Math.PI / 180.0;
                HatchGradient? gradient = hatch.Gradient;
                if (gradient != null)
                {
                    // The gradient is replaced with a copy that differs only in Angle, rather than
                    // changed in place.
                    hatch.Gradient = gradient with { Angle = value2 };
                }
                else
                {
                    hatch.PatternAngle = value2;
                }
            }) : Strings.InvalidAngle));
        }
        if (!hatch.IsSolid && hatch.Gradient == null)
        {
            // A user-defined pattern shows PatternScale under the spacing label and gets the
            // double-hatch row. A predefined pattern shows it as scale.
            bool flag = hatch.PatternType == HatchPatternType.UserDefined;
            string name3 = (flag ? Strings.PatternSpacing : Strings.PatternScale);
            list.Add(new EditableProperty(Strings.HatchCategory, name3, hatch.PatternScale.ToString(Strings.Format2, Ci), (string v) => (!TryParseNumber(v, out double value) || !(value > 0.0)) ? Strings.PositiveNumberRequired : ApplyToHatch(delegate
            {
                hatch.PatternScale = value;
            })));
            if (flag)
            {
                list.Add(new EditableProperty(Strings.HatchCategory, Strings.DoubleHatch, hatch.IsDouble ? Strings.Yes : Strings.No, delegate(string v)
                {
                    bool? answer = ParseYesNo(v);
                    if (!answer.HasValue)
                    {
                        return Strings.InvalidYesNo;
                    }
                    bool value = answer.Value;
                    return ApplyToHatch(delegate
                    {
                        hatch.IsDouble = value;
                    });
                }));
            }
        }
        HatchStyle style = hatch.Style;
        // Any style other than outer or ignore is shown under the normal label.
        string name4 = ((style == HatchStyle.Outer) ? Strings.OuterStyle : ((style == HatchStyle.Ignore) ? Strings.IgnoreStyle : Strings.NormalStyle));
        list.Add(new EditableProperty(Strings.HatchCategory, Strings.IslandDetection, name4, delegate(string v)
        {
            // Beyond the keywords, single letters are accepted: "N" for normal, "E" or "O" for
            // outer, and "I" for ignore.
            string keyword = Keyword.Normalize(v.Trim());
            if (keyword == "N" || keyword == Strings.NormalKeyword)
            {
                return ApplyToHatch(delegate
                {
                    hatch.Style = HatchStyle.Normal;
                });
            }
            if (keyword == "E" || keyword == "O" || keyword == Strings.OuterKeyword || keyword == Strings.OuterKeywordAlt)
            {
                return ApplyToHatch(delegate
                {
                    hatch.Style = HatchStyle.Outer;
                });
            }
            if (keyword == "I" || keyword == Strings.IgnoreKeyword || keyword == Strings.IgnoreKeywordAlt)
            {
                return ApplyToHatch(delegate
                {
                    hatch.Style = HatchStyle.Ignore;
                });
            }
            return Strings.InvalidHatchStyle;
        }));
        list.Add(new EditableProperty(Strings.HatchCategory, Strings.Associative, hatch.IsAssociative ? Strings.Yes : Strings.No, delegate(string v)
        {
            bool? answer = ParseYesNo(v);
            if (!answer.HasValue)
            {
                return Strings.InvalidYesNo;
            }
            // Turning association off also clears BoundaryObjects, so the hatch keeps no link to
            // its former boundaries.
            if (!answer.Value)
            {
                return ApplyToEntities(session, [hatch], delegate
                {
                    hatch.IsAssociative = false;
                    hatch.BoundaryObjects.Clear();
                });
            }
            // Turning association on is never applied from here. It succeeds without changes only
            // if the hatch is already associative, and otherwise returns an error message.
            return hatch.IsAssociative ? null : Strings.CannotMakeAssociative;
        }));
    }

    /// <summary>
    /// Adds dimension rows. Shown values come from the effective style, while edits are written to
    /// the dimension's own style name, overrides or text override.
    /// </summary>
    private static void AddDimensionProperties(EditorSession session, Dimension dimension, List<EditableProperty> list)
    {
        // Passes the change to DimensionEdits.ApplyEdit for this one dimension, using the shared
        // undo label. It always reports success.
        string? ApplyToDimension(Action<Dimension> update)
        {
            DimensionEdits.ApplyEdit(session, [dimension], Strings.ChangePropertiesUndo, update);
            return null;
        }

        // The effective style gives the values actually in use, so arrow size and text height are
        // shown even when the dimension has no override of its own.
        DimensionStyle dimensionStyle = dimension.EffectiveStyle(session.Document);
        list.Add(new EditableProperty(Strings.MiscCategory, Strings.DimensionStyle, dimension.StyleName, delegate(string v)
        {
            DimensionStyle style = session.Document.DimensionStyles[v.Trim()];
            return (style == null) ? (Strings.DimensionStyleNotFoundPrefix + v.Trim() + Strings.NotFoundSuffix) : ApplyToDimension(delegate(Dimension d)
            {
                d.StyleName = style.Name;
            });
        }));
        // Arrow size accepts zero, while text height below needs a value greater than zero. Each
        // one stores a per-dimension override under its own key and leaves the named style alone.
        list.Add(new EditableProperty(Strings.ArrowsCategory, Strings.ArrowSize, dimensionStyle.ArrowSize.ToString(Strings.Format2, Ci), (string v) => (TryParseNumber(v, out double value) && value >= 0.0) ? ApplyToDimension(delegate(Dimension d)
        {
            d.Overrides[Strings.ArrowSizeOverrideKey] = value;
        }) : Strings.NonNegativeNumberRequired));
        list.Add(new EditableProperty(Strings.TextCategory, Strings.TextHeight, dimensionStyle.TextHeight.ToString(Strings.Format2, Ci), (string v) => (TryParseNumber(v, out double value) && value > 0.0) ? ApplyToDimension(delegate(Dimension d)
        {
            d.Overrides[Strings.TextHeightOverrideKey] = value;
        }) : Strings.PositiveNumberRequired));
        list.Add(new EditableProperty(Strings.TextCategory, Strings.TextOverride, dimension.TextOverride, (string v) => ApplyToDimension(delegate(Dimension d)
        {
            // Entering the default text override marker clears the override to an empty string.
            // Any other text is stored as given.
            d.TextOverride = ((v == Strings.DefaultTextOverride) ? string.Empty : v);
        })));
    }

    /// <summary>
    /// Compares the text form of a value across the selection. Layers "A" and "A" show "A", while
    /// "A" and "B" show the Varies text.
    /// </summary>
    private static string CommonValue(IReadOnlyList<Entity> selection, Func<Entity, string> getValue)
    {
        // Reading selection[0] means an empty selection throws here, so callers must pass at least
        // one entity.
        string first = getValue(selection[0]);
        if (!selection.All((Entity e) => getValue(e) == first))
        {
            return Strings.Varies;
        }
        return first;
    }

    /// <summary>
    /// Returns true, false, or null when the answer is not recognized. Callers turn null into an
    /// invalid yes/no message.
    /// </summary>
    private static bool? ParseYesNo(string text)
    {
        // Single letters are checked along with the keywords: "S" or "Y" give true and "N" gives
        // false.
        string keyword = Keyword.Normalize(text.Trim());
        if (keyword == "S" || keyword == "Y" || keyword == Strings.YesKeyword || keyword == Strings.YesKeywordAlt)
        {
            return true;
        }
        if (keyword == "N" || keyword == Strings.NoKeyword || keyword == Strings.NoKeywordAlt)
        {
            return false;
        }
        return null;
    }

    /// <summary>
    /// Applies one change to every listed entity in a single transaction, giving one undo step. It
    /// always returns null, which callers pass on as success.
    /// </summary>
    private static string? ApplyToEntities(EditorSession session, IReadOnlyList<Entity> entities, Action<Entity> update)
    {
        using Transaction transaction = session.StartTransaction(Strings.ChangePropertiesUndo);
        foreach (Entity item in entities)
        {
            // Each entity is handed to Modify before its update runs, so the transaction holds it
            // before the change is made.
            transaction.Modify(item);
            update(item);
        }
        transaction.Commit();
        return null;
    }

    /// <summary>
    /// Holds only for normals pointing along +Z: (0,0,1) passes, while (0,0,-1) and tilted normals
    /// fail. The 1E-12 margin allows for rounding in X and Y.
    /// </summary>
    private static bool IsWorldZ(Vector3d normal)
    {
        return Math.Abs(normal.X) < 1E-12 && Math.Abs(normal.Y) < 1E-12 && normal.Z > 0.0;
    }

    /// <summary>
    /// Writes X, Y and Z with the two-place format and the point separator. TryParsePoint reads
    /// back this layout only when that separator is a comma.
    /// </summary>
    private static string FormatPoint(Vector3d point)
    {
        return point.X.ToString(Strings.Format2, Ci) + Strings.PointSeparator + point.Y.ToString(Strings.Format2, Ci) + Strings.PointSeparator + point.Z.ToString(Strings.Format2, Ci);
    }

    private static bool TryParseNumber(string text, out double value)
    {
        return InputParser.TryParseNumber(text.Trim(), out value);
    }

    /// <summary>
    /// Point stays equal to current whenever false is returned, so a caller never sees a partly
    /// parsed point.
    /// </summary>
    private static bool TryParsePoint(string text, Vector3d current, out Vector3d point)
    {
        // Occurrences of Strings.Blank are removed before splitting on commas, so the parts are
        // parsed without them.
        string[] array = text.Replace(Strings.Blank, string.Empty, StringComparison.Ordinal).Split(',');
        point = current;
        // Exactly two or three parts are accepted. For example, current (1,2,5) with input "10,20"
        // gives (10,20,5).
        if (array.Length < 2 || array.Length > 3 || !InputParser.TryParseNumber(array[0], out var value) || !InputParser.TryParseNumber(array[1], out var value2))
        {
            return false;
        }
        // Z defaults to the current value and is replaced only when a third part parses.
        double value3 = current.Z;
        if (array.Length == 3 && !InputParser.TryParseNumber(array[2], out value3))
        {
            return false;
        }
        point = new Vector3d(value, value2, value3);
        return true;
    }

    /// <summary>
    /// Reads a color from text and sets color to by-layer before any test, so that is the value
    /// left on failure.
    /// </summary>
    public static bool TryParseColor(string text, out CadColor color)
    {
        // Blanks are removed after normalizing, so "255, 0, 0" is read the same as "255,0,0".
        string text2 = Keyword.Normalize(text.Trim()).Replace(Strings.Blank, string.Empty, StringComparison.Ordinal);
        color = CadColor.ByLayer;
        if (text2 == Strings.ByLayerKeyword || text2 == Strings.ByLayerKeywordAlt)
        {
            return true;
        }
        if (text2 == Strings.ByBlockKeyword || text2 == Strings.ByBlockKeywordAlt)
        {
            color = CadColor.ByBlock;
            return true;
        }
        string[] array = text2.Split(',');
        // Three parts that each fit in a byte give an RGB color: "255,0,0" is accepted, and
        // "300,0,0" fails the byte test.
        if (array.Length == 3 && array.All((string p) => byte.TryParse(p, NumberStyles.Integer, Ci, out var _)))
        {
            color = CadColor.FromRgb(byte.Parse(array[0], Ci), byte.Parse(array[1], Ci), byte.Parse(array[2], Ci));
            return true;
        }
        // A single whole number from 1 to 255 is read as an index color, so "7" is accepted while
        // "0" and "256" return false.
        if (int.TryParse(text2, NumberStyles.Integer, Ci, out var result) && result >= 1 && result <= 255)
        {
            color = CadColor.FromIndex(result);
            return true;
        }
        return false;
    }
}
