/*
 * Renders a small battery icon into a frozen bitmap and builds its tooltip text. Create clamps the
 * percent, picks a colour band, then draws the outline, the terminal nub, a fill sized to the
 * charge and, when charging, a bolt, all into one DrawingVisual that is rasterised at the end.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// Draws the status bar's battery badge, 18 px high.
    /// </summary>
    public static class BatteryGauge
    {
        private const int Height = 18;

        public static BitmapSource Create(int percent, bool charging, int width)
        {
            // The percent is clamped so the fill stays between empty and the inner body width:
            // with width 40, bodyWidth is 36 and 50% fills (36 - 4) * 0.5 = 16 px.
            percent = Math.Max(0, Math.Min(100, percent));
            const double terminal = 3;
            double bodyWidth = width - terminal - 1;
            // Above 50 is green, 21 to 50 amber, 20 and below red, so exactly 50 already shows
            // amber.
            Color fill = percent > 50
                ? Color.FromRgb(0x22, 0xDD, 0x66)
                : percent > 20 ? Color.FromRgb(0xFF, 0xCC, 0x22) : Color.FromRgb(0xFF, 0x44, 0x22);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                Pen outline = new Pen(Brushes.LightGray, 1.5);
                dc.DrawRectangle(null, outline, new Rect(1, 2, bodyWidth, Height - 4));
                // The nub sits just right of the body, 6 px high and centred on the badge's
                // vertical middle (9 - 3 = 6 to 12).
                dc.DrawRectangle(Brushes.LightGray, null, new Rect(bodyWidth + 1, Height / 2.0 - 3, terminal, 6));
                double fillWidth = (bodyWidth - 4) * percent / 100.0;
                dc.DrawRectangle(new SolidColorBrush(fill), null, new Rect(3, 4, fillWidth, Height - 8));
                if (charging)
                {
                    // A lightning bolt across the middle of the body.
                    double cx = 1 + bodyWidth / 2.0;
                    StreamGeometry bolt = new StreamGeometry();
                    using (StreamGeometryContext g = bolt.Open())
                    {
                        g.BeginFigure(new Point(cx + 2, 3), true, true);
                        g.LineTo(new Point(cx - 4, Height / 2.0 + 1), true, false);
                        g.LineTo(new Point(cx, Height / 2.0 + 1), true, false);
                        g.LineTo(new Point(cx - 2, Height - 3), true, false);
                        g.LineTo(new Point(cx + 4, Height / 2.0 - 1), true, false);
                        g.LineTo(new Point(cx, Height / 2.0 - 1), true, false);
                    }
                    dc.DrawGeometry(Brushes.White, new Pen(Brushes.Black, 0.5), bolt);
                }
            }

            // The visual is drawn at 96 dpi, so its units map one to one onto pixels; freezing
            // makes the bitmap read-only and usable from any thread.
            RenderTargetBitmap bmp = new RenderTargetBitmap(width, Height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }

        public static string Tooltip(int percent, bool charging, bool demo)
        {
            // The percent is shown as given, not clamped: Tooltip(80, true, false) gives "Battery
            // 80% · charging".
            return "Battery " + percent + "%"
                + (charging ? " · charging" : string.Empty)
                + (demo ? " (demo)" : string.Empty);
        }
    }
}
