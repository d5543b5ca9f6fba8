/*
 * Runs a fan page that polls a fan-control service through SentinelFanController every two seconds
 * while the page is visible. It shows the preferred fan mode, the detected fan channels and a
 * PawnIo availability banner. One enable flag drives the mode buttons, the curve editor and the
 * profile controls together. Named curve profiles are loaded from the service once into a local
 * draft, and edits to profiles, per-role slots, smoothing and the night schedule change only that
 * draft, with the point rows folded back into it before each switch. Applying sends the whole
 * draft, reloads the draft from the service's reply and then requests the Custom mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sentinel.App.Localization;
using Sentinel.App.Rgb;
using Sentinel.Core.GameMode;
using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.Core.Services;

namespace Sentinel.App
{
    public partial class VentilateursPageControl : UserControl
    {
        /// <summary>
        /// Custom is shown through a localized label, and every other mode is shown by its enum
        /// name as it stands.
        /// </summary>
        private static string ModeLabel(FanGameBoostMode mode)
            => mode == FanGameBoostMode.Custom
                ? LocalizationService.Current.Get("UI.VentilateursPageControl.Personnalise")
                : mode.ToString();

        #region Editeur de courbe

        /// <summary>
        /// Margins in device-independent pixels between the canvas edges and the plot area. The
        /// axis labels are drawn inside these margins, and PlotSize subtracts them from the canvas
        /// size.
        /// </summary>
        private const double PlotLeft = 40;
        private const double PlotRight = 16;
        private const double PlotTop = 22;
        private const double PlotBottom = 26;
        /// <summary>
        /// Largest distance in pixels between the cursor and a drawn marker at which a click still
        /// grabs that point, as used by RowNear.
        /// </summary>
        private const double PointHitRadius = 14.0;

        /// <summary>
        /// One editor line: the Grid placed in FanCurvePointsPanel plus its two text boxes and its
        /// remove button. Keeping them together lets enabling, removal and drag identity work
        /// without searching the visual tree.
        /// </summary>
        private sealed record CurveRow(Grid Row, TextBox Temperature, TextBox Percent, Button Remove);

        /// <summary>
        /// Rows in the order they were added, which is also their order in FanCurvePointsPanel.
        /// This order is not sorted by temperature; ReadableRows sorts when it needs to.
        /// </summary>
        private readonly List<CurveRow> _curveRows = [];
        /// <summary>
        /// Becomes true only after the service's profile list has been loaded once. Until then the
        /// profile controls stay disabled and the profile handlers return early.
        /// </summary>
        private bool _curveLoaded;
        /// <summary>
        /// Mirrors the enable state set through SetCurveEditorEnabled, and gates typing, dragging
        /// and the add and remove buttons.
        /// </summary>
        private bool _curveEditable;
        /// <summary>
        /// Row whose marker is being dragged, compared by reference. It is null when no drag is in
        /// progress.
        /// </summary>
        private CurveRow? _draggedRow;

        /// <summary>
        /// Replaces every editor row with one row per given point, in the given order. Any drag in
        /// progress is dropped because its row no longer exists.
        /// </summary>
        private void BuildCurveRows(IReadOnlyList<FanCurvePoint> points)
        {
            FanCurvePointsPanel.Children.Clear();
            _curveRows.Clear();
            _draggedRow = null;
            foreach (var point in points)
            {
                AddCurveRow(point.TemperatureC, point.Percent);
            }
            RefreshCurveControls();
        }

        /// <summary>
        /// Builds one row as five auto-width columns: temperature box, degree label, percent box,
        /// percent label and remove button. The temperature box stays in column 0 by default.
        /// </summary>
        private void AddCurveRow(double temperatureC, double percent)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            for (var i = 0; i < 5; i++)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            var temperature = CreateCurveBox(temperatureC);
            var percentBox = CreateCurveBox(percent);
            var degree = new TextBlock { Text = "°C", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 14, 0) };
            var percentLabel = new TextBlock { Text = "%", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 10, 0) };
            var remove = new Button
            {
                Content = "✕",
                ToolTip = LocalizationService.Current.Get("UI.VentilateursPageControl.Curve.Remove"),
                Padding = new Thickness(8, 2, 8, 2)
            };
            Grid.SetColumn(degree, 1);
            Grid.SetColumn(percentBox, 2);
            Grid.SetColumn(percentLabel, 3);
            Grid.SetColumn(remove, 4);
            row.Children.Add(temperature);
            row.Children.Add(degree);
            row.Children.Add(percentBox);
            row.Children.Add(percentLabel);
            row.Children.Add(remove);
            var entry = new CurveRow(row, temperature, percentBox, remove);
            // Each keystroke redraws the plot so the curve follows typed values. Rows that do not
            // parse are simply left out of the drawing.
            temperature.TextChanged += (_, _) => DrawCurve();
            percentBox.TextChanged += (_, _) => DrawCurve();
            // Removal is refused while two rows or fewer remain, matching the disabled state set
            // in RefreshCurveControls, so this button never takes the curve below two points.
            remove.Click += (_, _) =>
            {
                if (_curveRows.Count <= 2)
                {
                    return;
                }
                _curveRows.Remove(entry);
                FanCurvePointsPanel.Children.Remove(entry.Row);
                RefreshCurveControls();
            };
            // The row is added to the list and the panel together, so both keep the same order.
            _curveRows.Add(entry);
            FanCurvePointsPanel.Children.Add(row);
        }

        /// <summary>
        /// Values are written in the current culture with at most one decimal, for example 62.5 or
        /// 40. TryParseNumber turns a comma into a dot, so a culture that writes 62,5 still reads
        /// back as 62.5.
        /// </summary>
        private static TextBox CreateCurveBox(double value) => new()
        {
            Text = value.ToString("0.#", CultureInfo.CurrentCulture),
            Width = 64,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(4, 2, 4, 2)
        };

        /// <summary>
        /// Re-applies enabling after any change in row count or edit state: rows can be added up to
        /// 8 and removed only while more than 2 exist. Ends with a redraw.
        /// </summary>
        private void RefreshCurveControls()
        {
            FanCurveAddButton.IsEnabled = _curveEditable && _curveRows.Count < 8;
            foreach (var row in _curveRows)
            {
                row.Temperature.IsEnabled = _curveEditable;
                row.Percent.IsEnabled = _curveEditable;
                row.Remove.IsEnabled = _curveEditable && _curveRows.Count > 2;
            }
            DrawCurve();
        }

        /// <summary>
        /// Called from SetModeButtonsEnabled. Disabling ends a running drag first, so mouse capture
        /// is not left on the canvas.
        /// </summary>
        private void SetCurveEditorEnabled(bool enabled)
        {
            _curveEditable = enabled;
            FanCurveResetButton.IsEnabled = enabled;
            FanCurveApplyButton.IsEnabled = enabled;
            // The profile controls follow the same flag as the curve editor.
            SetProfileControlsEnabled(enabled);
            if (!enabled)
            {
                EndCurveDrag();
            }
            RefreshCurveControls();
        }

        /// <summary>
        /// Trims the text, turns commas into dots and parses with the invariant culture, so "45,5"
        /// and "45.5" both give 45.5. NaN and infinities are rejected, and null is treated as empty
        /// and fails.
        /// </summary>
        private static bool TryParseNumber(string? text, out double value)
            => double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && double.IsFinite(value);

        /// <summary>
        /// All or nothing: one box that does not parse makes the whole read fail, so the draft
        /// never gets a curve with rows missing. Points keep row order and are not sorted.
        /// </summary>
        private bool TryReadCurveDraft(out List<FanCurvePoint> points)
        {
            points = new();
            foreach (var row in _curveRows)
            {
                if (!TryParseNumber(row.Temperature.Text, out var temperature)
                    || !TryParseNumber(row.Percent.Text, out var percent))
                {
                    return false;
                }
                points.Add(new(temperature, percent));
            }
            return true;
        }

        /// <summary>
        /// Size of the plot area in pixels. Before layout it is negative or tiny, which DrawCurve
        /// checks before it draws anything.
        /// </summary>
        private (double W, double H) PlotSize()
            => (FanCurveCanvas.ActualWidth - PlotLeft - PlotRight, FanCurveCanvas.ActualHeight - PlotTop - PlotBottom);

        /// <summary>
        /// Maps 20 to 100 °C linearly across the plot width. With a 456-pixel canvas the width is
        /// 456 − 40 − 16 = 400, so 60 °C lands at 40 + 40/80 × 400 = 240. Temperatures outside the
        /// range are not clamped and fall outside the plot.
        /// </summary>
        private double XOf(double temperatureC)
        {
            var (width, _) = PlotSize();
            return PlotLeft + (temperatureC - 20) / 80 * width;
        }

        /// <summary>
        /// Maps 20 to 100 % from bottom to top, clamping first. With a 248-pixel canvas the height
        /// is 248 − 22 − 26 = 200. Then 60 % gives 22 + 0.5 × 200 = 122, while 10 % clamps to 20
        /// and lands on the bottom edge at 222.
        /// </summary>
        private double YOf(double percent)
        {
            var (_, height) = PlotSize();
            return PlotTop + (1.0 - (Math.Clamp(percent, 20, 100) - 20) / 80) * height;
        }

        /// <summary>
        /// Inverse of XOf without clamping, so a cursor beyond the plot yields values below 20 or
        /// above 100. During a drag these values go to FanCustomCurve.ConstrainPoint as they are.
        /// </summary>
        private double TemperatureAt(double x)
        {
            var (width, _) = PlotSize();
            return 20 + (x - PlotLeft) / width * 80;
        }

        /// <summary>
        /// Inverse of YOf, also unclamped. With a height of 200, y = 122 gives 20 + (1 − 100/200) ×
        /// 80 = 60.
        /// </summary>
        private double PercentAt(double y)
        {
            var (_, height) = PlotSize();
            return 20 + (1.0 - (y - PlotTop) / height) * 80;
        }

        /// <summary>
        /// Plot coordinates depend on the canvas's actual size, so every resize redraws.
        /// </summary>
        private void FanCurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawCurve();

        /// <summary>
        /// Places a text block with its top-left corner at x and y. Callers shift x by half the
        /// width to center a label on a position, or by the full width to end it there.
        /// </summary>
        private static TextBlock AxisLabel(string text, double x, double y, Brush brush, double width = 34, TextAlignment alignment = TextAlignment.Center)
        {
            var label = new TextBlock
            {
                Text = text,
                Width = width,
                TextAlignment = alignment,
                FontSize = 11,
                Foreground = brush
            };
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            return label;
        }

        /// <summary>
        /// Rebuilds the whole drawing on each call: background, grid, the 85 °C marker, the curve
        /// and the point markers. It runs on every text change, drag move, resize and control
        /// refresh. After clearing, it stops when the plot area is under 60 pixels in either
        /// dimension.
        /// </summary>
        private void DrawCurve()
        {
            var canvas = FanCurveCanvas;
            canvas.Children.Clear();
            var (width, height) = PlotSize();
            if (width < 60 || height < 60)
            {
                return;
            }

            var textColor = new SolidColorBrush(Color.FromRgb(139, 144, 160));
            var grid = new SolidColorBrush(Color.FromRgb(42, 45, 57));
            var left = PlotLeft;
            var right = PlotLeft + width;
            var top = PlotTop;
            var bottom = PlotTop + height;

            var plotArea = new Rectangle { Width = width, Height = height, Fill = new SolidColorBrush(Color.FromRgb(19, 21, 28)) };
            Canvas.SetLeft(plotArea, left);
            Canvas.SetTop(plotArea, top);
            canvas.Children.Add(plotArea);

            // Nine vertical grid lines every 10 °C from 20 to 100. Each label is 34 pixels wide
            // and shifted left by 17, so it is centered under its line.
            for (double temperature = 20; temperature <= 100; temperature += 10)
            {
                var x = XOf(temperature);
                canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = top, Y2 = bottom, Stroke = grid, StrokeThickness = 1 });
                canvas.Children.Add(AxisLabel(temperature.ToString("0", CultureInfo.CurrentCulture), x - 17, bottom + 4, textColor));
            }
            // Five horizontal lines every 20 % from 20 to 100. Labels sit in the left margin,
            // right-aligned within 34 pixels so they end before PlotLeft at 40, and are lifted 8
            // pixels to center on their line.
            for (double percent = 20; percent <= 100; percent += 20)
            {
                var y = YOf(percent);
                canvas.Children.Add(new Line { X1 = left, X2 = right, Y1 = y, Y2 = y, Stroke = grid, StrokeThickness = 1 });
                canvas.Children.Add(AxisLabel(percent.ToString("0", CultureInfo.CurrentCulture), 0, y - 8, textColor, alignment: TextAlignment.Right));
            }
            canvas.Children.Add(AxisLabel("%", 0, 0, textColor, alignment: TextAlignment.Right));
            canvas.Children.Add(AxisLabel("°C", 2, bottom + 4, textColor, 20, TextAlignment.Right));

            // Dashed red reference line at 85 °C. Its label is 38 pixels wide, right-aligned and
            // starts at limitX − 40, so the text ends 2 pixels left of the line.
            var limitX = XOf(85);
            var alertRed = new SolidColorBrush(Color.FromRgb(229, 72, 77));
            canvas.Children.Add(new Line { X1 = limitX, X2 = limitX, Y1 = top, Y2 = bottom, Stroke = alertRed, StrokeThickness = 1, StrokeDashArray = [4d, 3d] });
            canvas.Children.Add(AxisLabel("85 °C", limitX - PlotLeft, 4, alertRed, 38, TextAlignment.Right));

            // Only rows that parse are drawn, sorted by temperature. When none parse, the plot
            // shows the empty grid.
            var rows = ReadableRows();
            if (rows.Count == 0)
            {
                return;
            }

            var accent = new SolidColorBrush(Color.FromRgb(255, 46, 136));
            // The curve starts at the plot's left edge at the first point's percent and ends at
            // the right edge at the last point's percent, which draws flat segments beyond the
            // outer points.
            var line = new Polyline { Stroke = accent, StrokeThickness = 2 };
            line.Points.Add(new Point(left, YOf(rows[0].Point.Percent)));
            foreach (var (_, point) in rows)
            {
                line.Points.Add(new Point(XOf(point.TemperatureC), YOf(point.Percent)));
            }
            line.Points.Add(new Point(right, YOf(rows[^1].Point.Percent)));
            canvas.Children.Add(line);

            // Markers are added after the line so they sit on top of it. The dragged marker is
            // larger, filled white and gets a value tag.
            foreach (var (row, point) in rows)
            {
                var dragged = ReferenceEquals(row, _draggedRow);
                var size = dragged ? 14.0 : 11.0;
                var marker = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = dragged ? Brushes.White : accent,
                    Stroke = Brushes.White,
                    StrokeThickness = dragged ? 2 : 1
                };
                Canvas.SetLeft(marker, XOf(point.TemperatureC) - (size / 2));
                Canvas.SetTop(marker, YOf(point.Percent) - (size / 2));
                canvas.Children.Add(marker);
                if (dragged)
                {
                    var label = $"{point.TemperatureC:0.#} °C · {point.Percent:0.#} %";
                    var labelX = XOf(point.TemperatureC);
                    // The tag goes 10 pixels right of the marker unless 96 pixels from the marker
                    // would pass the plot's right edge; then it goes 100 pixels left of it. With
                    // right at 440 and a marker at x = 400, 496 > 440, so the tag starts at 300.
                    var labelLeft = labelX + 96 > right ? labelX - 100 : labelX + 10;
                    var tag = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(230, 11, 12, 16)),
                        BorderBrush = accent,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 1, 5, 1),
                        Child = new TextBlock { Text = label, FontSize = 11, Foreground = Brushes.White }
                    };
                    Canvas.SetLeft(tag, labelLeft);
                    // The tag sits 30 pixels above the marker but never above top + 2, so a point
                    // near 100 % keeps its tag inside the plot.
                    Canvas.SetTop(tag, Math.Max(top + 2, YOf(point.Percent) - 30));
                    canvas.Children.Add(tag);
                }
            }
        }

        /// <summary>
        /// Pairs each parsable row with its point and sorts by temperature. OrderBy is stable, so
        /// rows with equal temperatures keep their editor order.
        /// </summary>
        private List<(CurveRow Row, FanCurvePoint Point)> ReadableRows()
        {
            var rows = new List<(CurveRow Row, FanCurvePoint Point)>();
            foreach (var row in _curveRows)
            {
                if (TryParseNumber(row.Temperature.Text, out var temperature)
                    && TryParseNumber(row.Percent.Text, out var percent))
                {
                    rows.Add((row, new FanCurvePoint(temperature, percent)));
                }
            }
            return rows.OrderBy(item => item.Point.TemperatureC).ToList();
        }

        /// <summary>
        /// Finds the drawn marker closest to the cursor within PointHitRadius. Because the
        /// comparison is &lt;=, an equal distance moves the pick to the later row in temperature
        /// order.
        /// </summary>
        private CurveRow? RowNear(Point position)
        {
            CurveRow? nearest = null;
            var nearestDistance = PointHitRadius;
            foreach (var (row, point) in ReadableRows())
            {
                var distance = Math.Sqrt(
                    Math.Pow(XOf(point.TemperatureC) - position.X, 2)
                    + Math.Pow(YOf(point.Percent) - position.Y, 2));
                if (distance <= nearestDistance)
                {
                    nearest = row;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        /// <summary>
        /// A drag starts only on a marker and only while editing is allowed. Capturing the mouse
        /// keeps move and up events arriving when the cursor leaves the canvas, and Handled stops
        /// the click from going further.
        /// </summary>
        private void FanCurveCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_curveEditable)
            {
                return;
            }
            var row = RowNear(e.GetPosition(FanCurveCanvas));
            if (row is null)
            {
                return;
            }
            _draggedRow = row;
            FanCurveCanvas.CaptureMouse();
            e.Handled = true;
            DrawCurve();
        }

        /// <summary>
        /// Without a drag, a move only switches the cursor to a hand over a grabbable marker.
        /// </summary>
        private void FanCurveCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            var position = e.GetPosition(FanCurveCanvas);
            if (_draggedRow is null)
            {
                FanCurveCanvas.Cursor = _curveEditable && RowNear(position) is not null ? Cursors.Hand : Cursors.Arrow;
                return;
            }
            // If the button was released without an up event reaching the canvas, the next move
            // ends the drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndCurveDrag();
                return;
            }
            // ConstrainPoint receives the dragged row's index in the sorted readable list. If the
            // row no longer parses it has no index, and the drag ends.
            var rows = ReadableRows();
            var currentIndex = rows.FindIndex(item => ReferenceEquals(item.Row, _draggedRow));
            if (currentIndex < 0)
            {
                EndCurveDrag();
                return;
            }
            // The cursor position becomes an unclamped temperature and percent and is passed with
            // all readable points to FanCustomCurve.ConstrainPoint. Its result is written back
            // into the row's text boxes, so the boxes stay the only place the point values live.
            var constrained = FanCustomCurve.ConstrainPoint(rows.Select(item => item.Point).ToList(), currentIndex, TemperatureAt(position.X), PercentAt(position.Y));
            _draggedRow.Temperature.Text = constrained.TemperatureC.ToString("0.#", CultureInfo.CurrentCulture);
            _draggedRow.Percent.Text = constrained.Percent.ToString("0.#", CultureInfo.CurrentCulture);
            DrawCurve();
        }

        private void FanCurveCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => EndCurveDrag();

        /// <summary>
        /// Capture can be lost without going through EndCurveDrag, for example when another element
        /// takes it. The drag state is then cleared here and the highlight removed by a redraw.
        /// </summary>
        private void FanCurveCanvas_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_draggedRow is not null)
            {
                _draggedRow = null;
                DrawCurve();
            }
        }

        /// <summary>
        /// Clears the drag before releasing capture. The LostMouseCapture raised by the release
        /// then finds no drag and does not redraw a second time.
        /// </summary>
        private void EndCurveDrag()
        {
            if (_draggedRow is null)
            {
                return;
            }
            _draggedRow = null;
            if (FanCurveCanvas.IsMouseCaptured)
            {
                FanCurveCanvas.ReleaseMouseCapture();
            }
            DrawCurve();
        }

        /// <summary>
        /// Places the new point 5 °C past the hottest parsed point, capped at 100, with that
        /// point's percent capped at 100. A hottest point at 80 °C and 90 % gives 85 °C and 90 %,
        /// and one at 98 °C gives 100 °C. If any row fails to parse, or no row exists, the defaults
        /// of 90 °C and 100 % are used.
        /// </summary>
        private void FanCurveAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_curveRows.Count >= 8)
            {
                return;
            }
            double lastTemperature = 90;
            var lastPercent = 100.0;
            if (TryReadCurveDraft(out var current) && current.Count > 0)
            {
                var highest = current.OrderBy(point => point.TemperatureC).Last();
                lastTemperature = Math.Min(100, highest.TemperatureC + 5);
                lastPercent = Math.Min(100, highest.Percent);
            }
            AddCurveRow(lastTemperature, lastPercent);
            RefreshCurveControls();
        }

        /// <summary>
        /// Only the editor rows get the default points. The draft profile takes them when the rows
        /// are next committed, for example on Apply or on a profile switch.
        /// </summary>
        private void FanCurveReset_Click(object sender, RoutedEventArgs e)
        {
            BuildCurveRows(FanCustomCurve.Default.Points);
            ShowCurveStatus(string.Empty, false);
        }

        /// <summary>
        /// An empty text hides the status line. Errors use a light pink brush and other messages
        /// use the FanMuted resource, which FindResource requires to exist.
        /// </summary>
        private void ShowCurveStatus(string text, bool error)
        {
            FanCurveStatusText.Text = text;
            FanCurveStatusText.Foreground = error
                ? new SolidColorBrush(Color.FromRgb(255, 177, 205))
                : (Brush)FindResource("FanMuted");
            FanCurveStatusText.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        #endregion

        #region Profils nommés — édition du brouillon

        /// <summary>
        /// Both helpers prefix the key with the page's localization namespace, and LF passes its
        /// arguments on to Format.
        /// </summary>
        private static string L(string key) => LocalizationService.Current.Get("UI.VentilateursPageControl." + key);

        private static string LF(string key, params object[] arguments)
            => LocalizationService.Current.Format("UI.VentilateursPageControl." + key, arguments);

        /// <summary>
        /// "Par défaut" is canon: stored with its French spelling, displayed in the
        /// interface language. A user-chosen name is never translated.
        /// </summary>
        private static string ProfileDisplayName(string storedName)
            => string.Equals(storedName, "Par défaut", StringComparison.Ordinal)
                ? L("Profile.DefaultName")
                : storedName;

        /// <summary>
        /// Service access for modes, channels and profiles, the PawnIo check, and the store of user
        /// fan names and role overrides. Each is created once per control.
        /// </summary>
        private readonly SentinelFanController _controller = new();
        private readonly IPawnIoAvailabilitySource _pawnIoAvailability = new PawnIoAvailabilityChecker();
        private readonly IFanUserMappingStore _fanUserMappingStore = new FanUserMappingStore(null);

        /// <summary>
        /// Local draft of the profile set. None of it reaches the service until FanCurveApply_Click
        /// sends it.
        /// </summary>
        private List<FanCurveProfileData> _draftProfiles = new();
        /// <summary>
        /// Profile being edited. It starts as the saved active profile and is sent as the active
        /// one on Apply.
        /// </summary>
        private Guid _draftSelectedId;
        /// <summary>
        /// Active profile as last reported by the service. ShowInEffect compares it with
        /// _effectiveProfileId.
        /// </summary>
        private Guid _savedActiveId;
        private Guid _effectiveProfileId;
        /// <summary>
        /// Draft of the night schedule. The time boxes are read into a schedule only by
        /// TryReadSchedule on Apply.
        /// </summary>
        private FanNightSchedule _draftSchedule = FanNightSchedule.Disabled;
        /// <summary>
        /// Which curve of the selected profile the rows show: SlotCommon, or "Cpu", "Gpu" or "Case"
        /// for a per-role profile. FanRole_Click takes the new slot from the clicked button's Tag.
        /// </summary>
        private string _draftSlot = SlotCommon;
        /// <summary>
        /// Set while ShowSelectedProfile refills the combo boxes, so the SelectionChanged handlers
        /// ignore the changes that the refill causes.
        /// </summary>
        private bool _profileUiBusy;
        private const string SlotCommon = "Common";

        /// <summary>
        /// Requires a profile with _draftSelectedId in the draft; First throws otherwise. Callers
        /// check that profiles are loaded, and the id is only ever set to an existing entry.
        /// </summary>
        private FanCurveProfileData SelectedProfile
            => _draftProfiles.First(profile => profile.Id == _draftSelectedId);

        /// <summary>
        /// Swaps the selected profile for an updated copy at the same index, keeping list order.
        /// Does nothing if the id is absent.
        /// </summary>
        private void ReplaceSelected(FanCurveProfileData updated)
        {
            var index = _draftProfiles.FindIndex(profile => profile.Id == _draftSelectedId);
            if (index >= 0)
            {
                _draftProfiles[index] = updated;
            }
        }

        /// <summary>
        /// A role curve that was never set falls back to the common Points, so a role slot with no
        /// curve of its own shows the common curve.
        /// </summary>
        private static IReadOnlyList<FanCurvePoint> SlotPoints(FanCurveProfileData profile, string slot)
            => slot switch
            {
                "Cpu" => profile.CpuPoints ?? profile.Points,
                "Gpu" => profile.GpuPoints ?? profile.Points,
                "Case" => profile.CasePoints ?? profile.Points,
                _ => profile.Points
            };

        /// <summary>
        /// Returns a copy with only the slot's curve replaced. Any slot name other than the three
        /// roles writes the common Points.
        /// </summary>
        private static FanCurveProfileData WithSlotPoints(FanCurveProfileData profile, string slot, IReadOnlyList<FanCurvePoint> points)
            => slot switch
            {
                "Cpu" => profile with { CpuPoints = points },
                "Gpu" => profile with { GpuPoints = points },
                "Case" => profile with { CasePoints = points },
                _ => profile with { Points = points }
            };

        /// <summary>
        /// Loads the profiles at most once per control, and tests the flag again after the await so
        /// a load that finished meanwhile is not applied twice. On any failure the flag stays
        /// false, so the next refresh tries again.
        /// </summary>
        private async Task LoadProfilesOnceAsync()
        {
            if (_curveLoaded)
            {
                return;
            }
            try
            {
                var status = await _controller.GetProfilesAsync().ConfigureAwait(true);
                if (_curveLoaded)
                {
                    return;
                }
                _curveLoaded = true;
                ApplyStatusToDraft(status);
            }
            catch
            {
                // Service unreachable: the editor keeps its defaults.
            }
        }

        /// <summary>
        /// Replaces the whole draft with the service's state: the active profile becomes the
        /// selection, the schedule is taken as saved and the common slot is shown. Unsaved draft
        /// edits are discarded; it is called only on first load and after a successful Apply.
        /// </summary>
        private void ApplyStatusToDraft(FanProfilesStatus status)
        {
            _draftProfiles = status.Set.Profiles.ToList();
            _draftSelectedId = status.Set.ActiveProfileId;
            _savedActiveId = status.Set.ActiveProfileId;
            _effectiveProfileId = status.EffectiveProfileId;
            _draftSchedule = status.Set.Schedule;
            _draftSlot = SlotCommon;
            ShowSelectedProfile();
        }

        /// <summary>
        /// Clamps to one day, 0 to 1439 minutes, then writes hours and minutes with two digits
        /// each. For example 75 gives 01:15, 1439 gives 23:59, and -5 gives 00:00.
        /// </summary>
        private static string FormatMinute(int minute) => $"{Math.Clamp(minute, 0, 1439) / 60:00}:{Math.Clamp(minute, 0, 1439) % 60:00}";

        /// <summary>
        /// Accepts 24-hour times with one or two hour digits and two minute digits, such as 7:05
        /// (425 minutes) or 19:30 (1170). Anything else, including 24:00, fails and leaves minute
        /// at 0.
        /// </summary>
        private static bool TryParseMinute(string? text, out int minute)
        {
            minute = 0;
            if (!DateTime.TryParseExact((text ?? string.Empty).Trim(), new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return false;
            }
            minute = parsed.Hour * 60 + parsed.Minute;
            return true;
        }

        /// <summary>
        /// Rebuilds the whole profile section from the draft: both combo boxes, the per-role
        /// switch, smoothing, the schedule fields, the role highlight, the in-effect note and the
        /// point rows of the current slot. Does nothing while the draft is empty.
        /// </summary>
        private void ShowSelectedProfile()
        {
            if (_draftProfiles.Count == 0)
            {
                return;
            }
            _profileUiBusy = true;
            try
            {
                var profile = SelectedProfile;
                FanProfileCombo.Items.Clear();
                FanScheduleProfileCombo.Items.Clear();
                foreach (var item in _draftProfiles)
                {
                    var tag = item.Id.ToString();
                    FanProfileCombo.Items.Add(new ComboBoxItem { Content = ProfileDisplayName(item.Name), Tag = tag });
                    FanScheduleProfileCombo.Items.Add(new ComboBoxItem { Content = ProfileDisplayName(item.Name), Tag = tag });
                }
                SelectProfileTag(FanProfileCombo, profile.Id);
                // The schedule combo keeps the schedule's profile if it still exists. Otherwise it
                // preselects the first profile other than the edited one, or the edited one when
                // it is the only profile.
                var scheduleKeep = _draftSchedule.ProfileId is Guid kept && _draftProfiles.Any(candidate => candidate.Id == kept)
                    ? kept
                    : (_draftProfiles.FirstOrDefault(candidate => candidate.Id != profile.Id) ?? profile).Id;
                SelectProfileTag(FanScheduleProfileCombo, scheduleKeep);

                FanPerRoleCheck.IsChecked = profile.PerRole;
                FanRoleTabsPanel.Visibility = profile.PerRole ? Visibility.Visible : Visibility.Collapsed;
                // The slot is normalized to the profile's mode: a common profile always shows the
                // common curve, and a per-role profile opened on the common slot starts on Cpu.
                if (!profile.PerRole)
                {
                    _draftSlot = SlotCommon;
                }
                else if (_draftSlot == SlotCommon)
                {
                    _draftSlot = "Cpu";
                }

                // Smoothing items are rebuilt from every FanSmoothing value, with the numeric
                // value as Tag, and the item matching the profile is selected.
                FanSmoothingCombo.Items.Clear();
                foreach (FanSmoothing level in Enum.GetValues<FanSmoothing>())
                {
                    FanSmoothingCombo.Items.Add(new ComboBoxItem { Content = L("Smoothing." + level), Tag = ((int)level).ToString(CultureInfo.InvariantCulture) });
                }
                foreach (ComboBoxItem item in FanSmoothingCombo.Items.OfType<ComboBoxItem>())
                {
                    if (string.Equals(item.Tag as string, ((int)profile.Smoothing).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    {
                        FanSmoothingCombo.SelectedItem = item;
                    }
                }

                FanScheduleCheck.IsChecked = _draftSchedule.Enabled;
                FanScheduleFromBox.Text = FormatMinute(_draftSchedule.FromMinute);
                FanScheduleToBox.Text = FormatMinute(_draftSchedule.ToMinute);
                // The label key ends in the current role, or in Common for a profile without
                // per-role curves.
                FanCurveBasisText.Text = L("Curve.Basis." + (profile.PerRole ? _draftSlot : SlotCommon));

                HighlightRoleTab();
                ShowInEffect();
                // The rows are rebuilt last, after _draftSlot is settled, so they show the right
                // slot's curve.
                BuildCurveRows(SlotPoints(profile, _draftSlot));
                // Re-applied because the profile count behind the New, Delete and schedule
                // enabling may have changed.
                SetProfileControlsEnabled(_curveEditable);
            }
            finally
            {
                _profileUiBusy = false;
            }
        }

        /// <summary>
        /// Matches by the Guid's string form stored as Tag. If no item matches, the combo's
        /// selection is left unchanged.
        /// </summary>
        private static void SelectProfileTag(ComboBox combo, Guid id)
        {
            foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag as string, id.ToString(), StringComparison.Ordinal))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// The shown role gets the same look as the selected mode button. The other role buttons
        /// drop their local brushes and fall back to their style.
        /// </summary>
        private void HighlightRoleTab()
        {
            foreach (var (button, slot) in new[] { (FanRoleCpuButton, "Cpu"), (FanRoleGpuButton, "Gpu"), (FanRoleCaseButton, "Case") })
            {
                if (slot == _draftSlot)
                {
                    button.Background = new SolidColorBrush(Color.FromRgb(39, 21, 34));
                    button.Foreground = Brushes.White;
                    button.BorderBrush = new SolidColorBrush(Color.FromRgb(106, 41, 65));
                }
                else
                {
                    button.ClearValue(Control.BackgroundProperty);
                    button.ClearValue(Control.ForegroundProperty);
                    button.ClearValue(Control.BorderBrushProperty);
                }
            }
        }

        /// <summary>
        /// The note appears only when the service reports a profile in effect other than the saved
        /// active one, and that profile is in the draft. It names that profile through the
        /// Profile.InEffectSchedule text.
        /// </summary>
        private void ShowInEffect()
        {
            var effective = _draftProfiles.FirstOrDefault(profile => profile.Id == _effectiveProfileId);
            var visible = effective is not null && _effectiveProfileId != _savedActiveId;
            FanProfileInEffectText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
            {
                FanProfileInEffectText.Text = LF("Profile.InEffectSchedule", ProfileDisplayName(effective!.Name));
            }
        }

        /// <summary>
        /// Every control needs editing allowed and a loaded, non-empty draft. On top of that, New
        /// needs fewer than 8 profiles, Delete and the schedule switch need at least 2, and the
        /// schedule fields also need the switch checked.
        /// </summary>
        private void SetProfileControlsEnabled(bool enabled)
        {
            var available = _curveLoaded && _draftProfiles.Count > 0;
            FanProfileCombo.IsEnabled = enabled && available;
            FanProfileNewButton.IsEnabled = enabled && available && _draftProfiles.Count < 8;
            FanProfileRenameButton.IsEnabled = enabled && available;
            FanProfileDeleteButton.IsEnabled = enabled && available && _draftProfiles.Count > 1;
            FanPerRoleCheck.IsEnabled = enabled && available;
            FanRoleCpuButton.IsEnabled = enabled && available;
            FanRoleGpuButton.IsEnabled = enabled && available;
            FanRoleCaseButton.IsEnabled = enabled && available;
            FanSmoothingCombo.IsEnabled = enabled && available;
            FanScheduleCheck.IsEnabled = enabled && available && _draftProfiles.Count > 1;
            var schedule = enabled && available && FanScheduleCheck.IsChecked == true;
            FanScheduleFromBox.IsEnabled = schedule;
            FanScheduleToBox.IsEnabled = schedule;
            FanScheduleProfileCombo.IsEnabled = schedule;
        }

        /// <summary>
        /// Writes the rows into the current slot of the selected profile. Before profiles are
        /// loaded it returns true without doing anything. When a box does not parse it shows an
        /// error and returns false, and callers stop their action.
        /// </summary>
        private bool CommitRowsToDraft()
        {
            if (!_curveLoaded || _draftProfiles.Count == 0)
            {
                return true;
            }
            if (!TryReadCurveDraft(out var points))
            {
                ShowCurveStatus(L("Curve.Error.invalid-number"), true);
                return false;
            }
            ReplaceSelected(WithSlotPoints(SelectedProfile, _draftSlot, points));
            return true;
        }

        // Choosing a profile only changes the editor — nothing becomes active until Applique.
        private void FanProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during programmatic refills, before loading, and when the selection did not
            // actually change.
            if (_profileUiBusy || !_curveLoaded || SelectedGuid(FanProfileCombo) is not Guid id || id == _draftSelectedId)
            {
                return;
            }
            // When the current rows cannot be saved, the rebuild puts the combo back on the
            // profile still being edited and refills the rows from its draft.
            if (!CommitRowsToDraft())
            {
                ShowSelectedProfile();
                return;
            }
            _draftSelectedId = id;
            _draftSlot = SlotCommon;
            ShowCurveStatus(string.Empty, false);
            ShowSelectedProfile();
        }

        /// <summary>
        /// Reads the Guid kept in the selected item's Tag. Any other selection gives null.
        /// </summary>
        private static Guid? SelectedGuid(ComboBox combo)
            => combo.SelectedItem is ComboBoxItem { Tag: string tag } && Guid.TryParse(tag, out var id) ? id : null;

        private void FanPerRole_Click(object sender, RoutedEventArgs e)
        {
            if (!_curveLoaded)
            {
                return;
            }
            // The rows are committed before the mode changes, so the edits go to the slot they
            // were typed in.
            if (!CommitRowsToDraft())
            {
                ShowSelectedProfile();
                return;
            }
            var current = SelectedProfile;
            var enabled = FanPerRoleCheck.IsChecked == true;
            // Turning per-role on fills each missing role curve with the common one. Turning it
            // off only clears the flag, so the role curves stay in the profile.
            ReplaceSelected(enabled
                ? current with
                {
                    PerRole = true,
                    CpuPoints = current.CpuPoints ?? current.Points,
                    GpuPoints = current.GpuPoints ?? current.Points,
                    CasePoints = current.CasePoints ?? current.Points
                }
                : current with { PerRole = false });
            // Per-role editing opens on the Cpu slot.
            _draftSlot = enabled ? "Cpu" : SlotCommon;
            ShowSelectedProfile();
        }

        private void FanRole_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the role already shown does nothing.
            if (!_curveLoaded || sender is not Button { Tag: string slot } || slot == _draftSlot)
            {
                return;
            }
            // If the rows fail to parse, the slot stays and the rows stay as typed so they can be
            // corrected.
            if (!CommitRowsToDraft())
            {
                return;
            }
            _draftSlot = slot;
            ShowSelectedProfile();
        }

        /// <summary>
        /// Stores the chosen level in the selected profile. Refills, tags that do not parse and
        /// values outside FanSmoothing are ignored.
        /// </summary>
        private void FanSmoothingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_profileUiBusy || !_curveLoaded || _draftProfiles.Count == 0
                || FanSmoothingCombo.SelectedItem is not ComboBoxItem { Tag: string tag }
                || !int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                || !Enum.IsDefined(typeof(FanSmoothing), value))
            {
                return;
            }
            ReplaceSelected(SelectedProfile with { Smoothing = (FanSmoothing)value });
        }

        /// <summary>
        /// Only the enabled flag reaches the draft here; the times and target profile are read at
        /// Apply. Re-enabling the controls turns the time boxes and target combo on or off with the
        /// switch.
        /// </summary>
        private void FanSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (!_curveLoaded)
            {
                return;
            }
            _draftSchedule = _draftSchedule with { Enabled = FanScheduleCheck.IsChecked == true };
            SetProfileControlsEnabled(_curveEditable);
        }

        /// <summary>
        /// With the switch off, the draft schedule is kept with Enabled false, so its times and
        /// profile survive. With it on, both times must parse, and a new schedule is built from the
        /// boxes and the target combo, whose Guid is null when nothing is selected.
        /// </summary>
        private bool TryReadSchedule(out FanNightSchedule schedule)
        {
            var enabled = FanScheduleCheck.IsChecked == true;
            schedule = _draftSchedule with { Enabled = enabled };
            if (!enabled)
            {
                return true;
            }
            if (!TryParseMinute(FanScheduleFromBox.Text, out var from) || !TryParseMinute(FanScheduleToBox.Text, out var to))
            {
                return false;
            }
            schedule = new FanNightSchedule(true, from, to, SelectedGuid(FanScheduleProfileCombo));
            return true;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, when the trimmed name is empty or longer than
        /// 40 characters, or when it matches an existing displayed name ignoring case. The last two
        /// cases show an error.
        /// </summary>
        private string? AskProfileName(string initial)
        {
            var answer = RgbPromptDialog.Ask(Window.GetWindow(this), L("Profile.NamePrompt"), initial);
            if (answer is null)
            {
                return null;
            }
            answer = answer.Trim();
            if (answer.Length is < 1 or > 40)
            {
                ShowCurveStatus(L("Curve.Error.profile-name"), true);
                return null;
            }
            var shown = ProfileDisplayName(answer);
            // Both spellings compare as one: reusing "Par défaut" would give two profiles the same label.
            if (_draftProfiles.Any(profile => string.Equals(ProfileDisplayName(profile.Name), shown, StringComparison.OrdinalIgnoreCase)))
            {
                ShowCurveStatus(L("Profile.NameTaken"), true);
                return null;
            }
            return answer;
        }

        /// <summary>
        /// Allows at most 8 profiles. The new profile copies the selected one, including its
        /// curves, per-role setting and smoothing, gets a fresh Id and the chosen name, and becomes
        /// the edited profile.
        /// </summary>
        private void FanProfileNew_Click(object sender, RoutedEventArgs e)
        {
            if (!_curveLoaded)
            {
                return;
            }
            if (_draftProfiles.Count >= 8)
            {
                ShowCurveStatus(L("Profile.Max"), true);
                return;
            }
            if (!CommitRowsToDraft())
            {
                return;
            }
            // The suggested name is formatted with the next profile number, for example 3 when two
            // profiles exist.
            var name = AskProfileName(LF("Profile.NewName", _draftProfiles.Count + 1));
            if (name is null)
            {
                return;
            }
            var created = SelectedProfile with { Id = Guid.NewGuid(), Name = name };
            _draftProfiles.Add(created);
            _draftSelectedId = created.Id;
            _draftSlot = SlotCommon;
            ShowCurveStatus(string.Empty, false);
            ShowSelectedProfile();
        }

        private void FanProfileRename_Click(object sender, RoutedEventArgs e)
        {
            if (!_curveLoaded)
            {
                return;
            }
            // Committed first so the rebuild below keeps unsaved point edits.
            if (!CommitRowsToDraft())
            {
                return;
            }
            // The prompt starts from the displayed name, so the canonical default profile is
            // offered under its localized name.
            var name = AskProfileName(ProfileDisplayName(SelectedProfile.Name));
            if (name is null)
            {
                return;
            }
            ReplaceSelected(SelectedProfile with { Name = name });
            ShowCurveStatus(string.Empty, false);
            ShowSelectedProfile();
        }

        /// <summary>
        /// At least one profile must remain. After confirmation, a schedule that targeted the
        /// removed profile is turned off and cleared, and editing moves to the first remaining
        /// profile.
        /// </summary>
        private void FanProfileDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!_curveLoaded || _draftProfiles.Count <= 1)
            {
                return;
            }
            var profile = SelectedProfile;
            if (!UpdaterActionDialog.ShowConfirm(
                    Window.GetWindow(this),
                    L("Profile.DeleteTitle"),
                    LF("Profile.DeleteText", ProfileDisplayName(profile.Name)),
                    LocalizationService.Current.Get("UI.MainWindow.Annuler"),
                    L("Profile.DeleteConfirm")))
            {
                return;
            }
            _draftProfiles.Remove(profile);
            if (_draftSchedule.ProfileId == profile.Id)
            {
                _draftSchedule = _draftSchedule with { Enabled = false, ProfileId = null };
            }
            _draftSelectedId = _draftProfiles[0].Id;
            _draftSlot = SlotCommon;
            ShowCurveStatus(string.Empty, false);
            ShowSelectedProfile();
        }

        /// <summary>
        /// Commits the rows and reads the schedule, then sends the whole draft with the edited
        /// profile as active. On success the draft is reloaded from the reply and the Custom mode
        /// is requested. On a rejection the message key is Curve.Error. followed by the service's
        /// error code, or io when none is given.
        /// </summary>
        private async void FanCurveApply_Click(object sender, RoutedEventArgs e)
        {
            if (!_curveLoaded || !CommitRowsToDraft())
            {
                return;
            }
            if (!TryReadSchedule(out var schedule))
            {
                ShowCurveStatus(L("Curve.Error.schedule-time"), true);
                return;
            }
            var set = new FanCurveProfileSet(_draftSelectedId, _draftProfiles.ToArray(), schedule);
            // The button is disabled during the call. Afterwards it follows _curveEditable again,
            // which may have changed meanwhile.
            FanCurveApplyButton.IsEnabled = false;
            try
            {
                var result = await _controller.SetProfilesAsync(set).ConfigureAwait(true);
                if (!result.Success)
                {
                    ShowCurveStatus(L("Curve.Error." + (result.ErrorCode ?? "io")), true);
                    return;
                }
                ApplyStatusToDraft(result.Status);
                ShowCurveStatus(L("Curve.Saved"), false);
                await RequestModeAsync(FanGameBoostMode.Custom).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowCurveStatus(DescribeServiceFailure(ex), true);
            }
            finally
            {
                FanCurveApplyButton.IsEnabled = _curveEditable;
            }
        }

        #endregion

        /// <summary>
        /// Set by the host to decide feature access. While it is null, CanUse answers false and the
        /// mode and editor controls stay disabled.
        /// </summary>
        public Func<SentinelFeature, bool>? FeatureAccessEvaluator { get; set; }

        /// <summary>
        /// Controls start disabled until a mode status arrives. The timer runs only between Loaded
        /// and Unloaded, and each tick, load or return to visibility refreshes the page while it is
        /// visible.
        /// </summary>
        public VentilateursPageControl()
        {
            InitializeComponent();
            SetModeButtonsEnabled(false);
            _liveRefreshTimer = new DispatcherTimer { Interval = LiveRefreshInterval };
            _liveRefreshTimer.Tick += async (_, _) =>
            {
                // Only poll while on screen.
                if (IsVisible)
                {
                    await RefreshAsync();
                }
            };
            Loaded += async (_, _) =>
            {
                if (IsVisible)
                {
                    await RefreshAsync();
                }
                _liveRefreshTimer.Start();
            };
            Unloaded += (_, _) => _liveRefreshTimer.Stop();
            IsVisibleChanged += async (_, _) =>
            {
                if (IsVisible)
                {
                    await RefreshAsync();
                }
            };
        }

        /// <summary>
        /// Refreshes the PawnIo state, the channels, the mode and, once, the profiles, in that
        /// order. A call returns at once while a refresh is already running or a mode change is in
        /// flight, so overlapping triggers never run two refreshes together.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (_refreshing || _modeChangeInFlight)
            {
                return;
            }
            _refreshing = true;
            try
            {
                RefreshPawnIoAvailability();
                await RefreshChannelsAsync().ConfigureAwait(true);
                await RefreshModeAsync().ConfigureAwait(true);
                await LoadProfilesOnceAsync().ConfigureAwait(true);
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void RefreshPawnIoAvailability()
        {
            // Skipped during an install so the install's own status messages stay on screen.
            if (_pawnIoInstalling)
            {
                return;
            }
            var check = _pawnIoAvailability.CheckAvailability();
            // The banner shows only for NotInstalled or IncompatibleVersion. When it shows, the
            // install button is re-enabled and any earlier install status is hidden.
            var required = check.Status is PawnIoAvailabilityStatus.NotInstalled or PawnIoAvailabilityStatus.IncompatibleVersion;
            PawnIoRequiredBanner.Visibility = required ? Visibility.Visible : Visibility.Collapsed;
            if (required)
            {
                PawnIoInstallButton.IsEnabled = true;
                PawnIoInstallStatusText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A second click during an install is ignored. The coordinator is built from a downloader,
        /// a signature verifier, a silent launcher and the same availability source, and its result
        /// text replaces the status line.
        /// </summary>
        private async void PawnIoInstall_Click(object sender, RoutedEventArgs eventArgs)
        {
            if (_pawnIoInstalling)
            {
                return;
            }
            _pawnIoInstalling = true;
            PawnIoInstallButton.IsEnabled = false;
            PawnIoInstallStatusText.Visibility = Visibility.Visible;
            PawnIoInstallStatusText.Text = LocalizationService.Current.Get("UI.VentilateursPageControl.PawnIo.Installing");
            try
            {
                var coordinator = new PawnIoOfficialInstallCoordinator(
                    new PawnIoHttpInstallerDownloader(),
                    new AuthenticodeSignatureVerifier(),
                    new PawnIoSilentInstallerLauncher(),
                    _pawnIoAvailability);
                var result = await coordinator.InstallAsync().ConfigureAwait(true);
                if (result.Success)
                {
                    PawnIoInstallStatusText.Text = LocalizationService.Current.Get("UI.VentilateursPageControl.PawnIo.InstallSuccessRescanning");
                    PawnIoRequiredBanner.Visibility = Visibility.Collapsed;
                    // The flag is cleared before the refresh because RefreshPawnIoAvailability
                    // returns early while it is set, and the rescan has to run.
                    _pawnIoInstalling = false;
                    await RefreshAsync().ConfigureAwait(true);
                }
                else
                {
                    // A failed install shows the result's reason and error and offers the button
                    // again.
                    PawnIoInstallStatusText.Text = $"{result.Reason} {result.Error}".Trim();
                    PawnIoInstallButton.IsEnabled = true;
                }
            }
            catch (Exception exception)
            {
                // An exception reuses the unreachable-service text with the innermost exception
                // message.
                PawnIoInstallStatusText.Text = LocalizationService.Current.Format("UI.VentilateursPageControl.Service.Sentinel.injoignable.0", exception.GetBaseException().Message);
                PawnIoInstallButton.IsEnabled = true;
            }
            finally
            {
                _pawnIoInstalling = false;
            }
        }

        private async void FanMode_Click(object sender, RoutedEventArgs eventArgs)
        {
            if (sender is not Button button)
            {
                return;
            }
            // Maps the clicked button's Name to a mode. Any other button gives null and nothing
            // happens.
            var modeValue = button.Name switch
            {
                nameof(FanModeThermiqueButton) => (FanGameBoostMode?)FanGameBoostMode.Thermal,
                nameof(FanModeAutomatiqueButton) => FanGameBoostMode.Auto,
                nameof(FanModeSilencieuxButton) => FanGameBoostMode.Silent,
                nameof(FanModeNormalButton) => FanGameBoostMode.Normal,
                nameof(FanModeHardButton) => FanGameBoostMode.Hard,
                nameof(FanModeExtremeButton) => FanGameBoostMode.Extreme,
                nameof(FanModePersonnaliseButton) => FanGameBoostMode.Custom,
                _ => null
            };
            if (modeValue is not { } requestedMode)
            {
                return;
            }
            await RequestModeAsync(requestedMode);
        }

        /// <summary>
        /// Refused without both FanControl and FanProfiles, and while a game session is reported
        /// active. During the request, _modeChangeInFlight keeps RefreshAsync from starting and
        /// makes an ongoing RefreshModeAsync drop its answer.
        /// </summary>
        private async Task RequestModeAsync(FanGameBoostMode requestedMode)
        {
            if (!CanUse(SentinelFeature.FanControl) || !CanUse(SentinelFeature.FanProfiles))
            {
                FanStatusText.Text = LocalizationService.Current.Get("UI.VentilateursPageControl.Controle.et.profils.ventilateurs.reserves.a.Sentinel.Pro");
                SetModeButtonsEnabled(false);
                return;
            }
            if (_gameSessionActive)
            {
                FanStatusText.Text = LocalizationService.Current.Get("UI.VentilateursPageControl.Reglages.manuels.desactives.le.Mode.Jeu.gere.deja.les.vent");
                return;
            }

            _modeChangeInFlight = true;
            SetModeButtonsEnabled(false);
            FanStatusText.Text = LocalizationService.Current.Format("UI.VentilateursPageControl.Application.du.mode.0", ModeLabel(requestedMode));
            try
            {
                var result = await _controller.SetModeAsync(requestedMode);
                if (!result.Success)
                {
                    FanStatusText.Text = $"{result.Reason} {result.Error}".Trim();
                    return;
                }
                // The highlight and text follow the accepted request directly, without waiting for
                // the next status poll. The channels are then refreshed so their speeds follow the
                // new mode.
                HighlightSelectedMode(requestedMode);
                FanStatusText.Text = LocalizationService.Current.Format("UI.VentilateursPageControl.Mode.actuel.0", ModeLabel(requestedMode));
                await RefreshChannelsAsync();
            }
            catch (Exception exception)
            {
                FanStatusText.Text = DescribeServiceFailure(exception, requestedMode);
            }
            finally
            {
                _modeChangeInFlight = false;
                // Buttons are re-enabled from the current access and game-session state, not from
                // their state before the request.
                SetModeButtonsEnabled(CanUse(SentinelFeature.FanControl) && CanUse(SentinelFeature.FanProfiles) && !_gameSessionActive);
            }
        }

        /// <summary>
        /// Explicit feedback for both failure shapes. A rejection names the mode -
        /// "the service refused" hides the fact Sentinel asks the service and the
        /// service declined; a vanished service is named, not mislabelled.
        /// </summary>
        private static string DescribeServiceFailure(Exception exception, FanGameBoostMode? requestedMode = null)
        {
            // NotInstalled gives the stopped-service text. Other unavailable failures name the
            // mode when one was requested. Any other exception shows its innermost message.
            var localization = LocalizationService.Current;
            if (exception is FanServiceUnavailableException unavailable)
            {
                if (unavailable.Failure == FanServiceFailure.NotInstalled)
                {
                    return localization.Get("UI.VentilateursPageControl.Service.arrete");
                }
                return requestedMode is { } mode
                    ? localization.Format("UI.VentilateursPageControl.Mode.non.confirme.0", ModeLabel(mode))
                    : localization.Get("UI.VentilateursPageControl.Service.ne.repond.pas");
            }
            return localization.Format("UI.VentilateursPageControl.Service.Sentinel.injoignable.0", exception.GetBaseException().Message);
        }

        /// <summary>
        /// Updates the channel list in place when it can: rows are rebuilt only if their number
        /// differs from the channel count or a row lacks the expected layout. Otherwise each row is
        /// reused by position, and only values that changed are set.
        /// </summary>
        private async Task RefreshChannelsAsync()
        {
            try
            {
                var channels = await _controller.GetChannelsAsync();
                // A successful read resets the failure streak.
                _channelsFailureCount = 0;
                if (!string.Equals(FanChannelsSummaryText.Text, channels.Reason, StringComparison.Ordinal))
                {
                    FanChannelsSummaryText.Text = channels.Reason;
                }

                var rebuild = FanChannelsListPanel.Children.Count != channels.Channels.Count
                    || FanChannelsListPanel.Children.OfType<UIElement>().Any(child => !IsExpectedFanRow(child));
                // After clearing, the loop below creates every row fresh.
                if (rebuild)
                {
                    FanChannelsListPanel.Children.Clear();
                }
                var index = 0;

                foreach (var channel in channels.Channels)
                {
                    var tagText = GetChannelTagText(channel);
                    var tagColor = GetChannelTagColor(channel);
                    var friendlyName = GetFriendlyChannelLabel(channel);
                    var fanNumber = GetFriendlyFanNumber(channel);
                    // RPM is formatted through a localized template, or replaced by a localized
                    // unavailable text when the service reports none.
                    var rpmText = channel.CurrentRpm.HasValue ? LocalizationService.Current.Format("UI.VentilateursPageControl.0.0.RPM", channel.CurrentRpm.Value) : LocalizationService.Current.Get("UI.VentilateursPageControl.RPM.indisponible");
                    var stateText = GetFriendlyChannelState(channel);
                    var detailsText = friendlyName + " - " + rpmText;
                    // A user name that differs from the hardware name gets the hardware name in
                    // brackets, so the original channel stays identifiable.
                    if (!string.IsNullOrWhiteSpace(channel.CustomName) && !string.Equals(channel.CustomName, channel.Name, StringComparison.Ordinal))
                    {
                        detailsText += " (" + channel.Name + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(stateText))
                    {
                        detailsText += " - " + stateText;
                    }

                    // A dash is shown when the channel name has no recognizable fan number.
                    var shownFanNumber = string.IsNullOrWhiteSpace(fanNumber) ? "-" : fanNumber;
                    // The edit button is offered for every channel except GPU fans.
                    var editable = !IsGpu(channel);

                    Grid row;
                    TextBlock fanNumberText;
                    Border tag;
                    TextBlock tagLabel;
                    TextBlock details;
                    Button editButton;
                    if (rebuild)
                    {
                        row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                        // Columns: a fixed 26 pixels for the fan number, auto for the tag, the
                        // rest for details, auto for the edit button. IsExpectedFanRow checks this
                        // same child order.
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        fanNumberText = new TextBlock
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(139, 144, 160)),
                            FontSize = 11.5,
                            FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextAlignment = TextAlignment.Right,
                            Margin = new Thickness(0, 0, 8, 0)
                        };

                        tagLabel = new TextBlock
                        {
                            Foreground = Brushes.White,
                            FontSize = 10.5,
                            FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextAlignment = TextAlignment.Center
                        };

                        tag = new Border
                        {
                            Width = 56,
                            Height = 20,
                            CornerRadius = new CornerRadius(10),
                            Background = new SolidColorBrush(tagColor),
                            Child = tagLabel,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 10, 0)
                        };

                        details = new TextBlock
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(200, 203, 213)),
                            FontSize = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        };

                        editButton = new Button
                        {
                            Content = LocalizationService.Current.Get("UI.VentilateursPageControl.Mapping.Edit"),
                            FontSize = 11,
                            Padding = new Thickness(10, 4, 10, 4),
                            Margin = new Thickness(10, 0, 0, 0),
                            Foreground = new SolidColorBrush(Color.FromRgb(200, 203, 213)),
                            Background = new SolidColorBrush(Color.FromRgb(21, 22, 28)),
                            BorderBrush = new SolidColorBrush(Color.FromRgb(48, 50, 61)),
                            BorderThickness = new Thickness(1),
                            Cursor = Cursors.Hand,
                            Style = TryFindResource("FanActionButtonStyle") as Style
                        };
                        editButton.Click += FanChannelEdit_Click;

                        Grid.SetColumn(fanNumberText, 0);
                        Grid.SetColumn(tag, 1);
                        Grid.SetColumn(details, 2);
                        Grid.SetColumn(editButton, 3);
                        row.Children.Add(fanNumberText);
                        row.Children.Add(tag);
                        row.Children.Add(details);
                        row.Children.Add(editButton);
                        FanChannelsListPanel.Children.Add(row);
                    }
                    else
                    {
                        // Reused rows are read by child position, relying on the layout that
                        // IsExpectedFanRow confirmed.
                        row = (Grid)FanChannelsListPanel.Children[index];
                        fanNumberText = (TextBlock)row.Children[0];
                        tag = (Border)row.Children[1];
                        tagLabel = (TextBlock)tag.Child;
                        details = (TextBlock)row.Children[2];
                        editButton = (Button)row.Children[3];
                    }
                    // Each value is set only when it differs, so an unchanged row gets no property
                    // changes.
                    if (!string.Equals(fanNumberText.Text, shownFanNumber, StringComparison.Ordinal))
                    {
                        fanNumberText.Text = shownFanNumber;
                    }
                    if (!string.Equals(tagLabel.Text, tagText, StringComparison.Ordinal))
                    {
                        tagLabel.Text = tagText;
                    }
                    // The brush is compared by color, and a background that is missing or not a
                    // solid brush is replaced.
                    if (tag.Background is not SolidColorBrush currentTagBrush || currentTagBrush.Color != tagColor)
                    {
                        tag.Background = new SolidColorBrush(tagColor);
                    }
                    if (!string.Equals(details.Text, detailsText, StringComparison.Ordinal))
                    {
                        details.Text = detailsText;
                    }
                    editButton.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
                    // The channel rides on the button's Tag, refreshed on every poll, so the
                    // shared click handler knows which channel to edit.
                    editButton.Tag = channel;
                    index++;
                }
            }
            catch (Exception ex)
            {
                // Counts consecutive failures. A NotInstalled service is shown at once and its
                // rows are cleared. Other unavailable failures stay hidden until the third in a
                // row, and any other exception is shown immediately.
                _channelsFailureCount++;
                var absent = ex is FanServiceUnavailableException unavailable && unavailable.Failure == FanServiceFailure.NotInstalled;
                if (!absent && ex is FanServiceUnavailableException && _channelsFailureCount < FailuresBeforeShowingNotResponding)
                {
                    return; // See RefreshModeAsync: transient, keep the last state.
                }
                if (absent)
                {
                    FanChannelsListPanel.Children.Clear();
                }
                var message = DescribeServiceFailure(ex);
                if (!string.Equals(FanChannelsSummaryText.Text, message, StringComparison.Ordinal))
                {
                    FanChannelsSummaryText.Text = message;
                }
            }
        }

        /// <summary>
        /// Matches exactly the four-child layout built in RefreshChannelsAsync.
        /// </summary>
        private bool IsExpectedFanRow(UIElement element)
            => element is Grid grid
               && grid.Children.Count == 4
               && grid.Children[0] is TextBlock
               && grid.Children[1] is Border { Child: TextBlock }
               && grid.Children[2] is TextBlock
               && grid.Children[3] is Button;

        /// <summary>
        /// Opens the mapping dialog with the channel's saved user name and role override, if any.
        /// ShowDialog blocks until the dialog closes.
        /// </summary>
        private async void FanChannelEdit_Click(object sender, RoutedEventArgs eventArgs)
        {
            if (sender is not Button button || button.Tag is not FanChannelInfo channel)
            {
                return;
            }
            var existingMappings = _fanUserMappingStore.LoadAll();
            existingMappings.TryGetValue(channel.ChannelId, out var existing);
            var dialog = new FanChannelMappingDialog(
                channel.ChannelId,
                channel.Name,
                existing?.CustomName,
                channel.Kind,
                existing?.RoleOverride,
                _fanUserMappingStore)
            {
                Owner = Window.GetWindow(this)
            };
            var dialogResult = dialog.ShowDialog();
            // The list is refreshed only when the dialog returns true and reports a change; a null
            // result counts as false.
            if (dialogResult.GetValueOrDefault() && dialog.MappingChanged)
            {
                await RefreshChannelsAsync();
            }
        }

        /// <summary>
        /// Checked in a fixed order: Pump, Cpu, Gpu, MotherboardCase, Unused; any other kind shows
        /// N/A. GetChannelTagColor follows the same order, so text and color stay paired.
        /// </summary>
        private static string GetChannelTagText(FanChannelInfo channel)
        {
            if (channel.Kind == FanChannelKind.Pump)
            {
                return "PUMP";
            }
            if (channel.Kind == FanChannelKind.Cpu)
            {
                return "CPU";
            }
            if (IsGpu(channel))
            {
                return "GPU";
            }
            if (IsMotherboardCase(channel))
            {
                return LocalizationService.Current.Get("UI.VentilateursPageControl.CM.MB");
            }
            if (channel.Kind == FanChannelKind.Unused)
            {
                return "OFF";
            }
            return "N/A";
        }

        /// <summary>
        /// The closing red is the color of every kind not listed, the same kinds that get the N/A
        /// tag.
        /// </summary>
        private static Color GetChannelTagColor(FanChannelInfo channel)
        {
            if (channel.Kind == FanChannelKind.Pump)
            {
                return Color.FromRgb(0, 200, 255);
            }
            if (channel.Kind == FanChannelKind.Cpu)
            {
                return Color.FromRgb(46, 125, 255);
            }
            if (IsGpu(channel))
            {
                return Color.FromRgb(44, 182, 75);
            }
            if (IsMotherboardCase(channel))
            {
                return Color.FromRgb(240, 138, 36);
            }
            if (channel.Kind == FanChannelKind.Unused)
            {
                return Color.FromRgb(90, 93, 107);
            }
            return Color.FromRgb(217, 58, 58);
        }

        /// <summary>
        /// A user name wins. CPU and pump channels show the processor name, GPU channels a
        /// shortened card name, motherboard case fans a localized label, and all others the
        /// normalized hardware name.
        /// </summary>
        private string GetFriendlyChannelLabel(FanChannelInfo channel)
        {
            if (!string.IsNullOrWhiteSpace(channel.CustomName))
            {
                return channel.CustomName;
            }
            if (IsCpuOrPump(channel))
            {
                return GetCpuDisplayName();
            }
            if (IsGpu(channel))
            {
                return GetGpuDisplayName(channel.Name);
            }
            if (IsMotherboardCase(channel))
            {
                return LocalizationService.Current.Get("UI.VentilateursPageControl.Carte.mere");
            }
            return GetGenericHardwareChannelLabel(channel.Name);
        }

        /// <summary>
        /// A blank name gives the localized unknown text.
        /// </summary>
        private static string GetGenericHardwareChannelLabel(string? name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                return NormalizeSpaces(name);
            }
            return LocalizationService.Current.Get("UI.MainWindow.Inconnue");
        }

        /// <summary>
        /// Reads the name of processor 0 from the registry at most once per control. The result, or
        /// CPU when it cannot be read, is cached, so the two-second refresh never reads the
        /// registry again.
        /// </summary>
        private string GetCpuDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(_cachedCpuDisplayName))
            {
                return _cachedCpuDisplayName;
            }
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                var value = key?.GetValue("ProcessorNameString") as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _cachedCpuDisplayName = NormalizeSpaces(value);
                    return _cachedCpuDisplayName;
                }
            }
            catch
            {
                // Ignore registry read error.
            }
            _cachedCpuDisplayName = "CPU";
            return _cachedCpuDisplayName;
        }

        /// <summary>
        /// Cuts the name before the localized GPU fan marker, or failing that the plain fan marker,
        /// and keeps the trimmed text before it. The index must be above 0, so a name that starts
        /// with a marker is not cut to nothing and is only normalized.
        /// </summary>
        private static string GetGpuDisplayName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "GPU";
            }
            var fanIndex = name.IndexOf(LocalizationService.Current.Get("UI.VentilateursPageControl.GPU.Fan"), StringComparison.OrdinalIgnoreCase);
            if (fanIndex > 0)
            {
                return name.Substring(0, fanIndex).Trim();
            }
            fanIndex = name.IndexOf(LocalizationService.Current.Get("UI.VentilateursPageControl.Fan"), StringComparison.OrdinalIgnoreCase);
            if (fanIndex > 0)
            {
                return name.Substring(0, fanIndex).Trim();
            }
            return NormalizeSpaces(name);
        }

        /// <summary>
        /// Tries two localized prefixes in order. ExtractNumberAfter gives null when a prefix has
        /// no digits after it, so the second prefix is also tried then; with no match the result is
        /// empty.
        /// </summary>
        private static string GetFriendlyFanNumber(FanChannelInfo channel)
        {
            var source = channel.Name ?? string.Empty;
            var value = ExtractNumberAfter(source, LocalizationService.Current.Get("UI.VentilateursPageControl.Fan.1104"))
                ?? ExtractNumberAfter(source, LocalizationService.Current.Get("UI.VentilateursPageControl.GPU.Fan.1105"));
            return value ?? string.Empty;
        }

        /// <summary>
        /// Pump, Unknown and Unused have fixed texts. Otherwise a reported duty shows as a percent
        /// such as 45.5%, and without one the localized Auto.BIOS text is shown.
        /// </summary>
        private static string GetFriendlyChannelState(FanChannelInfo channel)
        {
            if (channel.Kind == FanChannelKind.Pump)
            {
                return LocalizationService.Current.Get("UI.VentilateursPageControl.Vitesse.non.pilotable");
            }
            if (channel.Kind == FanChannelKind.Unknown)
            {
                return "N/A";
            }
            if (channel.Kind == FanChannelKind.Unused)
            {
                return LocalizationService.Current.Get("UI.VentilateursPageControl.Mapping.RoleUnused");
            }
            if (channel.CurrentPercent.HasValue)
            {
                return $"{channel.CurrentPercent.Value:0.#}%";
            }
            return LocalizationService.Current.Get("UI.VentilateursPageControl.Auto.BIOS");
        }

        private static bool IsCpuOrPump(FanChannelInfo channel)
            => channel.Kind is FanChannelKind.Cpu or FanChannelKind.Pump;

        private static bool IsGpu(FanChannelInfo channel)
            => channel.Kind == FanChannelKind.Gpu;

        private static bool IsMotherboardCase(FanChannelInfo channel)
            => channel.Kind == FanChannelKind.MotherboardCase;

        /// <summary>
        /// Finds the needle ignoring case, skips plain spaces after it and returns the run of
        /// digits that follows. With the needle "Fan", "Chassis Fan  3" gives "3", while "Fan A"
        /// gives null because no digit follows.
        /// </summary>
        private static string? ExtractNumberAfter(string source, string needle)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return null;
            }
            var start = source.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }
            start += needle.Length;
            while (start < source.Length && source[start] == ' ')
            {
                start++;
            }
            var end = start;
            while (end < source.Length && char.IsDigit(source[end]))
            {
                end++;
            }
            if (end <= start)
            {
                return null;
            }
            return source.Substring(start, end - start);
        }

        /// <summary>
        /// Trims and collapses every run of whitespace, tabs and line breaks included, to one
        /// space, so "  AB\t\tCD  E " becomes "AB CD E". Blank input gives an empty string.
        /// </summary>
        private static string NormalizeSpaces(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            var trimmed = value.Trim();
            var builder = new System.Text.StringBuilder(trimmed.Length);
            var previousWasWhitespace = false;
            foreach (var c in trimmed)
            {
                var isWhitespace = char.IsWhiteSpace(c);
                if (isWhitespace)
                {
                    if (!previousWasWhitespace)
                    {
                        builder.Append(' ');
                    }
                }
                else
                {
                    builder.Append(c);
                }
                previousWasWhitespace = isWhitespace;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Applies the service's mode status: the game-session flag, the highlighted mode, button
        /// enabling and the status line. The status line has three forms: missing access, active
        /// game session and the plain current mode.
        /// </summary>
        private async Task RefreshModeAsync()
        {
            try
            {
                var status = await _controller.GetModeAsync();
                // A request arrived while this query was in flight: its answer is older
                // than the selection just applied and must not paint the old mode back.
                if (_modeChangeInFlight)
                {
                    return;
                }
                // Uses its own streak counter, reset on a successful read and kept apart from the
                // channel list's counter.
                _modeFailureCount = 0;
                _gameSessionActive = status.GameSessionActive;
                var enabled = CanUse(SentinelFeature.FanControl) && CanUse(SentinelFeature.FanProfiles);
                HighlightSelectedMode(status.PreferredMode);
                SetModeButtonsEnabled(enabled && !status.GameSessionActive);
                // The mode panel is dimmed only when access is missing, not when a game session
                // disables the buttons.
                FanModeButtonsPanel.Opacity = enabled ? 1.0 : 0.55;
                FanStatusText.Text = !enabled
                    ? LocalizationService.Current.Get("UI.VentilateursPageControl.Telemetrie.disponible.en.Free.Controle.et.profils.ventilat")
                    : status.GameSessionActive
                        ? LocalizationService.Current.Format("UI.VentilateursPageControl.Mode.Jeu.actif.Sentinel.gere.automatiquement.les.ventilate", ModeLabel(status.PreferredMode))
                        : LocalizationService.Current.Format("UI.VentilateursPageControl.Mode.actuel.0", ModeLabel(status.PreferredMode));
            }
            catch (Exception exception)
            {
                if (_modeChangeInFlight)
                {
                    // The selection is permanent: its own result decides the display. A
                    // timed-out status read is not evidence the change event was lost.
                    return;
                }
                // The threshold works as in RefreshChannelsAsync: NotInstalled and non-service
                // exceptions show at once, other unavailable failures only from the third in a
                // row.
                _modeFailureCount++;
                var absent = exception is FanServiceUnavailableException unavailable && unavailable.Failure == FanServiceFailure.NotInstalled;
                if (!absent && exception is FanServiceUnavailableException && _modeFailureCount < FailuresBeforeShowingNotResponding)
                {
                    // Transient: a status probe timed out or the worker is momentarily
                    // away (under CPU load a single probe can exceed its short deadline).
                    // Keep the last known state; the periodic refresh retries.
                    return;
                }
                if (absent)
                {
                    // Only a missing service disables the buttons. Transient failures past the
                    // threshold show the message and keep the last enable state.
                    SetModeButtonsEnabled(false);
                }
                FanStatusText.Text = DescribeServiceFailure(exception);
            }
        }

        /// <summary>
        /// ClearValue removes the local brushes, so unselected buttons show their style again.
        /// </summary>
        private void HighlightSelectedMode(FanGameBoostMode mode)
        {
            foreach (var (button, candidate) in new[]
                     {
                         (FanModeThermiqueButton, FanGameBoostMode.Thermal),
                         (FanModeAutomatiqueButton, FanGameBoostMode.Auto),
                         (FanModeSilencieuxButton, FanGameBoostMode.Silent),
                         (FanModeNormalButton, FanGameBoostMode.Normal),
                         (FanModeHardButton, FanGameBoostMode.Hard),
                         (FanModeExtremeButton, FanGameBoostMode.Extreme),
                         (FanModePersonnaliseButton, FanGameBoostMode.Custom)
                     })
            {
                if (candidate == mode)
                {
                    button.Background = new SolidColorBrush(Color.FromRgb(39, 21, 34));
                    button.Foreground = Brushes.White;
                    button.BorderBrush = new SolidColorBrush(Color.FromRgb(106, 41, 65));
                }
                else
                {
                    button.ClearValue(Control.BackgroundProperty);
                    button.ClearValue(Control.ForegroundProperty);
                    button.ClearValue(Control.BorderBrushProperty);
                }
            }
        }

        /// <summary>
        /// A null evaluator means no feature is available.
        /// </summary>
        private bool CanUse(SentinelFeature feature)
        {
            return FeatureAccessEvaluator?.Invoke(feature) ?? false;
        }

        /// <summary>
        /// The curve editor, and through it the profile controls, follow the mode buttons, so loss
        /// of access or an active game session also locks editing.
        /// </summary>
        private void SetModeButtonsEnabled(bool enabled)
        {
            foreach (var button in new[]
                     {
                         FanModeThermiqueButton,
                         FanModeAutomatiqueButton,
                         FanModeSilencieuxButton,
                         FanModeNormalButton,
                         FanModeHardButton,
                         FanModeExtremeButton,
                         FanModePersonnaliseButton
                     })
            {
                button.IsEnabled = enabled;
            }
            SetCurveEditorEnabled(enabled);
        }

        /// <summary>
        /// Poll period of the live refresh timer.
        /// </summary>
        private static readonly TimeSpan LiveRefreshInterval = TimeSpan.FromSeconds(2);
        private readonly DispatcherTimer _liveRefreshTimer;
        /// <summary>
        /// Blocks RefreshAsync from running again while one call is in progress.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Last game-session flag reported by the service. Mode requests are refused while it is
        /// set.
        /// </summary>
        private bool _gameSessionActive;
        private bool _pawnIoInstalling;
        /// <summary>
        /// True for the whole duration of a mode request.
        /// </summary>
        private bool _modeChangeInFlight;
        /// <summary>
        /// Consecutive failure counts, one for channels and one for mode, compared with
        /// FailuresBeforeShowingNotResponding.
        /// </summary>
        private int _channelsFailureCount;
        private int _modeFailureCount;
        private const int FailuresBeforeShowingNotResponding = 3;
        /// <summary>
        /// Processor name cached by GetCpuDisplayName, or CPU once the registry read has failed.
        /// </summary>
        private string? _cachedCpuDisplayName;
    }
}
