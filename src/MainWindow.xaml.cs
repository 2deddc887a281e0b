/*
 * Main window of a lighting-design tool: it loads IES photometry and DXF plans, reads the room
 * from its text boxes, has LightingCalculator place luminaires and compute illuminance, and draws
 * the lux map, contours, luminaires and dimensions on a canvas. _result is the shared hub.
 * Calculate sets it, Draw reads it and sets _scale, and the mouse and key handlers convert between
 * screen and plan with that scale, so nothing can be edited before the first calculation. Every
 * edit goes through Edited, which switches to the Edited arrangement and calculates again from
 * _luminaires. User actions run inside Run, which turns the expected exception types into a status
 * message.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

namespace DrabeRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Extra photometry, keyed by source path with case ignored; a luminaire whose IesFile holds
    /// such a path takes its light from here, and the same dictionary goes to AutoArrange,
    /// Calculate and CalculateDiagnostics.
    /// </summary>
    private readonly Dictionary<string, PhotometricFile> _library = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// After each calculation this set is cut down to luminaires present in the new result, so a
    /// stale selection cannot outlive a recalculation.
    /// </summary>
    private readonly HashSet<LuminairePoint> _selected = [];
    /// <summary>
    /// Measurements made by Shift+click pairs; ReadInput and Redraw copy them into the room input,
    /// so later additions do not change an earlier input.
    /// </summary>
    private readonly List<DimensionMeasurement> _dimensions = [];
    /// <summary>
    /// Layout that the Edited arrangement calculates from; Calculate replaces it with the result's
    /// luminaires and Paste appends to it.
    /// </summary>
    private List<LuminairePoint> _luminaires = [];
    private List<LuminairePoint> _clipboard = [];
    /// <summary>
    /// Default photometry for luminaires without their own file; Calculate refuses to run while it
    /// is null.
    /// </summary>
    private PhotometricFile? _photometry;
    private CadDrawing? _cad;
    /// <summary>
    /// Null until the first successful calculation; the plan handlers do nothing while it is null.
    /// </summary>
    private LightingResult? _result;
    /// <summary>
    /// First end of a pending dimension in plan metres; null when no dimension is being drawn.
    /// </summary>
    private (double X, double Y)? _dimensionStart;
    // Screen pixels per plan metre of the last drawn plan.
    private double _scale = 1;
    // The last lux map, drawn again as it is while only the selection changes.
    private (LightingResult Result, int Width, int Height, BitmapSource Bitmap)? _luxMap;

    public MainWindow()
    {
        InitializeComponent();
        // ReadInput and LinkDxf_Click cast SelectedItem straight back to these enum types, so
        // every box must hold enum values.
        CalculationModeBox.ItemsSource = Enum.GetValues<CalculationMode>();
        CalculationModeBox.SelectedItem = CalculationMode.DirectOnly;
        ArrangementBox.ItemsSource = Enum.GetValues<ArrangementMode>();
        ArrangementBox.SelectedItem = ArrangementMode.Automatic;
        LuxScaleBox.ItemsSource = Enum.GetValues<LuxScaleMode>();
        LuxScaleBox.SelectedItem = LuxScaleMode.FixedLux50;
        CadUnitBox.ItemsSource = Enum.GetValues<CadUnitOption>();
        CadUnitBox.SelectedItem = CadUnitOption.Auto;
    }

    private void OpenIes_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "IES photometry (*.ies)|*.ies|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        Run(() =>
        {
            var file = IesParser.Load(dialog.FileName);
            // With no selection the file only becomes the default and nothing is recalculated; the
            // new light shows at the next Calculate.
            if (_selected.Count == 0)
            {
                _photometry = file;
            }
            else
            {
                // With luminaires selected, the file goes to them alone and joins the photometry library.
                _library[file.SourcePath] = file;
                foreach (var luminaire in _selected) luminaire.IesFile = file.SourcePath;
                // Edited switches the arrangement to Edited, so the selected luminaires keep their
                // places and the calculation runs at once.
                Edited();
            }

            Status($"{file.Manufacturer} - {file.Luminaire}, {file.Lumens:0} lm");
        });
    }

    private void LinkDxf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "DXF drawing (*.dxf)|*.dxf|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        Run(() =>
        {
            // Redraw returns early while there is no result, so a plan linked first appears with
            // the first calculation.
            _cad = DxfParser.Load(dialog.FileName, (CadUnitOption)CadUnitBox.SelectedItem);
            Status($"Linked {System.IO.Path.GetFileName(_cad.SourcePath)}: {_cad.Segments.Count} segments, {_cad.WidthM:0.##} x {_cad.HeightM:0.##} m, {_cad.Units}, {_cad.UnsupportedEntities} entities not drawn");
            Redraw();
        });
    }

    private void Calculate_Click(object sender, RoutedEventArgs e) => Run(Calculate);

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_result is not { } result)
        {
            Status("Calculate before exporting.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "CSV report (*.csv)|*.csv|HTML report (*.html)|*.html|Lux map (*.png)|*.png",
            FileName = result.Input.RoomName
        };
        if (dialog.ShowDialog(this) != true) return;
        Run(() =>
        {
            // FilterIndex counts from 1 in the order of the filter string: 1 is CSV, 2 is HTML and
            // anything else writes a 900 x 700 PNG.
            switch (dialog.FilterIndex)
            {
                case 1: ReportExporter.ExportCsv(result, dialog.FileName); break;
                case 2: ReportExporter.ExportHtml(result, dialog.FileName); break;
                default: File.WriteAllBytes(dialog.FileName, LuxVisualization.CreateSmoothPng(result, 900, 700)); break;
            }
            Status($"Saved {dialog.FileName}");
        });
    }

    private void Calculate()
    {
        // A layout is chosen per arrangement mode: Edited uses _luminaires as they stand,
        // Automatic takes AutoArrange's layout and writes its rows and columns back into the input
        // so the result reports them.
        var photometry = _photometry ?? throw new InvalidOperationException("Open an IES file before calculating.");
        var input = ReadInput();
        // ManualGrid passes no luminaires, so Calculate generates the array itself.
        IReadOnlyList<LuminairePoint>? luminaires = input.ArrangementMode == ArrangementMode.Edited ? _luminaires : null;
        if (input.ArrangementMode == ArrangementMode.Automatic)
        {
            var layout = LightingCalculator.AutoArrange(input, photometry, _library);
            input = input with { Rows = layout.Rows, Columns = layout.Columns };
            luminaires = layout.Luminaires;
        }

        _result = LightingCalculator.Calculate(input, photometry, luminaires, _library);
        // A new list, so Paste's AddRange never changes the result's own luminaire list.
        _luminaires = [.. _result.Luminaires];
        _selected.IntersectWith(_luminaires);
        Draw();
    }

    /// <summary>
    /// Fields are parsed in the invariant culture, so "0.8" works and "0,8" throws FormatException,
    /// which Run shows; the positional order must match RoomInput's constructor.
    /// </summary>
    private RoomInput ReadInput() => new(
        ProjectBox.Text, RoomBox.Text,
        Number(LengthBox, "Length"), Number(WidthBox, "Width"), Number(HeightBox, "Height"),
        Number(WorkPlaneBox, "Working plane"), Number(TargetBox, "Target"), Number(MaintenanceBox, "Maintenance factor"),
        Number(CeilingBox, "Ceiling reflectance"), Number(WallBox, "Wall reflectance"), Number(FloorBox, "Floor reflectance"),
        Whole(RowsBox, "Rows"), Whole(ColumnsBox, "Columns"),
        Number(MountingBox, "Mounting height"), Number(GridSpacingBox, "Grid spacing"),
        LuminaireSpacingX: Number(SpacingXBox, "Luminaire spacing X"), LuminaireSpacingY: Number(SpacingYBox, "Luminaire spacing Y"),
        WallOffsetX: Number(OffsetXBox, "Wall offset X"), WallOffsetY: Number(OffsetYBox, "Wall offset Y"))
    {
        Boundary = ReadBoundary(),
        CadBackground = _cad,
        Dimensions = [.. _dimensions],
        LuxScaleMode = (LuxScaleMode)LuxScaleBox.SelectedItem,
        CalculationMode = (CalculationMode)CalculationModeBox.SelectedItem,
        ArrangementMode = (ArrangementMode)ArrangementBox.SelectedItem,
        RequiredUniformity = Number(UniformityBox, "Required U0"),
        DesignAllowancePercent = Number(AllowanceBox, "Design allowance"),
        WallZoneM = Number(WallZoneBox, "Wall zone")
    };

    /// <summary>
    /// "0,0; 10,0; 10,4" gives three points and empty text gives an empty array; a pair that does
    /// not split into exactly two comma parts, or a part that does not parse, throws.
    /// </summary>
    private IReadOnlyList<BoundaryPoint> ReadBoundary() => BoundaryBox.Text
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(pair => pair.Split(',') is [var x, var y]
            && double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var px)
            && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var py)
                ? new BoundaryPoint(px, py)
                : throw new FormatException($"Boundary point \"{pair}\" does not parse; write x,y; x,y; ... in metres."))
        .ToArray();

    /// <summary>
    /// NumberStyles.Float takes a sign, a decimal point, an exponent and surrounding spaces, but no
    /// thousands separators.
    /// </summary>
    private static double Number(TextBox box, string name) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new FormatException($"{name} does not parse: \"{box.Text}\".");

    private static int Whole(TextBox box, string name) =>
        int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new FormatException($"{name} does not parse as a whole number: \"{box.Text}\".");

    /// <summary>Runs one user action; a message that the action throws is shown in its place.</summary>
    private void Run(Action job)
    {
        // Cleared first, so an action that succeeds without reporting leaves no stale message.
        Status("");
        try
        {
            job();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or InvalidDataException
                                       or IOException or ArgumentException or FormatException)
        {
            // Only the listed exception types become a status message; any other type propagates
            // out of the handler.
            Status(ex.Message);
        }
    }

    private void Status(string message) => StatusText.Text = message;

    private void Edited()
    {
        ArrangementBox.SelectedItem = ArrangementMode.Edited;
        Calculate();
    }

    /// <summary>Draws the last result again with the linked plan and dimensions as they now stand.</summary>
    private void Redraw()
    {
        if (_result is null) return;
        // The copied result is a new object, so Draw's ReferenceEquals check on the cached lux map
        // fails and the bitmap is built again.
        _result = _result with { Input = _result.Input with { CadBackground = _cad, Dimensions = [.. _dimensions] } };
        Draw();
    }

    private void Draw()
    {
        // Every caller checks _result for null before calling.
        var result = _result!;
        var input = result.Input;
        // The smaller fit keeps the whole room visible, with at least 200 px per side: a host of
        // 800 x 600 px and a 10 x 8 m room give min(80, 75) = 75 px per metre and a 750 x 600 px
        // canvas.
        _scale = Math.Min(Math.Max(PlanHost.ActualWidth, 200) / input.LengthM, Math.Max(PlanHost.ActualHeight, 200) / input.WidthM);
        PlanCanvas.Width = input.LengthM * _scale;
        PlanCanvas.Height = input.WidthM * _scale;
        PlanCanvas.Children.Clear();
        // The CAD plan lies behind the partly transparent lux map; its Y already runs down from the top.
        if (input.CadBackground is { } cad)
            AddLines(cad.Segments.Select(s => (new Point(s.X1 * _scale, s.Y1 * _scale), new Point(s.X2 * _scale, s.Y2 * _scale))), Brushes.DimGray, 1);
        var (width, height) = ((int)PlanCanvas.Width, (int)PlanCanvas.Height);
        // The bitmap is reused only for the same result object at the same pixel size; selection
        // clicks call Draw without a new result, so they skip the costly rebuild.
        if (_luxMap is not { } map || !ReferenceEquals(map.Result, result) || (map.Width, map.Height) != (width, height))
            _luxMap = map = (result, width, height, LuxVisualization.CreateSmoothBitmap(result, width, height));
        PlanCanvas.Children.Add(new Image
        {
            Source = map.Bitmap,
            Width = PlanCanvas.Width,
            Height = PlanCanvas.Height,
            Stretch = Stretch.Fill
        });
        var levels = LuxVisualization.ContourLevels(result.MaximumLux, input.TargetLux, input.LuxScaleMode);
        // Grouping by level draws each level as one Path; the target level is drawn white and
        // twice as thick.
        foreach (var level in ContourGenerator.Generate(result.Grid, levels).GroupBy(c => c.Level))
            AddLines(level.Select(c => (ToPlan(c.X1, c.Y1), ToPlan(c.X2, c.Y2))),
                level.Key == input.TargetLux ? Brushes.White : Brushes.Black, level.Key == input.TargetLux ? 2 : 1);

        // Each luminaire's tick points along its rotation, counter-clockwise from +X.
        AddLines(result.Luminaires.Select(l => (ToPlan(l.X, l.Y),
            ToPlan(l.X + Math.Cos(l.RotationDeg * Math.PI / 180) * 14 / _scale, l.Y + Math.Sin(l.RotationDeg * Math.PI / 180) * 14 / _scale))), Brushes.Black, 2);
        foreach (var luminaire in result.Luminaires)
        {
            var centre = ToPlan(luminaire.X, luminaire.Y);
            var selected = _selected.Contains(luminaire);
            // The 12 px disc is centred by moving it back half its size; a selected luminaire gets
            // a thick red outline.
            Place(new Ellipse { Width = 12, Height = 12, Fill = Brushes.Gold, Stroke = selected ? Brushes.Red : Brushes.Black, StrokeThickness = selected ? 3 : 1.5 }, centre.X - 6, centre.Y - 6);
            Place(new TextBlock { Text = luminaire.Tag, FontSize = 11 }, centre.X + 8, centre.Y - 18);
        }

        AddLines(input.Dimensions.Select(d => (ToPlan(d.X1, d.Y1), ToPlan(d.X2, d.Y2))), Brushes.Blue, 1.5);
        foreach (var dimension in input.Dimensions)
        {
            var middle = ToPlan((dimension.X1 + dimension.X2) / 2, (dimension.Y1 + dimension.Y2) / 2);
            Place(new TextBlock { Text = $"{dimension.Length:0.00} m", Foreground = Brushes.Blue, Background = Brushes.White }, middle.X + 4, middle.Y + 4);
        }

        LegendPanel.Children.Clear();
        foreach (var band in LuxVisualization.BuildBands(result.MaximumLux, input.TargetLux, input.LuxScaleMode))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Rectangle { Width = 28, Height = 12, Margin = new Thickness(0, 1, 6, 1), Fill = new SolidColorBrush(band.Color) });
            row.Children.Add(new TextBlock { Text = band.Label });
            LegendPanel.Children.Add(row);
        }

        // PASS needs both the target and the uniformity flag; the interreflection line appears
        // only when the result carries interreflection data.
        SummaryText.Text =
            $"{input.RoomName}: {result.Luminaires.Count} luminaires, {input.ArrangementMode}, {input.CalculationMode}\n" +
            $"Average {result.AverageLux:0.#} lx (direct {result.AverageDirectLux:0.#}, reflected {result.AverageReflectedLux:0.#})\n" +
            $"Minimum {result.MinimumLux:0.#} lx, maximum {result.MaximumLux:0.#} lx, U0 {result.Uniformity:0.00}\n" +
            (result.PassesTarget && result.PassesUniformity ? "PASS" : "REVIEW") +
            (result.Interreflection is { } reflection
                ? $"\nInterreflection: {reflection.PatchCount} patches, {reflection.Iterations} iterations, " +
                  $"residual {reflection.MaximumResidualLux:0.###} of {reflection.ToleranceLux} lx, {(reflection.Converged ? "converged" : "not converged")}"
                : "");
    }

    /// <summary>
    /// Plan Y grows upward and canvas Y downward, so Y is flipped about the room width: with width
    /// 8 m and 75 px/m, y = 2 m lands at (8 - 2) x 75 = 450 px.
    /// </summary>
    private Point ToPlan(double x, double y) => new(x * _scale, (_result!.Input.WidthM - y) * _scale);

    /// <summary>
    /// All segments go into one frozen StreamGeometry, so each call adds a single Path element
    /// rather than one element per line; figures are open and unfilled.
    /// </summary>
    private void AddLines(IEnumerable<(Point Start, Point End)> lines, Brush brush, double thickness)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var (start, end) in lines)
            {
                context.BeginFigure(start, false, false);
                context.LineTo(end, true, false);
            }
        }
        geometry.Freeze();
        PlanCanvas.Children.Add(new Path { Data = geometry, Stroke = brush, StrokeThickness = thickness });
    }

    private void Place(UIElement element, double left, double top)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        PlanCanvas.Children.Add(element);
    }

    private void PlanCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_result is not { } result) return;
        // Focus moves to the canvas so PlanCanvas_PreviewKeyDown receives the following arrow, R
        // and Ctrl keys.
        PlanCanvas.Focus();
        var screen = e.GetPosition(PlanCanvas);
        // Inverse of ToPlan: (150, 450) px at 75 px/m in an 8 m wide room gives (2, 2) m.
        var (x, y) = (screen.X / _scale, result.Input.WidthM - screen.Y / _scale);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Two Shift+clicks make one dimension: the first stores its start, the second adds the
            // measurement and clears the start.
            if (_dimensionStart is not { } start)
            {
                _dimensionStart = (x, y);
                Status("Dimension started: Shift+click its end point.");
                return;
            }

            _dimensions.Add(new DimensionMeasurement(start.X, start.Y, x, y));
            _dimensionStart = null;
            Redraw();
            return;
        }

        // A hit is a square of 8 screen px either way of the luminaire centre; where hits overlap,
        // the first in result order wins.
        var hit = result.Luminaires.FirstOrDefault(l => Math.Abs(l.X - x) * _scale <= 8 && Math.Abs(l.Y - y) * _scale <= 8);
        // Ctrl keeps the current selection so the click adds to it; a plain click starts a new
        // one.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) _selected.Clear();
        if (hit is null)
            Run(() => ShowDiagnostics(result, x, y));
        else
            _selected.Add(hit);
        Draw();
    }

    private void ShowDiagnostics(LightingResult result, double x, double y)
    {
        var point = LightingCalculator.CalculateDiagnostics(result, x, y, _library);
        DiagnosticsText.Text =
            $"Point {point.X:0.00}, {point.Y:0.00} m at {point.Z:0.00} m\n" +
            $"Direct {point.DirectLux:0.#} lx, reflected {point.ReflectedLux:0.#} lx, total {point.TotalLux:0.#} lx\n\n" +
            string.Join("\n", point.Contributions.Select(c =>
                $"{c.Tag} {System.IO.Path.GetFileName(c.IesFile)}: {c.DistanceM:0.00} m, C {c.HorizontalAngleDeg:0.#}°, " +
                $"gamma {c.VerticalAngleDeg:0.#}°, {c.InterpolatedCandela:0.#} cd, {c.MaintainedIlluminanceLux:0.##} lx"));
    }

    private void PlanCanvas_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_result is not { } result) return;
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Plan Y grows upward, so the Up arrow adds to Y.
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-0.1, 0.0),
            Key.Right => (0.1, 0.0),
            Key.Up => (0.0, 0.1),
            Key.Down => (0.0, -0.1),
            _ => (0.0, 0.0)
        };
        // An arrow press with nothing selected falls through to the final return and stays
        // unhandled; a move that CanTranslate refuses is still marked handled.
        if ((dx != 0 || dy != 0) && _selected.Count > 0)
        {
            if (LayoutEditor.CanTranslate(_selected, dx, dy, result.Input))
            {
                LayoutEditor.Translate(_selected, dx, dy);
                Run(Edited);
            }
        }
        else if (e.Key == Key.R && !control && _selected.Count > 0)
        {
            // Quarter turns wrap: 270 + 90 gives 0.
            foreach (var luminaire in _selected) luminaire.RotationDeg = (luminaire.RotationDeg + 90) % 360;
            Run(Edited);
        }
        else if (e.Key == Key.C && control)
        {
            // The clipboard holds the same luminaire objects, not copies, so moving an original
            // after Ctrl+C also shifts what is pasted.
            _clipboard = [.. _selected];
        }
        else if (e.Key == Key.V && control && _clipboard.Count > 0)
        {
            Run(() => Paste(result.Input));
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    private void Paste(RoomInput input)
    {
        // The offset is searched in steps of the grid spacing; null means no tried offset keeps
        // every copy in the room.
        var offset = LayoutEditor.FindPasteOffset(_clipboard, input, input.GridSpacingM)
            ?? throw new InvalidOperationException("No place in the room fits the copied luminaires.");

        // New tags go on from the highest number now on the plan.
        var nextTag = _luminaires.Select(l => int.TryParse(l.Tag.TrimStart('L'), out var number) ? number : 0).DefaultIfEmpty().Max() + 1;
        var copies = LayoutEditor.CloneWithOffset(_clipboard, offset.Dx, offset.Dy, nextTag);
        _luminaires.AddRange(copies);
        _selected.Clear();
        // The pasted copies become the selection, so arrow keys move them at once.
        _selected.UnionWith(copies);
        Edited();
    }
}
