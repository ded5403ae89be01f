/*
 * Runs loop and redundancy analysis on the graph passed in, then shows the results three ways:
 * summary counts, a grid with one row per loop, and a canvas sketch of baselines and points. The
 * constructor order matters, because the statistics, grid and line styling all read values that
 * the analysis writes into the graph. Choosing a grid row fills the detail panel for that loop and
 * redraws the canvas with the loop's edges in green. Canvas children render in the order they are
 * added, so lines are always added before points to keep the points on top.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using BaselineSolver.Models;
using BaselineSolver.Services;

namespace BaselineSolver.Views
{
    public partial class NetworkAnalysisWindow : Window
    {
        /// <summary>
        /// Shared with the caller and changed here: AnalyzeNetwork replaces its Loops list and its
        /// RedundantBaselines count.
        /// </summary>
        private NetworkGraph _graph;
        /// <summary>
        /// One row per entry of _graph.Loops, in the same order; rebuilt on every UpdateLoopList
        /// call and bound to LoopGrid.
        /// </summary>
        private List<LoopDisplayItem> _loopDisplayItems;

        public NetworkAnalysisWindow(NetworkGraph graph)
        {
            InitializeComponent();
            _graph = graph;
            
            // Analysis must come first: UpdateStatistics reads Loops and RedundantBaselines, and
            // DrawNetwork styles lines by IsRedundant.
            AnalyzeNetwork();
            UpdateStatistics();
            UpdateLoopList();
            DrawNetwork();
        }

        /// <summary>
        /// The redundant count is taken from the IsRedundant flags, so it has to follow
        /// IdentifyRedundantBaselines or it would count stale flags.
        /// </summary>
        private void AnalyzeNetwork()
        {
            // ループ検出
            _graph.Loops = NetworkAnalyzer.DetectAllLoops(_graph);
            
            // 重複辺の識別
            NetworkAnalyzer.IdentifyRedundantBaselines(_graph);
            
            // 冗長基線数を更新
            _graph.RedundantBaselines = _graph.Baselines.Count(b => b.IsRedundant);
        }

        private void UpdateStatistics()
        {
            TxtTotalPoints.Text = $"{_graph.TotalPoints} 点";
            TxtFixedPoints.Text = $"{_graph.FixedPoints} 点";
            TxtTotalBaselines.Text = $"{_graph.TotalBaselines} 本";
            TxtIndependentBaselines.Text = $"{_graph.IndependentBaselines} 本";
            TxtRedundantBaselines.Text = $"{_graph.RedundantBaselines} 本";
            TxtRedundancy.Text = _graph.Redundancy.ToString();
            
            // Counts only the loops flagged acceptable; the total loop count is shown beside it
            // for comparison.
            int acceptable = _graph.Loops.Count(l => l.IsAcceptable);
            TxtLoopCount.Text = $"{_graph.Loops.Count} 個";
            TxtAcceptableLoops.Text = $"{acceptable} 個";
        }

        private void UpdateLoopList()
        {
            _loopDisplayItems = new List<LoopDisplayItem>();
            // Ids are 1-based and exist only for display; they follow the position in
            // _graph.Loops.
            int id = 1;
            
            foreach (var loop in _graph.Loops)
            {
                // The relative error is shown as a ratio by formatting its reciprocal with N0, so
                // RelativeError 0.00005 gives "1/20,000" under a culture that groups digits with
                // commas.
                var item = new LoopDisplayItem
                {
                    Id = id++,
                    PointCount = loop.PointIds.Count,
                    ClosureErrorTotal = loop.ClosureErrorTotal,
                    RelativeErrorText = $"1/{1 / loop.RelativeError:N0}",
                    StatusText = loop.IsAcceptable ? "✓" : "✗",
                    StatusColor = loop.IsAcceptable ? Brushes.Green : Brushes.Red,
                    OriginalLoop = loop
                };
                _loopDisplayItems.Add(item);
            }
            
            LoopGrid.ItemsSource = _loopDisplayItems;
        }

        private void DrawNetwork()
        {
            // HighlightLoop calls this again, so clearing first stops every selection from
            // stacking another full copy of the sketch.
            NetworkCanvas.Children.Clear();
            
            // 基線を描画
            foreach (var baseline in _graph.Baselines)
            {
                // Every baseline gets the normal or redundant style here; the highlight style is
                // applied only from HighlightLoop.
                DrawBaseline(baseline, false);
            }
            
            // 点を描画
            foreach (var point in _graph.Points)
            {
                DrawPoint(point);
            }
        }

        private void DrawPoint(SurveyPoint point)
        {
            // Circle diameter is 2 × radius = 16; subtracting radius from the left and top centres
            // it on the display point, so DisplayX 100 gives Left 92.
            double radius = 8;
            
            var ellipse = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = point.IsFixed ? Brushes.Red : new SolidColorBrush(Color.FromRgb(0, 120, 212)),
                Stroke = Brushes.White,
                StrokeThickness = 2
            };
            
            Canvas.SetLeft(ellipse, point.DisplayX - radius);
            Canvas.SetTop(ellipse, point.DisplayY - radius);
            NetworkCanvas.Children.Add(ellipse);
            
            // 点名ラベル
            var label = new TextBlock
            {
                Text = point.Name,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                Padding = new Thickness(2)
            };
            
            // The label starts 3 units past the circle's right edge (DisplayX + 11), and the top
            // offset of 8 roughly centres the 10-size text on the point.
            Canvas.SetLeft(label, point.DisplayX + radius + 3);
            Canvas.SetTop(label, point.DisplayY - 8);
            NetworkCanvas.Children.Add(label);
        }

        private void DrawBaseline(Baseline baseline, bool highlight)
        {
            // Endpoints are looked up by id, and a baseline whose endpoint is not in Points is
            // skipped without drawing anything.
            var fromPoint = _graph.Points.FirstOrDefault(p => p.Id == baseline.FromPointId);
            var toPoint = _graph.Points.FirstOrDefault(p => p.Id == baseline.ToPointId);
            
            if (fromPoint == null || toPoint == null) return;
            
            var line = new Line
            {
                X1 = fromPoint.DisplayX,
                Y1 = fromPoint.DisplayY,
                X2 = toPoint.DisplayX,
                Y2 = toPoint.DisplayY
            };
            
            // The highlight check comes first, so a redundant baseline that lies on the selected
            // loop is drawn solid green rather than dashed grey.
            if (highlight)
            {
                line.Stroke = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // 緑
                line.StrokeThickness = 3;
                line.StrokeDashArray = null;
            }
            else if (baseline.IsRedundant)
            {
                line.Stroke = new SolidColorBrush(Color.FromRgb(153, 153, 153)); // 灰色
                line.StrokeThickness = 1;
                line.StrokeDashArray = new DoubleCollection { 3, 2 };
            }
            else
            {
                line.Stroke = new SolidColorBrush(Color.FromRgb(51, 51, 51));
                line.StrokeThickness = 2;
            }
            
            NetworkCanvas.Children.Add(line);
        }

        private void LoopGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, SelectedItem is null, so the detail panel and the
            // highlighted sketch are left as they were.
            if (LoopGrid.SelectedItem is LoopDisplayItem item)
            {
                ShowLoopDetail(item.OriginalLoop);
                HighlightLoop(item.OriginalLoop);
            }
        }

        private void ShowLoopDetail(NetworkLoop loop)
        {
            LoopDetailPanel.Children.Clear();
            
            LoopDetailPanel.Children.Add(new TextBlock
            {
                Text = "経路",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            });
            
            // Each id in PointIds appears once, with the start point not repeated at the end, and
            // the raw id is shown when no point with that id exists.
            string path = string.Join(" → ", loop.PointIds.Select(id => 
                _graph.Points.FirstOrDefault(p => p.Id == id)?.Name ?? id.ToString()));
            
            LoopDetailPanel.Children.Add(new TextBlock
            {
                Text = path,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            
            LoopDetailPanel.Children.Add(new TextBlock
            {
                Text = "閉合誤差",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 5)
            });
            
            LoopDetailPanel.Children.Add(new TextBlock
            {
                Text = $"ΔX: {loop.ClosureErrorX:F4} m\n" +
                       $"ΔY: {loop.ClosureErrorY:F4} m\n" +
                       $"ΔZ: {loop.ClosureErrorZ:F4} m\n" +
                       $"合計: {loop.ClosureErrorTotal:F4} m",
                Margin = new Thickness(0, 0, 0, 10)
            });
            
            LoopDetailPanel.Children.Add(new TextBlock
            {
                Text = "評価",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 5)
            });
            
            LoopDetailPanel.Children.Add(new TextBlock
            {
                Text = $"ループ長: {loop.TotalLength:F2} m\n" +
                       $"相対誤差: 1/{1 / loop.RelativeError:N0}\n" +
                       $"判定: {(loop.IsAcceptable ? "✓ 許容範囲内" : "✗ 許容範囲外")}",
                Foreground = loop.IsAcceptable ? Brushes.Green : Brushes.Red,
                FontWeight = FontWeights.Bold
            });
        }

        /// <summary>
        /// The whole sketch is redrawn unhighlighted, and green lines are then added on top for the
        /// loop's edges. Points are added a second time so they sit above those lines, while the
        /// first copies remain underneath.
        /// </summary>
        private void HighlightLoop(NetworkLoop loop)
        {
            // ネットワークを再描画してループを強調表示
            DrawNetwork();
            
            for (int i = 0; i < loop.PointIds.Count; i++)
            {
                int fromId = loop.PointIds[i];
                // The modulo wraps the last point back to the first, so for PointIds [A, B, C] the
                // edges checked are A–B, B–C and C–A.
                int toId = loop.PointIds[(i + 1) % loop.PointIds.Count];
                
                // A baseline matches in either direction; if several join the same pair, only the
                // first one found is highlighted.
                var baseline = _graph.Baselines.FirstOrDefault(b =>
                    (b.FromPointId == fromId && b.ToPointId == toId) ||
                    (b.FromPointId == toId && b.ToPointId == fromId));
                
                // Consecutive points with no baseline between them are silently left
                // unhighlighted.
                if (baseline != null)
                {
                    DrawBaseline(baseline, true);
                }
            }
            
            // 点を再描画（前面に表示）
            foreach (var point in _graph.Points)
            {
                DrawPoint(point);
            }
        }

        /// <summary>
        /// Flat row for the loop grid; OriginalLoop keeps the source loop so that a selected row
        /// can reach its full details.
        /// </summary>
        public class LoopDisplayItem
        {
            public int Id { get; set; }
            public int PointCount { get; set; }
            public double ClosureErrorTotal { get; set; }
            public string RelativeErrorText { get; set; }
            public string StatusText { get; set; }
            public Brush StatusColor { get; set; }
            public NetworkLoop OriginalLoop { get; set; }
        }
    }
}
