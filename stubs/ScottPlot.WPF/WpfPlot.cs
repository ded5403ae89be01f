// Stand-in for the ScottPlot.WPF 4 plot control: no registry here serves ScottPlot 4 or
// ScottPlot.WPF, and a plotting control is a renderer. Only the members that
// FixFloatVisualizerWindow calls are here: Plot keeps the series, Refresh draws them as dots
// on a Canvas scaled to the control, with the axis labels.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ScottPlot
{
    public enum MarkerShape { filledCircle }

    public enum LineStyle { Solid }

    public enum Alignment { UpperCenter }

    public class Plot
    {
        internal readonly List<(double[] Xs, double[] Ys, System.Drawing.Color Color, double MarkerSize, string Label)> Series = new();
        internal string XAxisLabel = "";
        internal string YAxisLabel = "";
        internal bool ShowLegend;

        /// <summary>
        /// In this stub the call returns nothing and keeps only the points, colour, marker size and
        /// label; lineWidth, markerShape and lineStyle are ignored, so Refresh draws unconnected
        /// dots, whereas ScottPlot 4 returns the ScatterPlot and joins the points with lines.
        /// </summary>
        public void AddScatter(double[] xs, double[] ys, System.Drawing.Color color, double lineWidth = 1, float markerSize = 5,
            MarkerShape markerShape = MarkerShape.filledCircle, LineStyle lineStyle = LineStyle.Solid, string label = null)
            => Series.Add((xs, ys, color, markerSize, label));

        /// <summary>
        /// The location is ignored here and the legend text is drawn at a fixed spot, unlike
        /// ScottPlot, which places the legend where asked.
        /// </summary>
        public void Legend(bool enable, Alignment location) => ShowLegend = enable;

        public void XLabel(string label) => XAxisLabel = label;

        public void YLabel(string label) => YAxisLabel = label;

        /// <summary>The stand-in always fits the axes to the data when it draws.</summary>
        public void AxisAuto() { }
    }

    public class WpfPlot : UserControl
    {
        private readonly Canvas _canvas = new() { ClipToBounds = true };

        public Plot Plot { get; private set; } = new();

        public WpfPlot()
        {
            Content = _canvas;
            SizeChanged += (s, e) => Refresh();
        }

        public void Reset() => Plot = new Plot();

        public void Refresh()
        {
            _canvas.Children.Clear();
            double width = ActualWidth, height = ActualHeight;
            const double margin = 40;
            var points = Plot.Series.SelectMany(s => s.Xs.Zip(s.Ys)).ToList();
            if (points.Count > 0 && width > 2 * margin && height > 2 * margin)
            {
                double xMin = points.Min(p => p.First), xMax = points.Max(p => p.First);
                double yMin = points.Min(p => p.Second), yMax = points.Max(p => p.Second);
                double xSpan = xMax > xMin ? xMax - xMin : 1, ySpan = yMax > yMin ? yMax - yMin : 1;
                foreach (var series in Plot.Series)
                {
                    var brush = new SolidColorBrush(Color.FromArgb(series.Color.A, series.Color.R, series.Color.G, series.Color.B));
                    foreach (var (x, y) in series.Xs.Zip(series.Ys))
                    {
                        var dot = new Ellipse { Width = series.MarkerSize, Height = series.MarkerSize, Fill = brush };
                        Canvas.SetLeft(dot, margin + (x - xMin) / xSpan * (width - 2 * margin) - series.MarkerSize / 2);
                        Canvas.SetTop(dot, height - margin - (y - yMin) / ySpan * (height - 2 * margin) - series.MarkerSize / 2);
                        _canvas.Children.Add(dot);
                    }
                }
                AddText($"{yMax:G10}", 0, 0);
                AddText($"{yMin:G10}", 0, height - margin);
                if (Plot.ShowLegend)
                    AddText(string.Join("  ", Plot.Series.Select(s => s.Label)), width / 3, 0);
            }
            AddText(Plot.XAxisLabel, width / 2, height - 20);
            AddText(Plot.YAxisLabel, 0, height / 2);
        }

        private void AddText(string text, double left, double top)
        {
            var block = new TextBlock { Text = text, FontSize = 11 };
            Canvas.SetLeft(block, left);
            Canvas.SetTop(block, top);
            _canvas.Children.Add(block);
        }
    }
}
