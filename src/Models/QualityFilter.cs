/*
 * Screens a series of position fixes in up to three stages and reports what was dropped.
 * ApplyFilter copies the input points, then always runs the Ratio threshold, then optionally a
 * jump check between consecutive surviving points, then optionally a moving-window sigma test.
 * Each later stage only looks at points still valid after the earlier ones, so the order of the
 * stages changes the outcome. A rejected point is marked invalid and given a text reason, and the
 * per-category counts are later found by searching those reason strings. GenerateSummary turns a
 * FilterResult into a Japanese text report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BaselineSolver.Models
{
    /// <summary>
    /// データ品質フィルタ
    /// </summary>
    public class QualityFilter
    {
        private FilterSettings _settings;

        /// <summary>
        /// A null argument falls back to a default FilterSettings, so _settings is never null
        /// afterwards and every filter reads it without checks.
        /// </summary>
        public QualityFilter(FilterSettings settings = null)
        {
            _settings = settings ?? new FilterSettings();
        }

        /// <summary>
        /// フィルタを適用する
        /// </summary>
        public FilterResult ApplyFilter(List<PositionDataPoint> data)
        {
            // Null and empty input both give empty lists with all counts left at zero, but
            // Settings is still set so GenerateSummary can print the result.
            if (data == null || data.Count == 0)
            {
                return new FilterResult
                {
                    OriginalData = new List<PositionDataPoint>(),
                    FilteredData = new List<PositionDataPoint>(),
                    Settings = _settings
                };
            }

            // OriginalData keeps a reference to the caller's list, while the stages below work on
            // copies, so the caller's points and their RejectReasons lists are not changed.
            var result = new FilterResult
            {
                OriginalData = data,
                TotalPoints = data.Count,
                Settings = _settings
            };

            // 作業用のコピーを作成（各フィルタの結果を段階的に適用）
            var workingData = data.Select(d => new PositionDataPoint
            {
                Index = d.Index,
                Time = d.Time,
                Lat = d.Lat,
                Lon = d.Lon,
                Height = d.Height,
                Ratio = d.Ratio,
                Q = d.Q,
                IsValid = d.IsValid,
                RejectReasons = new List<string>(d.RejectReasons)
            }).ToList();

            // 1. Ratioフィルタ（最優先）
            ApplyRatioFilter(workingData);

            // 2. ジャンプ検出フィルタ
            if (_settings.EnableJumpDetection)
            {
                ApplyJumpDetectionFilter(workingData);
            }

            // 3. 3σフィルタ（移動平均ベース）
            if (_settings.Enable3SigmaFilter)
            {
                Apply3SigmaFilter(workingData);
            }

            // 結果を集計
            result.FilteredData = workingData.Where(d => d.IsValid).ToList();
            result.ValidPoints = result.FilteredData.Count;
            // These counts match substrings of the reason text, so they include reasons already
            // carried in on the input points, and changing a reason message in a filter changes
            // these totals.
            result.RejectedByRatio = workingData.Count(d => 
                d.RejectReasons.Any(r => r.Contains("Ratio")));
            result.RejectedByJump = workingData.Count(d => 
                d.RejectReasons.Any(r => r.Contains("ジャンプ")));
            result.RejectedBy3Sigma = workingData.Count(d => 
                d.RejectReasons.Any(r => r.Contains("3σ")));

            return result;
        }

        /// <summary>
        /// Ratioフィルタを適用
        /// </summary>
        private void ApplyRatioFilter(List<PositionDataPoint> data)
        {
            foreach (var point in data)
            {
                // Runs over every point, including points that arrived already invalid, so such a
                // point can also collect a Ratio reason.
                if (point.Ratio < _settings.MinRatioThreshold)
                {
                    point.IsValid = false;
                    point.RejectReasons.Add($"Ratio不足 ({point.Ratio:F2} < {_settings.MinRatioThreshold})");
                }
            }
        }

        /// <summary>
        /// ジャンプ検出フィルタを適用
        /// </summary>
        private void ApplyJumpDetectionFilter(List<PositionDataPoint> data)
        {
            // Only points that survived the Ratio stage take part, so a point is compared with the
            // nearest earlier valid point, not its direct neighbour in the input.
            var validData = data.Where(d => d.IsValid).ToList();
            if (validData.Count < 2) return;

            // validData is not updated when a point is flagged, so a flagged spike stays the
            // previous point for the next pair. If positions then return to normal, the point
            // after the spike can be flagged as well.
            for (int i = 1; i < validData.Count; i++)
            {
                var prev = validData[i - 1];
                var curr = validData[i];

                // 3次元距離を計算
                double distance = Calculate3DDistance(prev.Lat, prev.Lon, prev.Height,
                                                      curr.Lat, curr.Lon, curr.Height);

                if (distance >= _settings.JumpThresholdMeters)
                {
                    // ジャンプ検出
                    var targetPoint = data.FirstOrDefault(d => d.Index == curr.Index);
                    if (targetPoint != null)
                    {
                        targetPoint.IsValid = false;
                        targetPoint.RejectReasons.Add($"座標ジャンプ検出 ({distance * 1000:F1}mm, 閾値={_settings.JumpThresholdMeters * 1000}mm)");
                    }
                }
            }
        }

        /// <summary>
        /// 3σフィルタを適用（移動平均ベース）
        /// </summary>
        private void Apply3SigmaFilter(List<PositionDataPoint> data)
        {
            var validData = data.Where(d => d.IsValid).ToList();
            // With fewer valid points than MinValidDataCount, the whole sigma stage is skipped.
            if (validData.Count < _settings.MinValidDataCount) return;

            // 移動平均を計算
            var movingStats = CalculateMovingStatistics(validData);

            // 各点について3σ判定
            for (int i = 0; i < validData.Count; i++)
            {
                var point = validData[i];
                // movingStats is built from validData in the same order, so entry i describes the
                // window around validData[i].
                var stats = movingStats[i];

                // 各座標について3σ判定
                bool isOutlierLat = Math.Abs(point.Lat - stats.MeanLat) > _settings.SigmaMultiplier * stats.StdDevLat;
                bool isOutlierLon = Math.Abs(point.Lon - stats.MeanLon) > _settings.SigmaMultiplier * stats.StdDevLon;
                bool isOutlierHeight = Math.Abs(point.Height - stats.MeanHeight) > _settings.SigmaMultiplier * stats.StdDevHeight;

                if (isOutlierLat || isOutlierLon || isOutlierHeight)
                {
                    var targetPoint = data.FirstOrDefault(d => d.Index == point.Index);
                    if (targetPoint != null)
                    {
                        targetPoint.IsValid = false;
                        var reasons = new List<string>();
                        if (isOutlierLat) reasons.Add("緯度");
                        if (isOutlierLon) reasons.Add("経度");
                        if (isOutlierHeight) reasons.Add("高さ");
                        targetPoint.RejectReasons.Add($"3σ外れ値 ({string.Join(", ", reasons)})");
                    }
                }
            }
        }

        /// <summary>
        /// 移動統計量を計算
        /// </summary>
        private List<MovingStatistics> CalculateMovingStatistics(List<PositionDataPoint> data)
        {
            var stats = new List<MovingStatistics>();
            // Integer division, so the window spans the 2*halfWindow points around the point. For
            // example, MovingAverageWindow 5 and 4 both give halfWindow 2, which is 4 points.
            int halfWindow = _settings.MovingAverageWindow / 2;

            for (int i = 0; i < data.Count; i++)
            {
                // Windows are clamped at the ends rather than padded. With halfWindow 2, point 0
                // uses points 1..2, which is 2 values, so edge statistics come from fewer samples.
                int start = Math.Max(0, i - halfWindow);
                int end = Math.Min(data.Count - 1, i + halfWindow);
                // The point under test is left out of its own window, so an outlier does not
                // inflate the mean and standard deviation it is compared with.
                var window = data.Skip(start).Take(end - start + 1).Where((p, k) => start + k != i).ToList();

                // Average throws on an empty sequence. A non-empty window therefore needs
                // halfWindow of at least 1 and at least two points in data.
                var stat = new MovingStatistics
                {
                    Index = i,
                    MeanLat = window.Average(p => p.Lat),
                    MeanLon = window.Average(p => p.Lon),
                    MeanHeight = window.Average(p => p.Height),
                    StdDevLat = CalculateStdDev(window.Select(p => p.Lat)),
                    StdDevLon = CalculateStdDev(window.Select(p => p.Lon)),
                    StdDevHeight = CalculateStdDev(window.Select(p => p.Height))
                };

                stats.Add(stat);
            }

            return stats;
        }

        /// <summary>
        /// 3次元距離を計算（メートル）
        /// </summary>
        private double Calculate3DDistance(double lat1, double lon1, double h1,
                                           double lat2, double lon2, double h2)
        {
            // 簡易的な計算（平面近似）
            // 緯度1度 ≈ 111,320m、経度1度 ≈ 111,320m × cos(緯度)
            const double metersPerDegreeLat = 111320.0;
            // Only the first point's latitude sets the longitude scale, which is a planar
            // approximation for short steps. For example, a step of 0.00001 degrees of latitude
            // gives 0.00001 × 111320 = 1.1132 m.
            double metersPerDegreeLon = metersPerDegreeLat * Math.Cos(lat1 * Math.PI / 180.0);

            double dLat = (lat2 - lat1) * metersPerDegreeLat;
            double dLon = (lon2 - lon1) * metersPerDegreeLon;
            double dH = h2 - h1;

            return Math.Sqrt(dLat * dLat + dLon * dLon + dH * dH);
        }

        /// <summary>
        /// 標準偏差を計算
        /// </summary>
        private double CalculateStdDev(IEnumerable<double> values)
        {
            var valueList = values.ToList();
            // This is the population standard deviation, dividing by the count rather than count
            // minus one. For values 1 and 3, the mean is 2, the squared differences sum to 2, and
            // 2 / 2 = 1 gives 1. Fewer than two values give 0.
            if (valueList.Count < 2) return 0;

            double mean = valueList.Average();
            double sumSquaredDiff = valueList.Sum(v => Math.Pow(v - mean, 2));
            return Math.Sqrt(sumSquaredDiff / valueList.Count);
        }

        /// <summary>
        /// フィルタ結果のサマリを生成
        /// </summary>
        public static string GenerateSummary(FilterResult result)
        {
            if (result == null)
                return "フィルタ結果がありません";

            var sb = new StringBuilder();
            sb.AppendLine("=== データ品質フィルタリング結果 ===");
            // Settings must be non-null here. ApplyFilter sets it on every result it returns,
            // including the empty-input case.
            sb.AppendLine($"総データ数    : {result.TotalPoints}");
            sb.AppendLine($"有効データ数  : {result.ValidPoints} ({result.ValidationRate:F1}%)");
            // The breakdown below may not add up to this number, because those counts come from
            // reason text and input points can arrive already invalid or already carrying reasons.
            sb.AppendLine($"除外データ数  : {result.TotalPoints - result.ValidPoints}");
            sb.AppendLine();
            sb.AppendLine("除外内訳:");
            sb.AppendLine($"  Ratio不足      : {result.RejectedByRatio}件");
            sb.AppendLine($"  座標ジャンプ   : {result.RejectedByJump}件");
            sb.AppendLine($"  3σ外れ値      : {result.RejectedBy3Sigma}件");
            sb.AppendLine();
            sb.AppendLine("フィルタ設定:");
            sb.AppendLine($"  Ratio閾値      : {result.Settings.MinRatioThreshold}");
            // JumpThresholdMeters is stored in metres and shown in millimetres, as in the jump
            // reason message.
            sb.AppendLine($"  ジャンプ閾値   : {result.Settings.JumpThresholdMeters * 1000:F0}mm");
            sb.AppendLine($"  移動平均窓     : {result.Settings.MovingAverageWindow}点");
            sb.AppendLine($"  σ倍率         : {result.Settings.SigmaMultiplier}");

            return sb.ToString();
        }
    }

    /// <summary>
    /// 移動統計量
    /// </summary>
    class MovingStatistics
    {
        /// <summary>
        /// This is the position in the valid-point list given to CalculateMovingStatistics, not
        /// PositionDataPoint.Index.
        /// </summary>
        public int Index { get; set; }
        public double MeanLat { get; set; }
        public double MeanLon { get; set; }
        public double MeanHeight { get; set; }
        public double StdDevLat { get; set; }
        public double StdDevLon { get; set; }
        public double StdDevHeight { get; set; }
    }
}
