/*
 * Places an area label for a planar region, and labels every leftover parcel inside a layer area.
 * LabelAllRegions subtracts streets and existing lots from the area and drops pieces already
 * covered by drawn or excluded geometry. It then handles each remaining piece, largest first,
 * inside one transaction: it draws a classified closed polyline and calls PlaceLabelInRegion.
 * PlaceLabelInRegion tries ever smaller text inside the region, then a label with a leader outside
 * it, and finally an unchecked label at the pole. GetStreetGeometry caches one usable-area
 * geometry per polyline in the measure context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using Localization;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using Entity = JalteTia.Core.Entities.Entity;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Line = JalteTia.Core.Entities.Line;
using MText = JalteTia.Core.Entities.MText;
using Polygon = NetTopologySuite.Geometries.Polygon;
using Spatial = JalteTia.Assistant.Engineering.GeometryOps;
using Vec3d = JalteTia.Core.Geometry.Vector3d;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    internal static List<Entity> PlaceLabelInRegion(ToolContext context,EditorSession session, Layer layer, TextStyle style, PlanarRegion gleba, string labelText, double height, double distance)
    {
        var document=context.Document;
        var textMeasurer=session.TextMeasurer;
        var shell=gleba.Shell;
        // The polygon keeps the holes, so the containment test in Fits rejects boxes that overlap
        // a hole.
        var polygon=Spatial.Polygon(shell,gleba.Holes)!;
        var outer=gleba.Area;
        // Every measured text box is grown by this tolerance (half the spacing unit) before
        // testing, which keeps a margin to edges and other text.
        var tolerance=.5*distance;
        var developmentHeight=1.5*distance;
        // The pole search precision scales with the region size: an area of 10000 gives a
        // precision of 1. The floor of 1E-6 keeps the square root defined for degenerate regions.
        var polePoint=Spatial.Pole(polygon,Math.Sqrt(Math.Max(outer,1E-6))/100d).Item1;
        var localAngle=WrapToHalfPi(Spatial.MinimumRectangle(shell).Item4);
        // A region already aligned with the axes tries only angle 0. Otherwise it tries its
        // rectangle angle first and then horizontal.
        var baseAngles=Math.Abs(localAngle)<1E-6 ? new[]{0d} : new[]{localAngle,0d};
        var labelBounds=polygon.EnvelopeInternal.Copy();
        labelBounds.ExpandBy(height*4d);
        // Only existing Text and MText whose measured box reaches within four text heights of the
        // region count as text to avoid. Entities that cannot be measured are dropped by OfType.
        var layerGeometries=document.CurrentSpace.Entities.Where(static e=>e is Text or MText)
            .Select(e=>AreaLabelTools.MeasureEntityBounds(document,textMeasurer,e)).OfType<List<Vec3d>>().Select(static b=>(Geometry)Spatial.Polygon(b,null)!).Where(g=>g.EnvelopeInternal.Intersects(labelBounds)).ToList();
        var polePole=Spatial.Pole(polygon,Math.Sqrt(Math.Max(outer,1E-6))/100d).Item2;
        var polePoleCandidates=new List<(Vec3d,double)>();
        // For the four longest shell edges (the modulo includes the closing edge), the code builds
        // candidate points pushed inward from the edge. Each candidate carries the edge direction
        // as its text angle.
        foreach(var (start,end) in shell.Select((p,i)=>(p,shell[(i+1)%shell.Count])).OrderByDescending(static e=>(e.Item2-e.Item1).Length).Take(4)){
            var direction=end-start;
            if(direction.Length<1E-9)continue;

            var normal=new Vec3d(-direction.Y,direction.X,0d)*(1d/direction.Length);
            var midpoint=(start+end)*.5;
            // The left-hand normal is flipped when a half-offset probe from the midpoint falls
            // outside the shell, so that candidates lie on the inner side.
            if(!PolygonMath.IsPointInPolygon(shell,midpoint+normal*polePole*.5))normal*=-1d;

            foreach(var factor in new[]{1d,.7,.5})
                foreach(var parameter in new[]{.5,.35,.65,.2,.8})
                    polePoleCandidates.Add((start+direction*parameter+normal*polePole*factor,WrapToHalfPi(Math.Atan2(direction.Y,direction.X))));
        }
        var label=labelText+StringTable.AreaLabelSeparator()+FormatNumber(outer,2)+StringTable.AreaUnitSuffix();
        var alternateLabel=labelText+StringTable.AlternateAreaLabelSeparator()+FormatNumber(outer,2)+StringTable.AreaUnitSuffix();
        var widthDistances=new List<double>();
        // Sizes shrink by 15% while they stay above developmentHeight, and the last entry is
        // capped at it. With height 5 and distance 2 (developmentHeight 3), the list is 5, 4.25,
        // 3.61, 3.07, 3. If height is at most developmentHeight, the loop adds nothing and only
        // height is tried.
        for(var d=height;d>developmentHeight+1E-9;d*=.85)widthDistances.Add(d);
        widthDistances.Add(Math.Min(height,developmentHeight));
        var projections=shell.Select(p=>p.X*Math.Cos(localAngle)+p.Y*Math.Sin(localAngle)).ToList();
        var besideAxis=new Vec3d(Math.Cos(localAngle),Math.Sin(localAngle),0d);
        // The step is one sixteenth of the shell's extent along the local axis, but never less
        // than the text height.
        var spreadStep=Math.Max(height,(projections.Max()-projections.Min())/16d);
        // Both separator variants are tried at every size before the size shrinks further. At each
        // size, shifted pole positions come first, then the edge candidates.
        foreach(var prefix in new[]{label,alternateLabel})foreach(var d in widthDistances)
        {
            foreach(var tAngle in baseAngles)foreach(var spread in Enumerable.Range(0,13))
            {
                // Integer division makes the shifts alternate outward: spread 0,1,2,3,4 gives
                // 0,+1,-1,+2,-2 steps, up to -6 steps at spread 12.
                var shift=(spread+1)/2*spreadStep*(spread%2==1?1:-1);
                var alignment=CreateNote(prefix,polePoint+besideAxis*shift,d,tAngle);
                if(Fits(alignment))return new(){alignment};
            }
            foreach(var candidate in polePoleCandidates)
            {
                var text=CreateNote(prefix,candidate.Item1,d,candidate.Item2);
                if(Fits(text))return new(){text};
            }
        }
        // Nothing fit inside the region, so a minimum-size note is placed outside it and tied back
        // to the pole with a leader.
        var background=CreateNote(label,polePoint,developmentHeight,0d);
        var maxDistance=Math.Sqrt(outer)+20d*distance;
        var boundaries=new List<Geometry>{polygon};
        // Closed polylines on the lot, boundary and street layers count as walls only if they lie
        // within maxDistance of the region. Their union, together with the region itself, must not
        // be touched.
        foreach(var layerName in LayerNames.Values.Append(StringTable.BoundaryLayerName()).Append(StringTable.StreetLayerName()))
            boundaries.AddRange(PolylinesOnLayer(document,layerName).Select(static p=>(Geometry)Spatial.Polygon(ReadClosedVertices(p),null)!).Where(g=>g.IsWithinDistance(polygon,maxDistance)));
        var boundarias=Spatial.Union(boundaries);
        // Only the first roadway polygon that intersects the region is used.
        var roadPolygon=PolylinesOnLayer(document,StringTable.RoadwayLayerName()).Select(static p=>(Geometry)Spatial.Polygon(ReadClosedVertices(p),null)!).FirstOrDefault(g=>SafeIntersects(g,polygon));
        var searchBounds=labelBounds.Copy();
        searchBounds.ExpandBy(maxDistance*2d);
        var obstacles=document.CurrentSpace.Entities.Where(static e=>e is Line).Select(e=>BoundsToPolygon(document.ComputeExtents(new[]{e}))).OfType<Geometry>().Where(g=>g.EnvelopeInternal.Intersects(searchBounds)).ToList();
        var symbols=document.CurrentSpace.Entities.OfType<Insert>().SelectMany(static insert=>insert.Attributes).Select(a=>AreaLabelTools.MeasureEntityBounds(document,textMeasurer,a)).OfType<List<Vec3d>>().Select(static points=>(Geometry)Spatial.Polygon(points,null)!).ToList();
        // Candidate text angles are the directions of the two longest edges plus horizontal, with
        // duplicates removed.
        var extremities=shell.Select((p,i)=>(p,shell[(i+1)%shell.Count])).OrderByDescending(static e=>(e.Item2-e.Item1).Length).Take(2).Select(static e=>WrapToHalfPi(Math.Atan2(e.Item2.Y-e.Item1.Y,e.Item2.X-e.Item1.X))).Append(0d).Distinct().ToList();
        var poleCoordinate=new Coordinate(polePoint.X,polePoint.Y);
        // There are 24 rays at 15 degree steps, and each ray is paired with every text angle. The
        // first position that passes all tests ends the search.
        foreach(var (rayAngle, textAngle) in Enumerable.Range(0,24).Select(static k=>k*Math.PI/12d).SelectMany(a=>extremities.Select(x=>(a,x))))
        {
            var direction=new Vec3d(Math.Cos(rayAngle),Math.Sin(rayAngle),0d);
            var candidate=Spatial.Line(new ReadOnlyArray<Vec3d>(new[]{polePoint,polePoint+direction*maxDistance*4d})).Intersection(polygon.Boundary);
            if(candidate.IsEmpty)continue;

            // The ray's crossing with the region boundary closest to the pole is the anchor, and
            // the note then steps outward from it, from 1 to 30 spacing units.
            var boundary=candidate.Coordinates.MinBy(c=>c.Distance(poleCoordinate))!;
            var anchor=new Vec3d(boundary.X,boundary.Y,0d);
            background.Rotation=textAngle;
            for(var step=1d*distance;step<=30d*distance;step+=1d*distance)
            {
                background.InsertPoint=anchor+direction*step;
                var backgroundVertices=AreaLabelTools.MeasureEntityBounds(document,textMeasurer,background);
                if(backgroundVertices is null)continue;

                var backgroundPolygon=Spatial.Polygon(OffsetQuad(backgroundVertices,tolerance),null)!;
                // The && binds tighter than ||. Line obstacles are therefore checked only when the
                // box lies outside the road polygon; a box wholly inside the road passes without
                // that check.
                if(!boundarias.Intersects(backgroundPolygon)&&(roadPolygon is null||roadPolygon.Contains(backgroundPolygon)||!roadPolygon.Intersects(backgroundPolygon)&&!obstacles.Exists(backgroundPolygon.Intersects))&&!layerGeometries.Exists(backgroundPolygon.Intersects)&&!symbols.Exists(backgroundPolygon.Intersects))
                {
                    var border=PolygonMath.Centroid(backgroundVertices);
                    var direction2=border-polePoint;
                    // The leader runs from the pole toward the box centroid. It stops at the first
                    // coordinate of that segment's overlap with the grown box, or at the centroid
                    // if they do not overlap.
                    var intersection=Spatial.Line(new ReadOnlyArray<Vec3d>(new[]{polePoint,border})).Intersection(Spatial.Polygon(OffsetQuad(backgroundVertices,tolerance),null)!);
                    var leaderEnd=intersection.IsEmpty?border:new Vec3d(intersection.Coordinates[0].X,intersection.Coordinates[0].Y,0d);
                    // When the centroid coincides with the pole, a leader would have zero length,
                    // so only the text is returned.
                    if(!(direction2.Length>1E-9))return new(){background};
                    return new(){background,new Line(layer,polePoint,leaderEnd)};
                }
            }
        }

        // This last fallback is returned without any fit or collision test.
        return new(){CreateNote(label,polePoint,developmentHeight,localAngle)};

        MText CreateNote(string text,Vec3d point,double size,double angle)=>new(layer,text,point,size){Style=style,Rotation=angle};

        // A note fits only if its grown box lies wholly inside the region and touches no nearby
        // existing text. A note that cannot be measured never fits.
        bool Fits(MText text)
        {
            var vertices=AreaLabelTools.MeasureEntityBounds(document,textMeasurer,text);
            if(vertices is null)return false;
            var box=Spatial.Polygon(OffsetQuad(vertices,tolerance),null)!;
            return polygon.Contains(box)&&!layerGeometries.Exists(box.Intersects);
        }
    }
    internal static List<(string,double)> LabelAllRegions(ToolContext context,Polygon layerArea)
    {
        var document=context.Document;
        var parameters=ApplyLotArguments(context,null);
        var streets=PolylinesOnLayer(document,StringTable.StreetLayerName()).Select(static p=>(Geometry)Spatial.Polygon(ReadClosedVertices(p),null)!).Where(g=>SafeIntersects(g,layerArea)).ToList();
        // Only the polygonal parts of lots that overlap the area are subtracted. Other geometry
        // kinds are ignored.
        var blocks=FindOverlappingLots(document,layerArea).SelectMany(static item=>FlattenGeometries(item.Item3)).Where(static g=>g is IPolygonal).ToList();
        Geometry solid=layerArea;
        if(streets.Count>0)solid=Spatial.Overlay(solid,Spatial.Union(streets),NetTopologySuite.Operation.Overlay.SpatialFunction.Difference);
        if(blocks.Count>0)solid=Spatial.Overlay(solid,Spatial.Union(blocks),NetTopologySuite.Operation.Overlay.SpatialFunction.Difference);
        var excluded=PolylinesOnLayer(document,StringTable.ExcludedAreaLayerName()).Select(static p=>(Geometry)Spatial.Polygon(ReadClosedVertices(p),null)!).Where(g=>SafeIntersects(g,layerArea)).ToList();
        var regions=GetGeometries(document);
        regions.AddRange(excluded);
        // A piece is skipped when its interior point lies inside any existing geometry or any
        // excluded area, which keeps parcels that are already drawn from being labelled twice.
        var parcelRegions=Spatial.Regions(solid).Where(r=>{var shape=Spatial.Polygon(r.Shell,r.Holes)!;return !regions.Exists(o=>o.Contains(shape.InteriorPoint));}).ToList();
        var requests=new List<(string,double)>();
        // An empty result returns before any session or transaction is opened, so the document is
        // left untouched.
        if(parcelRegions.Count==0)return requests;
        var session=context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi());
        using (session.UseEntityDefaults())
        using (var transaction = document.StartTransaction(context.UndoName)){
            var labelLayer=ToolCatalog3.ResolveLayer(context,transaction,StringTable.LabelLayerName());var style=DrawingToolSet.EnsureTextStyle(context,transaction);
            // This value is the drawing scale and is passed as the spacing unit (distance), not as
            // the text height. The text height comes from ResolveTextSize.
            var height=BlockTools.GetDefaultInsertScale(document)*AnnotationExport.GetPaperScale(document);
            foreach(var region in parcelRegions.OrderByDescending(static p=>p.Area)){
                // Classification uses the piece's area. When no class applies, the default
                // category is used.
                var formattedCode=PolylineTools.ClassifyLot(document,layerArea,parameters,region.Area,false)??StringTable.DefaultAreaCategory();
                var pl=new Polyline(ToolCatalog3.ResolveLayer(context,transaction,LayerNames[formattedCode]),PolylineKind.Lightweight){IsClosed=true};
                pl.Vertices.AddRange(region.Shell.Select(static p=>new PolylineVertex(p)));
                transaction.Add(pl);
                // Holes are passed on, so the label search keeps clear of them and the area matches.
                foreach(var entity in PlaceLabelInRegion(context,session,labelLayer,style,new(region.Shell,region.Holes),LabelTexts[formattedCode],ResolveTextSize(context,StringTable.AreaLabelTextSizeKey(),null),height))transaction.Add(entity);
                requests.Add((formattedCode,region.Area));
            }
            // Each request pairs the lot category with its area, in the same largest-first order.
            transaction.Commit();return requests;
        }
    }
    /// <summary>
    /// An empty extent yields null, which the caller's OfType filter then drops.
    /// </summary>
    private static Geometry? BoundsToPolygon(BoundingBox3d box)=>box.IsEmpty?null:Spatial.Polygon(new ReadOnlyArray<Vec3d>(new[]{new Vec3d(box.Min.X,box.Min.Y,0),new Vec3d(box.Max.X,box.Min.Y,0),new Vec3d(box.Max.X,box.Max.Y,0),new Vec3d(box.Min.X,box.Max.Y,0)}),null);
    internal static bool SafeIntersects(Geometry left,Geometry right)
    {
        // If the overlay throws a TopologyException, geometries lying within 1E-6 of each other
        // are treated as intersecting.
        try{return left.Intersects(right);}
        catch(TopologyException){return left.Distance(right)<=1E-06;}
    }

    private static Geometry GetStreetGeometry(MeasureContext context,Polyline polyline,Polygon boundary)
    {
        // The result is computed once per polyline and stored in context.Streets. Later calls for
        // the same polyline return the cached geometry, even if a different boundary is passed.
        if(!context.Streets.TryGetValue(polyline,out var geometry)){
            geometry=BuildUsableArea(context.Document,boundary,context.Gleba?.Boundary);
            context.Streets[polyline]=geometry;
        }
        return geometry;
    }
}
