/*
 * Keeps one color as hue, saturation and value fields and lets the user change it by dragging on
 * the saturation/value square or the hue strip, by typing hex or RGB, or by clicking a preset
 * swatch. Every route converts its input to a WPF Color and ends in UpdateUiFromColor, which
 * refreshes the text boxes, preview, hue backdrop and thumbs and, when asked, reports the hex
 * string to the live callback. The _isUpdating flag stops the text boxes' change events from
 * feeding back while that refresh runs. Cancel sends the starting color back through the callback,
 * and OK leaves the result in SelectedColorHex.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LandaLor.Views
{
    public partial class ColorPickerDialog : Window
    {
        /// <summary>
        /// Set on mouse-down and cleared on mouse-up, so mouse moves change the color only while a
        /// drag that began on that control is under way.
        /// </summary>
        private bool _isDraggingSv = false;
        private bool _isDraggingHue = false;

        /// <summary>
        /// While true, the text-change handlers and SetColorFromHex return at once; starting true
        /// also keeps them quiet during InitializeComponent.
        /// </summary>
        private bool _isUpdating = true; // Prevent recursive property changes

        // HSV internal states: H [0..360), S [0..1], V [0..1]
        private double _hue = 0.0;
        /// <summary>
        /// Saturation maps to the horizontal position on the square and value to the inverted
        /// vertical position, so white (0, 1) sits at the top-left corner.
        /// </summary>
        private double _saturation = 0.0;
        private double _value = 1.0;

        /// <summary>
        /// Always in "#RRGGBB" form, falling back to white when the given text is empty or
        /// unreadable; Cancel resends it to undo live previews.
        /// </summary>
        private readonly string _initialHex;
        /// <summary>
        /// Receives "#RRGGBB" after each user change; any exception it throws is swallowed so the
        /// dialog keeps working.
        /// </summary>
        private readonly Action<string>? _onLiveColorChanged;
        private readonly FrameworkElement? _anchorElement;

        /// <summary>
        /// Always six hex digits with no alpha, because it is rebuilt from the color's R, G and B
        /// bytes.
        /// </summary>
        public string SelectedColorHex { get; private set; } = "#FFFFFF";

        public ColorPickerDialog(string? initialHex = null, Action<string>? onLiveColorChanged = null, FrameworkElement? anchorElement = null)
        {
            _initialHex = NormalizeHex(initialHex) ?? "#FFFFFF";
            _onLiveColorChanged = onLiveColorChanged;
            _anchorElement = anchorElement;

            _isUpdating = true;
            InitializeComponent();
            _isUpdating = false;

            // Each swatch button's click routes through SetColorFromHex, which needs _isUpdating
            // to be false, so this runs after the flag is cleared.
            BuildPresetSwatches();
            Loaded += OnDialogLoaded;

            // Initial conversion from string to HSV
            SetColorFromHex(_initialHex, notifyLive: false);
        }

        /// <summary>
        /// Thumb placement and window placement need measured sizes, which are zero when the
        /// constructor runs, so both wait for Loaded.
        /// </summary>
        private void OnDialogLoaded(object? sender, RoutedEventArgs e)
        {
            UpdateThumbPositions();
            PositionNearAnchor();
        }

        /// <summary>
        /// Prefers a spot right of the anchor, flips to its left if that runs off the work area,
        /// and drops below it if both sides fail; without a visible anchor the dialog is centered
        /// on the owner or the work area, and any error leaves the window where it is.
        /// </summary>
        private void PositionNearAnchor()
        {
            try
            {
                var workArea = SystemParameters.WorkArea;

                double dialogW = ActualWidth > 10 ? ActualWidth : Width;
                // 420 is a fallback height for when the window has not yet been measured.
                double dialogH = ActualHeight > 10 ? ActualHeight : 420;

                if (_anchorElement != null && _anchorElement.IsVisible)
                {
                    // Convert the anchor's screen position from device pixels to device-independent units
                    Point p = _anchorElement.PointToScreen(new Point(0, 0));
                    var source = PresentationSource.FromVisual(_anchorElement);
                    // Screen points are in device pixels; dividing by the device scale gives units
                    // comparable to the work area, so at 150% scaling a pixel X of 300 becomes
                    // 200.
                    double scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                    double scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

                    double anchorX = p.X / scaleX;
                    double anchorY = p.Y / scaleY;
                    double anchorRight = anchorX + _anchorElement.ActualWidth;
                    double anchorBottom = anchorY + _anchorElement.ActualHeight;

                    // To the right of the anchor
                    double left = anchorRight + 8;
                    // The dialog's top starts 40 units above the anchor's top and is clamped to
                    // the work area below.
                    double top = anchorY - 40;

                    if (left + dialogW > workArea.Right - 8)
                    {
                        // Move to the left side
                        left = anchorX - dialogW - 8;
                    }
                    if (left < workArea.Left + 8)
                    {
                        // Below the anchor, the left edge follows the anchor's left but stays 8
                        // units inside the work area; the Max keeps the upper bound from dropping
                        // under the lower one when the dialog is wider than the work area.
                        left = Math.Clamp(anchorX, workArea.Left + 8, Math.Max(workArea.Left + 8, workArea.Right - dialogW - 8));
                        top = anchorBottom + 6;
                    }

                    if (top + dialogH > workArea.Bottom - 8)
                    {
                        top = workArea.Bottom - dialogH - 8;
                    }
                    if (top < workArea.Top + 8)
                    {
                        top = workArea.Top + 8;
                    }

                    Left = left;
                    Top = top;
                    return;
                }

                if (Owner != null)
                {
                    Left = Owner.Left + (Owner.ActualWidth - dialogW) / 2;
                    Top = Owner.Top + (Owner.ActualHeight - dialogH) / 2;
                }
                else
                {
                    Left = workArea.Left + (workArea.Width - dialogW) / 2;
                    Top = workArea.Top + (workArea.Height - dialogH) / 2;
                }
            }
            catch { }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The window has no system title bar, so dragging the header is the only way to
                // move it.
                try { DragMove(); } catch { }
            }
        }


        private void BuildPresetSwatches()
        {
            PresetSwatchesWrapPanel.Children.Clear();
            string[] presetColors = new string[]
            {
                // White series, greys, blacks
                "#FFFFFF", "#F8FAFC", "#CBD5E1", "#64748B", "#1E293B", "#0F172A",
                // Highlighters and Gold
                "#FEF08A", "#F59E0B", "#EA580C",
                // Pinks and Reds
                "#F472B6", "#EC4899", "#E11D48",
                // Purples and Magenta
                "#C4B5FD", "#8B5CF6", "#7C3AED",
                // Blues and Cyans
                "#38BDF8", "#06B6D4",
                // Greens
                "#10B981"
            };

            foreach (string hex in presetColors)
            {
                var btn = new Button
                {
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(3),
                    Padding = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Tag = hex,
                    ToolTip = hex
                };

                try
                {
                    // Tag keeps the hex text that the click handler passes back to
                    // SetColorFromHex.
                    var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                    btn.Background = brush;
                    btn.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0));
                    btn.BorderThickness = new Thickness(1);
                }
                catch { }

                // Round the swatch's border into a circle
                var style = new Style(typeof(Border));
                // A radius of half the 24-unit button size turns the button's border into a
                // circle.
                style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(12)));
                btn.Resources.Add(typeof(Border), style);

                btn.Click += (s, e) =>
                {
                    if (s is Button b && b.Tag is string hexColor)
                    {
                        SetColorFromHex(hexColor, notifyLive: true);
                    }
                };

                PresetSwatchesWrapPanel.Children.Add(btn);
            }
        }

        private void SvCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingSv = true;
            // Capturing the mouse keeps move and up events coming while the pointer is outside the
            // square, where the position is clamped to its edge.
            SvCanvasHost.CaptureMouse();
            ApplySvFromPoint(e.GetPosition(SvCanvasHost));
        }

        private void SvCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingSv) return;
            ApplySvFromPoint(e.GetPosition(SvCanvasHost));
        }

        private void SvCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingSv) return;
            _isDraggingSv = false;
            SvCanvasHost.ReleaseMouseCapture();
        }

        private void ApplySvFromPoint(Point pt)
        {
            double w = SvCanvasHost.ActualWidth;
            double h = SvCanvasHost.ActualHeight;
            if (w <= 0 || h <= 0) return;

            // For a 296-by-180 square, a point at (74, 45) gives saturation 0.25 and value 0.75.
            _saturation = Math.Clamp(pt.X / w, 0.0, 1.0);
            _value = Math.Clamp(1.0 - (pt.Y / h), 0.0, 1.0);

            ApplyFromHsv(notifyLive: true);
        }

        private void HueTrack_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingHue = true;
            HueTrackHost.CaptureMouse();
            ApplyHueFromPoint(e.GetPosition(HueTrackHost));
        }

        private void HueTrack_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingHue) return;
            ApplyHueFromPoint(e.GetPosition(HueTrackHost));
        }

        private void HueTrack_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDraggingHue) return;
            _isDraggingHue = false;
            HueTrackHost.ReleaseMouseCapture();
        }

        private void ApplyHueFromPoint(Point pt)
        {
            double w = HueTrackHost.ActualWidth;
            if (w <= 0) return;

            // The right end would give exactly 360, which is capped just below to keep hue within
            // [0, 360).
            _hue = Math.Clamp(pt.X / w, 0.0, 1.0) * 360.0;
            if (_hue >= 360) _hue = 359.99;

            ApplyFromHsv(notifyLive: true);
        }

        private void ApplyFromHsv(bool notifyLive)
        {
            Color col = HsvToColor(_hue, _saturation, _value);
            // Hue, saturation and value are already current here, so they are not recomputed from
            // the rounded RGB, which would lose precision and could reset the hue.
            UpdateUiFromColor(col, updateHsv: false, notifyLive: notifyLive);
        }

        /// <summary>
        /// Unreadable text is ignored and leaves the current color unchanged.
        /// </summary>
        private void SetColorFromHex(string hex, bool notifyLive)
        {
            if (_isUpdating) return;
            try
            {
                Color col = (Color)ColorConverter.ConvertFromString(hex);
                UpdateUiFromColor(col, updateHsv: true, notifyLive: notifyLive);
            }
            catch { }
        }

        /// <summary>
        /// Setting the text boxes raises their TextChanged events, which return early because
        /// _isUpdating is true during this block; the finally clears it even if a step throws, and
        /// the callback runs only after it is cleared.
        /// </summary>
        private void UpdateUiFromColor(Color c, bool updateHsv, bool notifyLive)
        {
            _isUpdating = true;
            try
            {
                if (updateHsv)
                {
                    RgbToHsv(c, out double h, out double s, out double v);
                    // Preserve hue if current saturation is extremely low (grays/blacks)
                    if (s > 0.001) _hue = h;
                    // Grays and black carry no hue, so skipping the hue keeps the strip and square
                    // base where the user left them.
                    _saturation = s;
                    _value = v;
                }

                // Update Textboxes
                SelectedColorHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";

                // A box with keyboard focus is left alone so the text being typed is not replaced
                // while the user types it.
                if (TxtHex != null && !TxtHex.IsKeyboardFocused)
                {
                    TxtHex.Text = SelectedColorHex;
                }
                if (TxtR != null && !TxtR.IsKeyboardFocused) TxtR.Text = c.R.ToString();
                if (TxtG != null && !TxtG.IsKeyboardFocused) TxtG.Text = c.G.ToString();
                if (TxtB != null && !TxtB.IsKeyboardFocused) TxtB.Text = c.B.ToString();

                // Update preview border color
                if (ColorPreviewBorder != null)
                {
                    ColorPreviewBorder.Background = new SolidColorBrush(c);
                }

                // Update saturation-value background color (set pure hue color at 1.0, 1.0)
                if (SvBaseHueRect != null)
                {
                    // The square's backdrop is the pure hue; the white-to-clear and clear-to-black
                    // gradient layers over it produce the saturation and value blend.
                    Color hueBase = HsvToColor(_hue, 1.0, 1.0);
                    SvBaseHueRect.Fill = new SolidColorBrush(hueBase);
                }

                UpdateThumbPositions();
            }
            finally
            {
                _isUpdating = false;
            }

            if (notifyLive)
            {
                try
                {
                    _onLiveColorChanged?.Invoke(SelectedColorHex);
                }
                catch { }
            }
        }

        private void UpdateThumbPositions()
        {
            // S-V Thumb
            if (SvCanvasHost != null && SvThumb != null && SvCanvasHost.ActualWidth > 0 && SvCanvasHost.ActualHeight > 0)
            {
                // The thumb is centered on the point and may hang half outside the square, where
                // the host's clipping hides it.
                double svX = Math.Clamp(_saturation, 0.0, 1.0) * SvCanvasHost.ActualWidth;
                double svY = (1.0 - Math.Clamp(_value, 0.0, 1.0)) * SvCanvasHost.ActualHeight;

                Canvas.SetLeft(SvThumb, svX - SvThumb.Width / 2.0);
                Canvas.SetTop(SvThumb, svY - SvThumb.Height / 2.0);
            }

            // Hue thumb
            if (HueTrackHost != null && HueThumb != null && HueTrackHost.ActualWidth > 0)
            {
                double nHue = Math.Clamp(_hue / 360.0, 0.0, 1.0);
                double hueX = nHue * HueTrackHost.ActualWidth;

                // Clamp horizontal within bounds
                double clampedHueX = Math.Clamp(hueX - HueThumb.Width / 2.0, 0.0, Math.Max(0, HueTrackHost.ActualWidth - HueThumb.Width));
                Canvas.SetLeft(HueThumb, clampedHueX);
            }
        }

        private void TxtHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            // Partial input such as "#12" normalizes to null and is ignored until a full value is
            // typed.
            string? norm = NormalizeHex(TxtHex.Text);
            if (norm != null)
            {
                try
                {
                    Color c = (Color)ColorConverter.ConvertFromString(norm);
                    UpdateUiFromColor(c, updateHsv: true, notifyLive: true);
                }
                catch { }
            }
        }

        private void TxtRgb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            if (TxtR == null || TxtG == null || TxtB == null) return;
            // All three boxes must hold whole numbers before anything changes; out-of-range
            // numbers are clamped, so "300" becomes 255 without the box being rewritten while
            // focused.
            if (!int.TryParse(TxtR.Text.Trim(), out int r)) return;
            if (!int.TryParse(TxtG.Text.Trim(), out int g)) return;
            if (!int.TryParse(TxtB.Text.Trim(), out int b)) return;

            Color c = Color.FromRgb(
                (byte)Math.Clamp(r, 0, 255),
                (byte)Math.Clamp(g, 0, 255),
                (byte)Math.Clamp(b, 0, 255));
            UpdateUiFromColor(c, updateHsv: true, notifyLive: true);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // The chosen color is already in SelectedColorHex, and no further callback is sent.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sent before closing so the live preview reverts to the color the dialog opened
                // with.
                _onLiveColorChanged?.Invoke(_initialHex);
            }
            catch { }
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Adds a missing "#" and accepts only six or eight hex digits; eight are read as alpha
        /// plus RGB and the alpha is dropped, so "80FF0000" yields "#FF0000", while "#FFF" or bad
        /// digits yield null.
        /// </summary>
        private static string? NormalizeHex(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string value = raw.Trim();
            if (!value.StartsWith("#")) value = "#" + value;
            if (value.Length == 7 || value.Length == 9)
            {
                try
                {
                    Color c = (Color)ColorConverter.ConvertFromString(value);
                    return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                }
                catch { }
            }
            return null;
        }

        private static Color HsvToColor(double h, double s, double v)
        {
            // Wraps any hue, including negative ones, into [0, 360) before choosing the sector.
            h = ((h % 360.0) + 360.0) % 360.0;
            double c = v * s;
            // Worked example: h 200, s 0.5, v 0.8 gives c 0.4, x about 0.267 and m 0.4; the
            // 180–240 sector then yields bytes 102, 170, 204, which is #66AACC.
            double x = c * (1.0 - Math.Abs((h / 60.0) % 2 - 1.0));
            double m = v - c;

            double r1, g1, b1;
            if (h < 60) { r1 = c; g1 = x; b1 = 0; }
            else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
            else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
            else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
            else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
            else { r1 = c; g1 = 0; b1 = x; }

            // Each channel is rounded and clamped, so floating-point drift cannot push a byte
            // outside 0–255.
            return Color.FromRgb(
                (byte)Math.Clamp(Math.Round((r1 + m) * 255), 0, 255),
                (byte)Math.Clamp(Math.Round((g1 + m) * 255), 0, 255),
                (byte)Math.Clamp(Math.Round((b1 + m) * 255), 0, 255));
        }

        /// <summary>
        /// Inverse of HsvToColor: #66AACC gives v 0.8, s 0.5 and, with blue largest, hue 60 × ((0.4
        /// − 0.667) / 0.4 + 4) = 200.
        /// </summary>
        private static void RgbToHsv(Color c, out double h, out double s, out double v)
        {
            double rf = c.R / 255.0;
            double gf = c.G / 255.0;
            double bf = c.B / 255.0;
            double cmax = Math.Max(rf, Math.Max(gf, bf));
            double cmin = Math.Min(rf, Math.Min(gf, bf));
            double delta = cmax - cmin;

            v = cmax;
            // Black and pure grays give saturation 0 and hue 0; the 0.0001 tolerances absorb
            // floating-point error.
            s = cmax <= 0.0001 ? 0.0 : (delta / cmax);
            if (delta <= 0.0001) h = 0.0;
            else if (Math.Abs(cmax - rf) < 0.0001) h = 60.0 * ((gf - bf) / delta % 6.0);
            else if (Math.Abs(cmax - gf) < 0.0001) h = 60.0 * ((bf - rf) / delta + 2.0);
            else h = 60.0 * ((rf - gf) / delta + 4.0);
            // The red-sector remainder keeps the sign of a negative dividend, so #FF0080 first
            // yields about -30 and becomes about 330 here.
            if (h < 0) h += 360.0;
        }
    }
}
