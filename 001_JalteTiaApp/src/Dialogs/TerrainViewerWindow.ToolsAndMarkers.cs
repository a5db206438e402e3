/*
 * Builds the terrain viewer's floating toolbar, turns the chosen scene layers into one coloured
 * triangle overlay draped over the terrain, and runs the pick tools and the automatic spin. An
 * empty ActiveTool means no tool is active. The D.CVW() tool keeps up to two picks for a
 * measurement; D.CVw() collects a path for an elevation profile. Both tools share measurePoints,
 * so SetTool clears it on every real change of tool. SceneLayers, ShowLayer and RebuildSceneLayers
 * keep the layersOn key set, the layer checkboxes and the overlay mesh in step, and each rebuild
 * finishes by syncing sceneOverlay with the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu;
using JalteTia.Rendering.Gpu.Terrain3D;
using D = JalteTia.Localization.D;

namespace JalteTia.App.Dialogs;

public sealed partial class TerrainViewerWindow : UmbrellaWindow
{
    /// <summary>
    /// Wires the toolbar controls to the view and to SetTool and SetSpin, then wraps them in a
    /// top-left Border whose background follows a bound resource.
    /// </summary>
    private Control BuildViewToolbar()
    {
        Button resetButton = IconButton(D.CVO(), D.aok(), D.CVo());
        resetButton.Click += (_, _) => view.Home();
        topViewToggle.Classes.Add(D.PC());
        topViewToggle.Padding = new Thickness(5);
        topViewToggle.MinWidth = 0;
        topViewToggle.Content = new Icon { Kind = D.CVP() };
        ToolTip.SetTip(topViewToggle, D.CVp());
        // Calls GoTo with the same fixed arguments on every change of the toggle, both when it is
        // checked and when it is unchecked.
        topViewToggle.IsCheckedChanged += (_, _) => view.GoTo(-25, 62);
        measureToggle.IsCheckedChanged += (_, _) =>
        {
            // Unchecking clears the tool only when this toggle's tool is still active, because
            // SetTool also unchecks this toggle while switching to another tool.
            if (measureToggle.IsChecked == true)
            {
                SetTool(D.CVW());
            }
            else if (ActiveTool == D.CVW())
            {
                SetTool(string.Empty);
            }
        };
        profileToggle.IsCheckedChanged += (_, _) =>
        {
            if (profileToggle.IsChecked == true)
            {
                SetTool(D.CVw());
            }
            else if (ActiveTool == D.CVw())
            {
                SetTool(string.Empty);
            }
        };
        spinToggle.IsCheckedChanged += (_, _) => SetSpin(spinToggle.IsChecked == true);
        Button zoomOutButton = IconButton(D.CVQ(), D.Ctl(), D.CVq());
        // Each zoom step is a factor of 1.25 about the view's target.
        zoomOutButton.Click += (_, _) => view.Navigate(Avalonia.Input.Key.Subtract);
        Button zoomInButton = IconButton(D.CVR(), D.CtG(), D.CVr());
        zoomInButton.Click += (_, _) => view.Navigate(Avalonia.Input.Key.Add);
        ToggleButton exaggerationToggle = IconToggle(D.CVS(), D.CVs(), D.CVT());
        // Set before the handler is attached, so building the toolbar does not run ApplyLook.
        exaggerationToggle.IsChecked = true;
        exaggerationToggle.IsCheckedChanged += (_, _) => ApplyLook();
        // Each pair of toggles mirrors the other. Copying back a value that is already set raises
        // no change, so the two handlers stop after one round.
        perspectiveToolToggle.IsChecked = perspectiveToggle.IsChecked == true;
        perspectiveToolToggle.IsCheckedChanged += (_, _) => perspectiveToggle.IsChecked = perspectiveToolToggle.IsChecked;
        perspectiveToggle.IsCheckedChanged += (_, _) => perspectiveToolToggle.IsChecked = perspectiveToggle.IsChecked;
        inertiaToolToggle.IsChecked = inertiaToggle.IsChecked == true;
        inertiaToolToggle.IsCheckedChanged += (_, _) => inertiaToggle.IsChecked = inertiaToolToggle.IsChecked;
        inertiaToggle.IsCheckedChanged += (_, _) => inertiaToolToggle.IsChecked = inertiaToggle.IsChecked;
        Button fitButton = IconButton(D.CVt(), D.azV(), D.CVU());
        fitButton.Click += (_, _) => view.Fit();
        StackPanel panel = new StackPanel
        {
            Name = D.CVu(),
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Children =
            {
                resetButton, topViewToggle, measureToggle, profileToggle, spinToggle, zoomOutButton, zoomInButton, exaggerationToggle, perspectiveToolToggle, inertiaToolToggle, fitButton,
            }
        };
        Border border = new Border
        {
            Name = D.CVV(),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 8, 0, 0),
            Padding = new Thickness(3),
            CornerRadius = new CornerRadius(4),
            Child = panel
        };
        // A bound resource observable lets the background follow later changes to that resource,
        // not just its value at build time.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable(D.aAp()));
        return border;
    }
    private static ToggleButton IconToggle(string name, string kind, string tip)
    {
        ToggleButton button = new ToggleButton
        {
            Name = name, Classes = { D.PC() }, Padding = new Thickness(5), MinWidth = 0,
            Content = new Icon { Kind = kind }
        };
        ToolTip.SetTip(button, tip);
        return button;
    }
    private static Button IconButton(string name, string kind, string tip)
    {
        Button button = new Button
        {
            Name = name, Classes = { D.PC() }, Padding = new Thickness(5), MinWidth = 0,
            Content = new Icon { Kind = kind }
        };
        ToolTip.SetTip(button, tip);
        return button;
    }


    // === SCENE =========================================================
    public string ActiveTool
    {
        get => activeTool;
        private set => activeTool = value;
    }

    public string MeasureResult
    {
        get => measureResult;
        private set => measureResult = value;
    }

    public JalteTia.App.Controls.Terrain3D.ProfileChart ProfileChart => profileChart;
    public JalteTia.App.Controls.Terrain3D.SceneOverlay Scene => sceneOverlay;


    /// <summary>
    /// Lays out the slider and the number field side by side (the field in column 1) and keeps
    /// their values equal.
    /// </summary>
    private static Control SliderWithField(Slider slider, JalteTia.App.Controls.NumberField field)
    {
        // Without this flag each control's change would set the other, and that change would set
        // the first again.
        bool syncing = false; // break the loop
        field.Value = slider.Value;
        slider.ValueChanged += (_, _) => { if (!syncing) { syncing = true; field.Value = slider.Value; syncing = false; } };
        field.ValueChanged += (_, value) => { if (!syncing) { syncing = true; slider.Value = value; syncing = false; } };
        Grid grid = new Grid { ColumnDefinitions = new ColumnDefinitions(D.RS()) };
        field.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(field, 1);
        grid.Children.Add(slider);
        grid.Children.Add(field);
        return grid;
    }
    public IReadOnlyList<JalteTia.App.Controls.Terrain3D.SceneLayer> SceneLayers
    {
        get => layers;
        set
        {
            // Rebuilds layersOn from each layer's On flag, so keys switched on earlier by
            // ShowLayer are dropped.
            layers = value;
            layersOn.Clear();
            foreach (JalteTia.App.Controls.Terrain3D.SceneLayer layer in value.Where(x => x.On))
            {
                layersOn.Add(layer.Key);
            }
            layerPanel.Children.Clear();
            foreach (JalteTia.App.Controls.Terrain3D.SceneLayer sceneLayer in value)
            {
                CheckBox box = new CheckBox
                {
                    Name = D.CVv(),
                    Content = sceneLayer.Title,
                    IsChecked = sceneLayer.On,
                    Tag = sceneLayer.Key
                };
                box.IsCheckedChanged += (_, _) =>
                {
                    // The key comes from Tag, not from the captured layer, so ShowLayer finds
                    // every box that carries that key.
                    ShowLayer((string)box.Tag!, box.IsChecked == true);
                };
                layerPanel.Children.Add(box);
            }
            if (layerHeader is not null)
            {
                // The layer panel is hidden when there are no layers. The check on layerHeader covers the
                // case where it has not been created yet.
                layerHeader.IsVisible = value.Count > 0;
            }
            RebuildSceneLayers();
        }
    }

    public IReadOnlyCollection<string> LayersOn => layersOn;

    public void ShowLayer(string key, bool on)
    {
        // HashSet Add and Remove return false when nothing changes. Setting box.IsChecked below
        // fires the box's handler and calls ShowLayer again; that nested call finds no change, so
        // the recursion stops.
        if (on ? layersOn.Add(key) : layersOn.Remove(key))
        {
            foreach (CheckBox box in layerPanel.Children.OfType<CheckBox>().Where(x => (string?)x.Tag == key))
            {
                box.IsChecked = on;
            }
            RebuildSceneLayers();
        }
    }


    // === RENDER + DRAW =======================================================
    private double GroundPerPixel()
    {
        // Estimates ground units per screen pixel by picking the terrain at the view centre and 40
        // px to its right. For example, picks 20 units apart give 0.5. It returns 0 when the view
        // is under 4 px wide, when either pick misses, or when both picks land on the same spot.
        Point center = new Point(view.Bounds.Width / 2, view.Bounds.Height / 2);
        if (view.Bounds.Width < 4 || view.PickTerrain(center) is not { } first || view.PickTerrain(center + new Point(40, 0)) is not { } second)
        {
            return 0;
        }
        double distance = Math.Sqrt((second.East - first.East) * (second.East - first.East) + (second.North - first.North) * (second.North - first.North));
        return distance > 0 ? distance / 40 : 0;
    }
    private void SyncSceneOverlay()
    {
        sceneOverlay.Exaggeration = exaggerationSlider.Value;
        sceneOverlay.SetView(view.Camera.Azimuth, GroundPerPixel());
    }
    private void RebuildSceneLayers()
    {
        // Only layers that pass IsLayerShown are drawn. Labels and geometry are rebuilt from scratch on every
        // call.
        List<JalteTia.App.Controls.Terrain3D.SceneLayer> layers = this.layers.Where(x => IsLayerShown(x)).ToList();
        sceneOverlay.Labels = [.. layers.SelectMany(x => x.Labels)];
        List<float> vertices = new List<float>();
        List<uint> indices = new List<uint>();
        // Ribbon half-width grows with the field's size. For example, Radius 5000 and Cell 10 give
        // max(5.5, 1.2) = 5.5, and lift = 3.3 keeps the ribbon above the surface.
        float width = (float)Math.Max(field.Radius * 0.0011, field.Cell * 0.12);
        float lift = width * 0.6f;
        foreach (JalteTia.App.Controls.Terrain3D.SceneLayer layer in layers)
        {
            foreach (JalteTia.App.Controls.Terrain3D.SceneLine line in layer.Lines)
            {
                int count = line.Points.Count;
                // An open line of n points draws n-1 segments. A closed line draws one more,
                // wrapping from the last point to the first through the modulo. A closed line of 4
                // points gives segments 0-1, 1-2, 2-3 and 3-0. With no points the loop body never
                // runs, so it never takes a modulo by zero.
                for (int i = 0; i + 1 < count + (line.Closed ? 1 : 0); i++)
                {
                    AddLineStrip(line.Points[i % count], line.Points[(i + 1) % count], layer.Color, width, lift, vertices, indices);
                }
            }
            foreach ((double, double) dot in layer.Dots)
            {
                AddDotMarker(dot, layer.Color, width * 1.8f, lift, vertices, indices);
            }
        }
        SceneTriangles = indices.Count / 3;
        // Vertices are packed 7 floats each (position, then RGB, then alpha) into one frame. An
        // empty mesh clears the overlay instead of uploading nothing.
        view.SetOverlay(indices.Count == 0 ? null : new TerrainOverlay3D { Frames = [vertices.ToArray()], Indices = indices.ToArray() });
        SyncSceneOverlay();
    }
    public int SceneTriangles
    {
        get => sceneTriangles;
        private set => sceneTriangles = value;
    }
    /// <summary>
    /// Positions are stored relative to the field's centre and base height, so the values stay
    /// small before the cast to float and keep more precision.
    /// </summary>
    private void AddVertex(double east, double north, double elevation, (float R, float G, float B) color, float alpha, List<float> into)
    {
        into.Add((float)(east - field.CenterX));
        into.Add((float)(north - field.CenterY));
        into.Add((float)(elevation - field.BaseZ));
        into.Add(color.R);
        into.Add(color.G);
        into.Add(color.B);
        into.Add(alpha);
    }

    private void AddLineStrip((double East, double North) start, (double East, double North) end, (float R, float G, float B) color, float width, float lift, List<float> vertices, List<uint> indices)
    {
        double dx = end.East - start.East;
        double dy = end.North - start.North;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1E-09)
        {
            return;
        }
        // Samples the segment at about one cell spacing, with at most 48 steps. For example,
        // length 100 and Cell 10 give 10 steps (11 samples). Length 10000 and Cell 10 give max(10,
        // 208.3) = 208.3, so 10000/208.3 rounds up to 48 steps.
        int steps = (int)Math.Clamp(Math.Ceiling(length / Math.Max(field.Cell, length / 48.0)), 1.0, 48.0);
        // Unit perpendicular to the segment, scaled to the half-width, so the two edge vertices
        // lie across the line.
        double sideEast = -dy / length * width;
        double sideNorth = dx / length * width;
        int previous = -1;
        for (int i = 0; i <= steps; i++)
        {
            double east = start.East + dx * i / steps;
            double north = start.North + dy * i / steps;
            double elevation = surface.ElevationAt(east, north);
            // A sample with no elevation breaks the strip: the next valid sample starts a new
            // piece instead of joining across the gap.
            if (double.IsNaN(elevation))
            {
                previous = -1;
                continue;
            }
            // Four vertices per sample: a left and a right edge (a flat ribbon), the centre, and
            // the centre raised by 2*width (a vertical fin that stays visible when seen edge-on).
            uint first = (uint)(vertices.Count / 7);
            AddVertex(east - sideEast, north - sideNorth, elevation + lift, color, 0.95f, vertices);
            AddVertex(east + sideEast, north + sideNorth, elevation + lift, color, 0.95f, vertices);
            AddVertex(east, north, elevation + lift, color, 0.95f, vertices);
            AddVertex(east, north, elevation + lift + width * 2f, color, 0.95f, vertices);
            if (previous >= 0)
            {
                // A previous sample exists only when the last loop pass added exactly four
                // vertices, so first - 4 is its first vertex. The indices form two quads: the
                // ribbon from edges 0 and 1, and the fin from vertices 2 and 3.
                uint last = first - 4;
                indices.AddRange(new uint[]
                {
                    last, last + 1, first, first, last + 1, first + 1, last + 2, last + 3, first + 2, first + 2,
                    last + 3, first + 3
                });
            }
            previous = (int)first;
        }
    }

    /// <summary>
    /// Draws a flat diamond (two triangles over vertices 0 to 3) and an upright spike from a narrow
    /// base at ±0.25 size up to 2.5 × size. A point with no elevation is skipped.
    /// </summary>
    private void AddDotMarker((double East, double North) point, (float R, float G, float B) color, float size, float lift, List<float> vertices, List<uint> indices)
    {
        double elevation = surface.ElevationAt(point.East, point.North);
        if (!double.IsNaN(elevation))
        {
            uint first = (uint)(vertices.Count / 7);
            AddVertex(point.East - size, point.North, elevation + lift, color, 1f, vertices);
            AddVertex(point.East, point.North - size, elevation + lift, color, 1f, vertices);
            AddVertex(point.East + size, point.North, elevation + lift, color, 1f, vertices);
            AddVertex(point.East, point.North + size, elevation + lift, color, 1f, vertices);
            AddVertex(point.East - size * 0.25, point.North, elevation + lift, color, 1f, vertices);
            AddVertex(point.East + size * 0.25, point.North, elevation + lift, color, 1f, vertices);
            AddVertex(point.East, point.North, elevation + lift + size * 2.5, color, 1f, vertices);
            indices.AddRange(new uint[] { first, first + 1, first + 2, first, first + 2, first + 3, first + 4, first + 5, first + 6 });
        }
    }
    // === INPUT =========================================================
    public void SetTool(string tool)
    {
        // Re-selecting the active tool returns here. This also ends the re-entrant calls made by
        // the toggle handlers when the toggles are set below.
        if (ActiveTool == tool)
        {
            return;
        }
        ActiveTool = tool;
        measurePoints.Clear();
        measureToggle.IsChecked = tool == D.CVW();
        profileToggle.IsChecked = tool == D.CVw();
        // Measurement markers stay only while measuring. The profile line and chart are cleared
        // only when entering the profile tool, so a finished profile stays on screen after leaving
        // it.
        if (tool != D.CVW())
        {
            sceneOverlay.MeasurePoints = [];
        }
        if (tool == D.CVw())
        {
            sceneOverlay.ProfileLine = [];
            profileChart.IsVisible = false;
        }
        pickLabel.Text = tool == D.CVW() ? D.CVX() : tool == D.CVw() ? D.CVx() : pickText.Length > 0 ? pickText : D.CtY();
    }

    /// <summary>
    /// Returns false only when no tool is active, so the caller can handle the pick itself. A miss
    /// still counts as handled and only updates the label.
    /// </summary>
    private bool HandleToolPick(TerrainHit? hit)
    {
        if (ActiveTool.Length == 0)
        {
            return false;
        }
        if (hit is null)
        {
            pickLabel.Text = D.CVY();
            return true;
        }
        (double, double, double) point = (hit.East, hit.North, hit.Elevation);
        if (ActiveTool == D.CVW())
        {
            // A third pick starts a new pair, so the measurement always uses the latest two
            // points.
            if (measurePoints.Count >= 2)
            {
                measurePoints.Clear();
            }
            measurePoints.Add(point);
            sceneOverlay.MeasurePoints = measurePoints.ToArray();
            if (measurePoints.Count == 2)
            {
                MeasureResult = SceneOverlay.MeasureText(measurePoints[0], measurePoints[1]);
                pickLabel.Text = D.CVy() + MeasureResult + D.CVZ();
            }
            else
            {
                pickLabel.Text = D.CVz();
            }
            return true;
        }
        if (measurePoints.Count > 0)
        {
            var (lastEast, lastNorth, _) = measurePoints[^1];
            // Any tool other than the measure tool collects profile points. A pick whose east and
            // north differences add up to less than 5% of a cell away from the last point ends the
            // path. With Cell 10, that means within 0.5 units in total.
            if (Math.Abs(lastEast - point.Item1) + Math.Abs(lastNorth - point.Item2) < field.Cell * 0.05)
            {
                FinishProfile();
                return true;
            }
        }
        measurePoints.Add(point);
        sceneOverlay.ProfileLine = measurePoints.ToArray();
        pickLabel.Text = $"{D.CvA()}{measurePoints.Count}{D.Cva()}";
        return true;
    }

    public void FinishProfile()
    {
        // A profile needs at least two points; with fewer, the points are kept and only the label
        // changes.
        if (measurePoints.Count < 2)
        {
            pickLabel.Text = D.CvB();
            return;
        }
        ISurfaceModel surface = this.surface;
        List<(double, double)> path = new List<(double, double)>();
        path.AddRange(measurePoints.Select(x => (x.Item1, x.Item2)));
        IReadOnlyList<JalteTia.Core.Terrain.ProfileSample> samples = surface.Profile([.. path]);
        JalteTia.App.Controls.Terrain3D.ProfileChart chart = profileChart;
        List<(double, double)> points = new List<(double, double)>();
        points.AddRange(samples.Select(x => (x.Station, x.Z)));
        chart.Samples = [.. points];
        profileChart.IsVisible = true;
        pickLabel.Text = profileChart.Summary;
        sceneOverlay.ProfileLine = measurePoints.ToArray();
        // Clearing the points after drawing means the next pick starts a new path, while the
        // finished line stays in sceneOverlay.
        measurePoints.Clear();
    }

    public void SetSpin(bool on)
    {
        spinToggle.IsChecked = on;
        if (!on)
        {
            spinTimer?.Stop();
            return;
        }
        lastTick = DateTime.UtcNow;
        // The timer is created once, on first use, at about 60 ticks per second with render
        // priority. Turning spin off only stops it.
        spinTimer ??= new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, OnSpinTick);
        spinTimer.Start();
    }

    public void SpinStep(double seconds)
    {
        // Turns 8 degrees per second, with each step capped at 0.25 s (2 degrees). Negative time
        // counts as zero. For example, 0.016 s adds 0.128 degrees, and 359.9 wraps to about 0.028.
        view.SetCamera(view.Camera with { Azimuth = (view.Camera.Azimuth + 8 * Math.Clamp(seconds, 0, 0.25)) % 360 }, false);
    }

    private bool HandleToolKey(Avalonia.Input.Key key)
    {
        // M and R switch their tool on or off and G switches spin. Enter and Escape are handled
        // only when their guard holds; any other key returns false and goes to the caller.
        switch (key)
        {
            case Avalonia.Input.Key.M:
                SetTool(ActiveTool == D.CVW() ? string.Empty : D.CVW());
                return true;
            case Avalonia.Input.Key.R:
                SetTool(ActiveTool == D.CVw() ? string.Empty : D.CVw());
                return true;
            case Avalonia.Input.Key.G:
                SetSpin(spinToggle.IsChecked != true);
                return true;
            case Avalonia.Input.Key.Enter when ActiveTool == D.CVw():
                FinishProfile();
                return true;
            case Avalonia.Input.Key.Escape when ActiveTool.Length > 0:
                SetTool(string.Empty);
                return true;
        }
        return false;
    }
}
