/*
 * A WinForms control that plots timestamped samples as a line over the last WindowSeconds ending
 * at Now, with event marks drawn as vertical lines. Callers push data through AddPoint and AddMark
 * and set Now; AddPoint does not repaint by itself, so drawing happens on Invalidate or resize.
 * Each AddPoint trims both lists relative to the new sample's time. OnPaint takes the Y-axis top
 * from the visible points, then draws the grid, marks, NaN-separated line segments, title,
 * latest-value readout and border.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AccuInfo
{
    /// <summary>Sliding-window line chart with double buffering.</summary>
    public sealed class ChartControl : Control
    {
        /// <summary>
        /// X holds the sample time and Y the value, both narrowed to float; a NaN Y marks a gap in
        /// the line.
        /// </summary>
        private readonly List<PointF> _points = new List<PointF>();
        private readonly List<float> _marks = new List<float>();
        private static readonly Color Bg = Color.FromArgb(24, 26, 30);
        private static readonly Color GridColor = Color.FromArgb(52, 56, 64);
        private static readonly Color TextColor = Color.FromArgb(170, 176, 188);

        public string Title { get; set; } = "";
        public string Unit { get; set; } = "";
        /// <summary>
        /// Width of the visible time range ending at Now; it also sets the trim horizon.
        /// </summary>
        public double WindowSeconds { get; set; } = 120;
        public Color LineColor { get; set; } = Color.FromArgb(46, 204, 113);
        /// <summary>
        /// The Y-axis top is never below this value before NiceCeil rounds it.
        /// </summary>
        public double MinTop { get; set; } = 1; // minimum Y-axis top
        public bool FillArea { get; set; } = true;
        public string ValueFormat { get; set; } = "0.0";
        /// <summary>
        /// Right edge of the visible time range, set by the caller; Reset puts it back to zero.
        /// </summary>
        public double Now { get; set; }

        /// <summary>Extra label appended to the value readout.</summary>
        public string Extra { get; set; } = "";

        public ChartControl()
        {
            // ResizeRedraw repaints on resize, and the double-buffer flags paint off-screen so the
            // full redraw does not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Bg;
            Font = new Font("Segoe UI", 8.25f);
        }

        public void AddPoint(double t, double value)
        {
            _points.Add(new PointF((float)t, (float)value));
            // The new sample's time is the trim reference, not Now.
            Trim(t);
        }

        /// <summary>
        /// Marks are trimmed only when a later AddPoint runs Trim.
        /// </summary>
        public void AddMark(double t) => _marks.Add((float)t);

        private void Trim(double t)
        {
            // Keeps 20% beyond the window, e.g. WindowSeconds 120 and t 500 give cutoff 356; the
            // scan removes only the leading run of older entries, stopping at the first kept one.
            float cutoff = (float)(t - WindowSeconds * 1.2);
            int i = 0;
            while (i < _points.Count && _points[i].X < cutoff) i++;
            if (i > 0) _points.RemoveRange(0, i);
            i = 0;
            while (i < _marks.Count && _marks[i] < cutoff) i++;
            if (i > 0) _marks.RemoveRange(0, i);
        }

        public void Reset()
        {
            _points.Clear();
            _marks.Clear();
            Now = 0;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Bg);

            // Leaves 62px on the left for axis labels, 24px on top for the title, 10px on the
            // right and 20px below for time labels, with at least 10px each way.
            RectangleF plot = new RectangleF(62, 24, Math.Max(10, Width - 62 - 10), Math.Max(10, Height - 24 - 20));
            double now = Now;
            double t0 = now - WindowSeconds;

            // Y range (rounded up)
            double top = MinTop;
            // Points at or after t0 count, including any later than now.
            foreach (PointF p in _points)
                if (p.X >= t0 && !float.IsNaN(p.Y) && p.Y > top) top = p.Y;
            // E.g. a peak of 7.3 rounds up to 8.
            top = NiceCeil(top);

            using (Pen gridPen = new Pen(GridColor))
            using (SolidBrush text = new SolidBrush(TextColor))
            using (SolidBrush sub = new SolidBrush(Color.FromArgb(225, 230, 240)))
            {
                // Horizontal grid + labels
                for (int i = 0; i <= 4; i++)
                {
                    float y = plot.Bottom - i * (plot.Height / 4);
                    g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                    // Five labels at quarters of top, e.g. top 8 gives 0, 2, 4, 6, 8.
                    double v = top * i / 4.0;
                    string label = FormatAxis(v);
                    SizeF ls = g.MeasureString(label, Font);
                    g.DrawString(label, Font, text, plot.Left - ls.Width - 4, y - ls.Height / 2);
                }

                // Vertical grid + time labels
                for (int i = 0; i <= 6; i++)
                {
                    float x = plot.Left + i * (plot.Width / 6f);
                    g.DrawLine(gridPen, x, plot.Top, x, plot.Bottom);
                    // E.g. WindowSeconds 120 gives 120, 100, …, 20, 0, shown as "-120s" through
                    // "now".
                    int secAgo = (int)Math.Round(WindowSeconds - i * (WindowSeconds / 6.0));
                    string label = secAgo == 0 ? "now" : $"-{secAgo}s";
                    SizeF ls = g.MeasureString(label, Font);
                    g.DrawString(label, Font, text, x - ls.Width / 2, plot.Bottom + 3);
                }

                // Event marks
                using (Pen markPen = new Pen(Color.FromArgb(120, 231, 76, 60), 2f))
                {
                    foreach (float mx in _marks)
                    {
                        // Marks outside the visible range are skipped.
                        if (mx < t0 || mx > now) continue;
                        float x = MapX(mx, t0, now, plot);
                        g.DrawLine(markPen, x, plot.Top, x, plot.Bottom);
                    }
                }

                // Line (skip NaN gaps)
                List<PointF> segment = new List<PointF>();

                using (Pen linePen = new Pen(LineColor, 1.6f) { LineJoin = LineJoin.Round })
                using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(48, LineColor)))
                {
                    // Draws the collected run only when it has at least two points; the fill
                    // polygon closes the run straight down to the plot bottom.
                    void FlushSegment()
                    {
                        if (segment.Count >= 2)
                        {
                            if (FillArea)
                            {
                                List<PointF> area = new List<PointF>(segment);
                                area.Add(new PointF(segment[segment.Count - 1].X, plot.Bottom));
                                area.Add(new PointF(segment[0].X, plot.Bottom));
                                g.FillPolygon(fillBrush, area.ToArray());
                            }
                            g.DrawLines(linePen, segment.ToArray());
                        }
                        segment.Clear();
                    }

                    foreach (PointF p in _points)
                    {
                        if (p.X < t0 || p.X > now) continue;
                        // A NaN value ends the current run, so the line breaks there.
                        if (float.IsNaN(p.Y)) { FlushSegment(); continue; }
                        float x = MapX(p.X, t0, now, plot);
                        // Clamps the value to 0..top, then scales, e.g. top 8, value 2, plot
                        // height 100 puts y 25px above the bottom.
                        float y = plot.Bottom - (float)(Math.Min(top, Math.Max(0, p.Y)) / top * plot.Height);
                        segment.Add(new PointF(x, y));
                    }
                    FlushSegment();

                    // Title
                    g.DrawString(Title, Font, sub, 6, 4);

                    // Current value readout (right aligned)
                    double current = double.NaN;
                    // Takes the newest non-NaN sample in the whole list, even one outside the
                    // visible range.
                    for (int i = _points.Count - 1; i >= 0; i--)
                    {
                        if (!float.IsNaN(_points[i].Y)) { current = _points[i].Y; break; }
                    }
                    string readout = double.IsNaN(current) ? "-" : $"{current.ToString(ValueFormat)} {Unit}";
                    if (Extra.Length > 0) readout += $"   {Extra}";
                    using (Font bold = new Font("Segoe UI", 11f, FontStyle.Bold))
                    using (SolidBrush valBrush = new SolidBrush(LineColor))
                    {
                        SizeF vs = g.MeasureString(readout, bold);
                        // Right-aligns the readout 8px from the control's edge.
                        g.DrawString(readout, bold, valBrush, Width - vs.Width - 8, 2);
                    }

                    // Border
                    using (Pen borderPen = new Pen(Color.FromArgb(60, 64, 72)))
                        g.DrawRectangle(borderPen, plot.Left, plot.Top, plot.Width, plot.Height);
                }
            }
        }

        /// <summary>
        /// Linear map where t0 lands on the plot's left edge and t1 on its right edge.
        /// </summary>
        private static float MapX(double t, double t0, double t1, RectangleF plot)
            => plot.Left + (float)((t - t0) / (t1 - t0)) * plot.Width;

        private static string FormatAxis(double v)
        {
            // Fewer decimals as the magnitude grows.
            if (v >= 100) return v.ToString("0");
            if (v >= 10) return v.ToString("0.#");
            return v.ToString("0.##");
        }

        private static readonly double[] NiceSteps = { 1, 1.2, 1.6, 2, 2.4, 3.2, 4, 6, 8, 10 };

        private static double NiceCeil(double v)
        {
            if (v <= 0) return 1;
            // exp is the largest power of ten not above v, so m falls in 1 to 10.
            double exp = Math.Pow(10, Math.Floor(Math.Log10(v)));
            double m = v / exp;
            foreach (double s in NiceSteps)
                if (m <= s + 1e-9) return s * exp;
            // Reached only if rounding leaves m just above 10.
            return 10 * exp;
        }
    }
}
