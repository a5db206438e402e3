/*
 * Holds small state classes inside ReurbPlans whose instance methods are handed out as drawing
 * callbacks, selectors and predicates for the REURB plan sheets. Each class captures the values
 * its caller sets in public fields and forwards them to ReurbPlans static helpers, so every field
 * must be set before the method runs, since none are checked for null. The sheet renderers share
 * one drawing order: the first frame-line pass, the main content, the second frame-line pass, then
 * information blocks, the numbered badge and the compact stamp. The other classes measure and lay
 * out: they pack stamp fields into rows, flow draw items into page groups, label page ranges, and
 * test scales and edge lengths on paper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using JalteTia.Assistant.Engineering.Urban;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    private sealed partial class LotSheetBuilderState
    {
        /// <summary>
        /// Draws a whole lot sheet. The lot drawing sits between the two frame-line passes, so the
        /// second pass lands on top of it. The side blocks, badge and stamp come last, so they sit
        /// above the frame lines. If the context has no outline for the lot, the map area is left
        /// empty but the rest of the sheet is still drawn.
        /// </summary>
        internal void Draw(SKCanvas canvas)
        {
            ReurbPlans.DrawFrameLines(canvas,Sheet,true,false);
            LotOutline outline=Context.Outline(Lot);
            if(outline is not null)ReurbPlans.DrawLotSheet(canvas,Context,Lot,Memorial,outline,Sheet.Main,Index);
            ReurbPlans.DrawFrameLines(canvas,Sheet,false,false);
            if(Sheet.Portrait)
            {
                // In portrait the info strip splits into a summary column on the left and a badge
                // on the right. The nine millimetres are three 3 mm gaps: the left margin, the gap
                // between the two parts and the right margin. Example: an info width of 100 mm
                // puts the split at 3 + 0.55 × 91 = 53.05 mm from the strip's left edge.
                float area=Sheet.Info.Left+Mm(3)+(Sheet.Info.Width-Mm(9))*0.55f;
                // The height given to the summary block is the strip height less 6 mm of top and
                // bottom margins and another 9.5 mm.
                ReurbPlans.CreateLotSummaryBlock(Context,Lot,Sheet.Info.Height-Mm(6)-Mm(9.5)).Draw(canvas,new SKRect(Sheet.Info.Left+Mm(3),Sheet.Info.Top+Mm(3),area,Sheet.Info.Bottom-Mm(3)));
                // The badge is 19 mm tall, sits 3 mm above the strip bottom and fills the width to
                // the right of the summary column.
                ReurbPlans.DrawNumberedBadge(canvas,new SKRect(area+Mm(3),Sheet.Info.Bottom-Mm(3)-Mm(19),Sheet.Info.Right-Mm(3),Sheet.Info.Bottom-Mm(3)),Index);
            }
            else
            {
                // In landscape the blocks come from the rectangles stored earlier in Cells, not
                // from a split computed here.
                foreach(var (rect,block) in Cells)block.Draw(canvas,rect);
                ReurbPlans.DrawNumberedBadge(canvas,new SKRect(Sheet.Info.Left+Mm(3),Sheet.Info.Bottom-Mm(19),Sheet.Info.Right-Mm(3),Sheet.Info.Bottom-Mm(1)),Index);
            }
            // The stamp always reports sheet 1 of StampIndex, whatever Index is.
            ReurbPlans.CompactStamp(canvas,Sheet.Stamp,SheetInfo,ReurbPlans.BuildStamp(Context,Memorial,SheetInfo,Index,StringTable.GetString6903(),ReurbPlans.FormatSheetRange(1,StampIndex)));
        }
    }
    private sealed class PlanOverlayRenderer
    {
        public List<(SKRect,DrawBlock)> Entries;
        public string StampLabel;
        public LotSheetBuilderState Plan;
        /// <summary>
        /// Draws a continuation sheet for a lot plan. It reuses Plan's sheet, context, memorial and
        /// index, so Plan must be the state of the lot being continued. The stamp carries
        /// StampLabel instead of the first-sheet range.
        /// </summary>
        internal void Draw(SKCanvas canvas)
        {
            ReurbPlans.DrawFrameLines(canvas,Plan.Sheet,true,true);
            foreach(var (rect,block) in Entries)block.Draw(canvas,rect);
            ReurbPlans.CompactStamp(canvas,Plan.Sheet.Stamp,Plan.SheetInfo,ReurbPlans.BuildStamp(Plan.Context,Plan.Memorial,Plan.SheetInfo,Plan.Index,StringTable.GetString6903(),StampLabel));
        }
    }
    private sealed class HeaderBandRenderer
    {
        public ReurbSheetInfo Info;
        public float Width;
        public float Height;
        public StampSpec Stamp;
        internal void Render(SKCanvas canvas)
        {
            // The style scope wraps both calls, so the band and the house stamp use Info.Style,
            // and it ends when the block exits.
            using (PlanStyle.Use(Info.Style)) {
                // The band runs from 2 mm to 7 mm down the page with 3 mm side margins. The house
                // stamp starts 1 mm below it and fills the rest of Width × Height.
                ReurbPlans.Band(canvas,new SKRect(Mm(3),Mm(2),Width-Mm(3),Mm(7)),StringTable.GetString4225(),7f,null);
                ReurbPlans.HouseStamp(canvas,new SKRect(0f,Mm(8),Width,Height),Info,Stamp,1f);
            }
        }
    }
    private sealed class LotDrawer
    {
        public ReurbContext Context;
        public ReurbLot Lot;
        internal void Draw(SKCanvas canvas,SKRect rect)
        {
            ReurbPlans.DrawQuadraSheet(canvas,Context,Lot,rect);
        }
    }
    private sealed class LineCounter
    {
        public SKPaint Paint;
        public float Width;
        internal int CountLines(string text)
        {
            // Counts wrapped lines at the column width less 2 mm, which matches the inner padding
            // of the table cell. An empty result from WrapText counts as zero lines.
            return ReurbPlans.WrapText(text,Paint,Width-Mm(2)).Count;
        }
    }
    private sealed class CoursesTableState
    {
        public ReurbMemorialData Memorial;
        public string[] Headers;
        public float[] ColumnWidths;
        public List<IReadOnlyList<string>> Rows;
        internal IReadOnlyList<string> BuildRow(ReurbCourse course)
        {
            // Builds one five-cell course row: the name, easting and northing of the starting
            // vertex, the azimuth, then the length. An arc shows its development and radius,
            // joined by table strings. A straight course shows only its distance. course.From must
            // be a valid index into Memorial.Vertices.
            return new[]{Memorial.Vertices[course.From].Name,ReurbMemorial.Coord(Memorial.Vertices[course.From].Easting),ReurbMemorial.Coord(Memorial.Vertices[course.From].Northing),ReurbMemorial.Azimuth(course.Azimuth),course.IsArc?ReurbMemorial.Meters(course.Development)+StringTable.GetString16960()+ReurbMemorial.Meters(course.Radius)+StringTable.GetString922():ReurbMemorial.Meters(course.Distance)};
        }
        internal void Draw(SKCanvas canvas,SKRect rect)
        {
            // Every row is given a fixed height of 4.2 mm and a text size of 7.
            ReurbPlans.DrawTable(canvas,rect,Headers,ColumnWidths,Rows,7f,Mm(4.2f));
        }
    }
    private sealed class PackingContext
    {
        public float MaxWidth;
        public SKPaint LabelPaint;
        public SKPaint ValuePaint;
        public float[] Widths;
        public float Gap;
        public List<StampField> Fields;
        internal float MeasureField(StampField field)
        {
            // A field's width is the wider of its label and its value, plus 3.2 mm of padding,
            // capped at MaxWidth. A blank or whitespace-only value is measured as a placeholder
            // string, so an empty field still takes room.
            return Math.Min(MaxWidth,Math.Max(LabelPaint.MeasureText(field.Label),ValuePaint.MeasureText(field.Value.Trim().Length>0?field.Value.Trim():StringTable.GetString204()))+Mm(3.2f));
        }
        internal float SpanWidth(int start,int end)
        {
            // The range end is exclusive. The width is the sum of the field widths plus one Gap
            // between each neighbouring pair. Example: widths 20 and 30 with Gap 2 give 52.
            return Widths[start..end].Sum()+Gap*(end-start-1);
        }
        internal List<(StampField,float)> Distribute((int,int) range)
        {
            // The space left over in the row is shared equally among the fields, so the row fills
            // MaxWidth exactly. Example: MaxWidth 60, a span of 52 and two fields give Extra 4,
            // which yields widths 24 and 34 plus the gap of 2, for 60 in total. An empty range
            // produces an empty list.
            ColumnItemFactory factory=new(){Owner=this,Extra=(MaxWidth-SpanWidth(range.Item1,range.Item2))/(range.Item2-range.Item1)};
            return Enumerable.Range(range.Item1,range.Item2-range.Item1).Select(factory.CreateItem).ToList();
        }
    }
    private sealed class ColumnItemFactory
    {
        public float Extra;
        public PackingContext Owner;
        internal (StampField,float) CreateItem(int index)
        {
            // Pairs the field at index with its measured width widened by the shared Extra.
            return (Owner.Fields[index],Owner.Widths[index]+Extra);
        }
    }
    private sealed class CourseDescriber
    {
        public ReurbMemorialData Memorial;
        internal string DescribeCourse(ReurbCourse course)
        {
            // Joins the side, the names of the start and end vertices and the neighbour with
            // localized connecting strings. Both vertex indices must be valid in
            // Memorial.Vertices.
            return $"{course.Side}{StringTable.GetString1043()}{Memorial.Vertices[course.From].Name}{StringTable.GetString7328()}{Memorial.Vertices[course.To].Name}{StringTable.GetString2777()}{course.Neighbor}";
        }
    }
    private sealed class StampPairFactory
    {
        public SKPaint LabelPaint;
        public SKPaint ValuePaint;
        public Func<string,(string,SKPaint)> LabelSelector;
        public Func<string,(string,SKPaint)> ValueSelector;
        public Func<string,(string,SKPaint)> FallbackSelector;
        internal (string,SKPaint) PairLabel(string text)
        {
            return (text,LabelPaint);
        }
        internal (string,SKPaint) PairValue(string text)
        {
            return (text,ValuePaint);
        }
        /// <summary>
        /// Returns the same pairing as PairValue, with the value paint.
        /// </summary>
        internal (string,SKPaint) PairValueAlt(string text)
        {
            return (text,ValuePaint);
        }
    }
    private sealed class GeneralPageRenderer
    {
        public ReurbContext Context;
        public ReurbMemorialData Memorial;
        public ReurbSheetInfo SheetInfo;
        internal void Draw(SKCanvas canvas)
        {
            ReurbPlans.DrawGeneral(canvas,Context,Memorial,SheetInfo);
        }
    }
    private sealed class RegistrationRenderer
    {
        public ReurbContext Context;
        public ReurbSheetInfo SheetInfo;
        internal void Draw(SKCanvas canvas)
        {
            ReurbPlans.DrawRegistrations(canvas,Context,SheetInfo);
        }
    }
    private sealed class LotFitState
    {
        public ReurbContext Context;
        internal LotOutline OutlineOf(ReurbLot lot)
        {
            return Context.Outline(lot);
        }
        internal double MinRectangleMeters(LotOutline outline)
        {
            // Densifies the outline at a step of 0.01 drawing units before fitting the minimum
            // rectangle. The third component of the result is converted from drawing units to
            // metres with MetersPerUnit.
            return LotGeometry.MinimumRectangle(outline.Densify(0.01)).Item3*Context.MetersPerUnit;
        }
    }
    private sealed class LayoutState
    {
        public List<List<DrawItem>> Groups;
        public int Offset;
        internal string LabelFor(string key)
        {
            KeyGroupMatcher matcher=new(){Owner=this,Key=key};
            // Collects the group indices whose items contain the key and turns them into page
            // numbers by adding Offset.
            List<int> pages=Enumerable.Range(0,Groups.Count).Where(matcher.GroupHasKey).Select(Shift).ToList();
            switch(pages.Count)
            {
                // No page holds the key, so a fixed localized label is returned.
                case 0:
                    return StringTable.GetString16961();
                case 1:
                    return StringTable.GetString16962()+pages[0];
                default:
                    // Gives only the first and last page, so pages with gaps between them still
                    // read as one range. Example: Offset 3 with matches in groups 0 and 2 yields
                    // pages 3 to 5.
                    return $"{StringTable.GetString16963()}{pages[0]}{StringTable.GetString1070()}{pages[pages.Count-1]}";
            }
        }
        internal int Shift(int index)
        {
            return Offset+index;
        }
    }
    private sealed class KeyGroupMatcher
    {
        public string Key;
        public LayoutState Owner;
        public Func<DrawItem,bool> KeyMatcher;
        internal bool GroupHasKey(int index)
        {
            // The ??= creates the delegate on the first call and reuses it for every later group.
            // A KeyMatcher set by the caller takes the place of MatchesKey.
            return Owner.Groups[index].Any(KeyMatcher??=MatchesKey);
        }
        internal bool MatchesKey(DrawItem item)
        {
            // Keys are compared with string ==, which is ordinal and case-sensitive.
            return item.Key==Key;
        }
    }
    private sealed class ScaleProbe
    {
        public double MetersPerUnit;
        internal double MeasureArea(UrbanPartShape part)
        {
            // Applies the same densify-and-fit measure as LotFitState, for one part of an urban
            // scene.
            return LotGeometry.MinimumRectangle(part.Outline.Densify(0.01)).Item3*MetersPerUnit;
        }
    }
    private sealed class SheetContext
    {
        public UrbanScene Scene;
        public UrbanLayout Layout;
        public ReurbSheetInfo SheetInfo;
        public bool ShowLabels;
        public int PageIndex;
        internal void DrawFirst(SKCanvas canvas)
        {
            // The first sheet uses range position 1 and passes false for the final flag.
            // DrawSecond uses position 2 and true. Otherwise the two calls are the same.
            ReurbPlans.DrawUrban(canvas,Scene,Layout,SheetInfo,ShowLabels,ReurbPlans.FormatSheetRange(1,PageIndex),false);
        }
        internal void DrawSecond(SKCanvas canvas)
        {
            ReurbPlans.DrawUrban(canvas,Scene,Layout,SheetInfo,ShowLabels,ReurbPlans.FormatSheetRange(2,PageIndex),true);
        }
    }
    private sealed class SheetPage
    {
        public List<DrawItem> Items;
        public string Title;
        public SheetContext Page;
        internal void Draw(SKCanvas canvas)
        {
            ReurbPlans.DrawSheetContent(canvas,Page.Scene,Page.Layout,Page.SheetInfo,Page.ShowLabels,Items,Title);
        }
    }
    private sealed class FlowLayout
    {
        public List<DrawItem> CurrentRow;
        public float CursorY;
        public SKRect Bounds;
        public List<List<DrawItem>> Rows;
        public UrbanScene Scene;
        public PageTile Symbol;
        internal void AddItem(string key,float width,float height,Action<SKCanvas,SKRect> draw)
        {
            // Items stack downward in a single column. When the next item would pass
            // Bounds.Bottom, the open group is closed into Rows and the cursor returns to the top.
            // The CurrentRow.Count check means an item taller than the bounds is still placed,
            // alone, rather than starting an empty group. Example: with a top of 0, a bottom of
            // 100 and items 40 high, the third item (80 + 40 > 100) starts a new group.
            if(CurrentRow.Count>0&&CursorY+height>Bounds.Bottom)
            {
                Rows.Add(CurrentRow);
                CurrentRow=new List<DrawItem>();
                CursorY=Bounds.Top;
            }
            // Every item starts at Bounds.Left. The width only sizes the item's rectangle. The
            // last group stays in CurrentRow until a later item overflows.
            CurrentRow.Add(new DrawItem(key,new SKRect(Bounds.Left,CursorY,Bounds.Left+width,CursorY+height),draw));
            CursorY+=height;
        }
        internal void DrawSymbol(SKCanvas canvas,SKRect rect)
        {
            // The symbol is drawn at its own Symbol.Size, anchored to the top-left corner of rect.
            // The size of rect is not used.
            ReurbPlans.DrawPlanSheet(canvas,Scene,new SKRect(rect.Left,rect.Top,rect.Left+Symbol.Size.Width,rect.Top+Symbol.Size.Height),Symbol,StringTable.GetString16964());
        }
    }
    private sealed class SignatureHolder
    {
        public List<UrbanSignatureLine> Lines;
    }
    private sealed class SignatureRenderer
    {
        public List<SignColumn> Items;
        public bool Compact;
        public SignatureHolder Holder;
        internal void Draw10(SKCanvas canvas,SKRect rect)
        {
            ReurbPlans.DrawSignColumns(canvas,rect,Items,Holder.Lines,Compact);
        }
    }
    private sealed class EdgeContext
    {
        public IReadOnlyList<LotEdge> Edges;
        public Func<UrbanSideInfo,bool> Predicate;
        internal bool IsStreetWithEdge(UrbanSideInfo side)
        {
            // Accepts street sides whose index points at an existing edge, so an index past the
            // end of Edges is skipped instead of read.
            return side.Street&&side.Index<Edges.Count;
        }
    }
    private sealed class EdgeSegmentFactory
    {
        public Vector3d Origin;
        public Vector3d Direction;
        internal (Vector3d,Vector3d) PointsAt((double,double) range)
        {
            // Maps two parameters along the line Origin + Direction × t to their points. With a
            // unit Direction, the parameters are distances from Origin.
            return (Origin+Direction*range.Item1,Origin+Direction*range.Item2);
        }
    }
    private sealed class IntervalSplitter
    {
        public double MaxEnd;
        public double MinStart;
        internal IEnumerable<(double,double)> SplitInterval((double,double) range)
        {
            // Cuts out the gap between MaxEnd and MinStart and returns the two outer pieces.
            // Example: (0,10) with MaxEnd 4 and MinStart 6 gives (0,4) and (6,10). No ordering
            // check is made, so for (0,3) the second piece is (6,3).
            return new[]{(range.Item1,Math.Min(range.Item2,MaxEnd)),(Math.Max(range.Item1,MinStart),range.Item2)};
        }
    }
    private sealed class ConfrontantMatcher
    {
        public UrbanSideLink Link;
        internal bool MatchesId(ReurbConfrontant confrontant)
        {
            return confrontant.Id==Link.Id;
        }
    }
    private sealed class EdgeCandidate
    {
        public LotEdge Edge;
        public Vector3d Axis;
        public double AxisLengthSquared;
        public Vector3d Point;
        internal Vector3d Reflect(Vector3d point)
        {
            // Mirrors point across the line through Edge.Start along Axis. The projection uses
            // only X and Y, and AxisLengthSquared must be the nonzero squared length of Axis in
            // the plane. Example: Start (0,0), Axis (1,0) and point (2,3) give a foot of (2,0) and
            // a mirror of (2,-3).
            Vector3d offset=point-Edge.Start;
            double along=(offset.X*Axis.X+offset.Y*Axis.Y)/AxisLengthSquared;
            Vector3d foot=Edge.Start+Axis*along;
            return foot+(foot-point);
        }
        internal bool IsOnSide(Frontage frontage)
        {
            // Tests the stored Point, not the point passed to Reflect.
            return frontage.ContainsPoint(Point);
        }
    }
    private sealed class SegmentCutter
    {
        public List<Frontage> Barriers;
        public Func<(Vector3d,Vector3d),IEnumerable<(Vector3d,Vector3d)>> Splitter;
        internal IEnumerable<(Vector3d,Vector3d)> SplitSegment((Vector3d,Vector3d) segment)
        {
            // Cuts the segment against every barrier frontage through ClipOffsetSegments. The
            // result may hold zero, one or several pieces.
            return ReurbPlans.ClipOffsetSegments(segment.Item1,segment.Item2,Barriers);
        }
    }
    private sealed class NotExcludedFilter
    {
        public Frontage Excluded;
        internal bool IsNotExcluded(Frontage frontage)
        {
            // Keeps every frontage except Excluded, using Frontage's != operator.
            return frontage!=Excluded;
        }
    }
    private sealed class PrivateSideFilter
    {
        public UrbanScene Scene;
        public Func<UrbanSideInfo,bool> Predicate;
        internal bool IsPrivateWithEdge(UrbanSideInfo side)
        {
            // The mirror of EdgeContext for private sides: the side must not be a street, and its
            // index must fall inside the scene outline.
            return !side.Street&&side.Index<Scene.Outline.Count;
        }
    }
    private sealed class PlanPageComposer
    {
        public PageLayout Sheet;
        public Action<SKCanvas> Overlay;
        public List<(SKRect,DrawBlock)> Pieces;
        public int Count;
        public ReurbSheetInfo SheetInfo;
        public Func<string,StampSpec> StampFactory;
        public int StampIndex;
        /// <summary>
        /// Follows the lot sheet's drawing order, but the caller's Overlay stands in for the lot
        /// drawing between the two frame-line passes.
        /// </summary>
        internal void Draw11(SKCanvas canvas)
        {
            ReurbPlans.DrawFrameLines(canvas,Sheet,true,false);
            Overlay(canvas);
            ReurbPlans.DrawFrameLines(canvas,Sheet,false,false);
            foreach(var (rect,block) in Pieces)block.Draw(canvas,rect);
            // In portrait the badge is a 64 mm by 19 mm box in the bottom-right corner with 3 mm
            // margins. In landscape it spans the strip width less 3 mm margins and is 18 mm tall,
            // ending 1 mm above the bottom.
            SKRect badge=Sheet.Portrait?new SKRect(Sheet.Info.Right-Mm(67),Sheet.Info.Bottom-Mm(3)-Mm(19),Sheet.Info.Right-Mm(3),Sheet.Info.Bottom-Mm(3)):new SKRect(Sheet.Info.Left+Mm(3),Sheet.Info.Bottom-Mm(19),Sheet.Info.Right-Mm(3),Sheet.Info.Bottom-Mm(1));
            ReurbPlans.DrawNumberedBadge(canvas,badge,Count);
            // The stamp label is sheet 1 of StampIndex. ComposedOverlayRenderer reuses the same
            // StampFactory with its own label.
            ReurbPlans.CompactStamp(canvas,Sheet.Stamp,SheetInfo,StampFactory(ReurbPlans.FormatSheetRange(1,StampIndex)));
        }
    }
    private sealed class ComposedOverlayRenderer
    {
        public List<(SKRect,DrawBlock)> Pieces;
        public string Label;
        public PlanPageComposer Parent;
        internal void Draw(SKCanvas canvas)
        {
            // The continuation page of a composed plan takes its sheet layout, sheet info and
            // stamp builder from Parent. Only the pieces and the label are its own.
            ReurbPlans.DrawFrameLines(canvas,Parent.Sheet,true,true);
            foreach(var (rect,block) in Pieces)block.Draw(canvas,rect);
            ReurbPlans.CompactStamp(canvas,Parent.Sheet.Stamp,Parent.SheetInfo,Parent.StampFactory(Label));
        }
    }
    private sealed class PlanState
    {
        public List<Vector3d> Vertices;
        public double Tolerance;
    }
    private sealed class EdgeTest
    {
        public LotEdge Edge;
        public PlanState Ring;
        internal bool IsNearEdge(int index)
        {
            // Measures from the edge midpoint to ring segment index → index + 1. The modulo wraps
            // the last vertex back to vertex 0, so the closing side is tested too. The distance
            // limit is inclusive.
            return LotGeometry.DistanceToSegment(Edge.Mid,Ring.Vertices[index],Ring.Vertices[(index+1)%Ring.Vertices.Count])<=Ring.Tolerance;
        }
        internal bool IsNearMidpoint(Vector3d point)
        {
            // An axis-aligned box test: both coordinate differences must be strictly below the
            // tolerance, so a point exactly at the tolerance fails.
            return Math.Abs(point.X-Edge.Mid.X)<Ring.Tolerance&&Math.Abs(point.Y-Edge.Mid.Y)<Ring.Tolerance;
        }
    }
    private sealed class LabelCandidate
    {
        public SKRect Area;
        internal bool Overlaps(SKRect rect)
        {
            return rect.IntersectsWith(Area);
        }
    }
    private sealed class EdgeFinder
    {
        public UrbanScene Scene;
        public int ScaleDenominator;
        internal bool IsShortEdge(int index)
        {
            // Converts the edge length to millimetres on paper at 1:ScaleDenominator and flags
            // edges under about 4 mm. Example: 1.5 m at 1:500 is 3 mm, so the edge is short.
            return Scene.Outline.Edge(index).Length*Scene.MetersPerUnit*1000d/ScaleDenominator<4.001;
        }
    }
    private sealed class ScaleContext
    {
        public double Tolerance;
    }
    private sealed class EdgeMidpointMatcher
    {
        public LotEdge Edge;
        public ScaleContext Tolerance;
        internal bool IsNearMidpoint(Vector3d point)
        {
            // The tolerance is read from the shared ScaleContext on every call, so a change to
            // that object applies to every matcher that holds it.
            return Math.Abs(point.X-Edge.Mid.X)<Tolerance.Tolerance&&Math.Abs(point.Y-Edge.Mid.Y)<Tolerance.Tolerance;
        }
    }
    private sealed class AreaTableRenderer
    {
        public List<ReurbAreaRow> Rows;
        public ReurbContext Context;
        public ReurbMemorialData Memorial;
        public ReurbSheetInfo SheetInfo;
        public int Index;
        public PageLayout Layout;
        internal void DrawTable(SKCanvas canvas,SKRect rect)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<string> headers=new(new[]{StringTable.GetString8150(),StringTable.GetString11428(),StringTable.GetString8782(),StringTable.GetString4222()});
            // The column fractions add up to 1.0, so the four columns fill the table rectangle.
            System.Collections.ObjectModel.ReadOnlyCollection<float> widths=new(new[]{0.52f,0.1f,0.24f,0.14f});
            List<IReadOnlyList<string>> rows=new();
            // The row-to-cells delegate is created once and cached in DelegateCache, then reused
            // on later draws.
            rows.AddRange(Rows.Select(DelegateCache.AreaRowCells2??=DelegateCache.Instance.AreaRowCells));
            ReurbPlans.DrawTable(canvas,rect,headers,widths,new System.Collections.ObjectModel.ReadOnlyCollection<IReadOnlyList<string>>(rows),ReurbPlans.CompactTextSize,false);
        }
        internal StampSpec BuildStamp(string label)
        {
            return ReurbPlans.BuildStamp(Context,Memorial,SheetInfo,Index,StringTable.GetString6903(),label);
        }
        internal void Draw12(SKCanvas canvas)
        {
            // Draws the lots overview into the main area of Layout for sheet Index.
            ReurbPlans.DrawLotsSheet(canvas,Context,Memorial,Layout.Main,Index);
        }
    }
    private sealed class RectCollector
    {
        public SKCanvas Canvas;
        public List<SKRect> Bounds;
    }
    private sealed class ColumnRowFilter
    {
        public float ScaleX;
        public float ScaleY;
        public float Spacing;
        public float Margin;
        public RectCollector Holder;
        public Func<(string,float,bool,float,float),bool> Predicate;
        internal bool RenderRow((string,float,bool,float,float) row)
        {
            // The tuple holds the text, a number, a flag and the X and Y positions. TryDrawLabel
            // receives a fresh list built from Holder.Bounds, and its result tells the caller
            // whether the label was drawn. The text size is fixed at 5.67.
            return ReurbPlans.TryDrawLabel(Holder.Canvas,row.Item1,row.Item4,row.Item5,Spacing,row.Item2,Margin,Holder.Bounds.ToList(),row.Item3,ReurbPlans.LineColor,true,true,5.67f);
        }
    }
    private sealed class RowOffsetter
    {
        public Vector3d Point;
        public float OriginX;
        public float[] Offsets;
        public float OriginY;
        public ColumnRowFilter Parent;
        internal bool IsAtPoint(Frontage frontage)
        {
            return frontage.ContainsPoint(Point);
        }
        internal (string,float,bool,float,float) OffsetRow((string,float,bool) row,int index)
        {
            // Rows are placed along the direction (ScaleX, ScaleY), with one offset per row
            // applied to both axes. Example: origin (100,50), scale (0.6,0.8) and an offset of 10
            // give (106,58).
            return (row.Item1,row.Item2,row.Item3,OriginX+Parent.ScaleX*Offsets[index],OriginY+Parent.ScaleY*Offsets[index]);
        }
    }
    private sealed class EdgeGroupAnalyzer
    {
        public LotOutline Outline;
        public LotEdge Edge;
        public double Tolerance;
        internal bool IsNearEdge(int index)
        {
            // Two edges count as neighbours when their midpoints lie within twice the tolerance in
            // plan, which is inclusive.
            return ReurbPlans.PlanDistance(Outline.Edge(index).Mid,Edge.Mid)<=Tolerance*2d;
        }
        internal IEnumerable<Vector3d> EdgeEndpoints(int index)
        {
            return new[]{Outline.Edge(index).Start,Outline.Edge(index).End};
        }
    }
    private sealed class LayoutBuilder
    {
        public UrbanScene Scene;
        public double WidthFactor;
        public double HeightFactor;
        public int Limit;
        public SKSize Available;
        public SKSize Minimum;
        public double Meters;
        internal double PaperMetersAt(int scale)
        {
            // Gives paper points per drawing unit at 1:scale: MetersPerUnit × 1000 / scale is
            // millimetres on paper, and PointsPerMm turns that into points. Example: MetersPerUnit
            // 1 at 1:1000 gives 1 mm per unit.
            return Scene.MetersPerUnit*1000d/scale*PointsPerMm;
        }
        internal bool FitsSize(int scale,float width,float height)
        {
            // The scaled extent must fit the page less 12 mm across and 18 mm down. WidthFactor
            // and HeightFactor are in drawing units. Both tests must pass.
            return WidthFactor*PaperMetersAt(scale)<=width-Mm(12)&&HeightFactor*PaperMetersAt(scale)<=height-Mm(18);
        }
        internal bool IsBelowLimit(int scale)
        {
            // The limit itself is rejected, because the comparison is strict.
            return scale<Limit;
        }
        internal bool FitsAvailable(int scale)
        {
            return FitsSize(scale,Available.Width,Available.Height);
        }
        internal double EdgeLengthMeters(int index)
        {
            return Scene.Outline.Edge(index).Length*Scene.MetersPerUnit;
        }
        internal bool FitsMinimum(int scale)
        {
            return FitsSize(scale,Minimum.Width,Minimum.Height);
        }
        /// <summary>
        /// True when Meters on the ground span at least 10 mm of paper at this scale.
        /// Example: Meters = 5 at 1:500 gives 10 mm and passes.
        /// </summary>
        internal bool ScaleAtLeastTen(int scale)
        {
            return Meters*1000d/scale>=10d;
        }
        internal bool ScaleAtLeastSevenHalf(int scale)
        {
            // Uses the same test as ScaleAtLeastTen with a 7.5 mm threshold, and equality passes.
            // Example: Meters 3 at 1:400 gives exactly 7.5 mm.
            return Meters*1000d/scale>=7.5;
        }
    }
}
