/*
 * Averages the per-session coordinate observations of survey points and grades how closely they
 * agree. Calculate filters one point's observations, then computes means, sample deviations,
 * standard errors and 95% t-based half-widths, and finally calls CalculatePrecision and
 * EvaluateQuality in that order, since the grade reads the precisions. CalculateMultiPoint runs
 * Calculate for each point, tallies the grades and averages the precisions. ExportToText turns a
 * multi-point result into a text report. All methods are static and share only the read-only
 * t-table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 統計的平均化処理クラス
    /// 各セッションで求められた座標データから平均値を算出し精度評価を行う
    /// </summary>
    public class StatisticalAverageCalculator
    {
        /// <summary>
        /// t分布の臨界値（自由度別、両側検定α=0.05）
        /// </summary>
        private static readonly Dictionary<int, double> TDistributionTable = new()
        {
            { 2, 4.303 }, { 3, 3.182 }, { 4, 2.776 }, { 5, 2.571 },
            { 6, 2.447 }, { 7, 2.365 }, { 8, 2.306 }, { 9, 2.262 },
            { 10, 2.228 }, { 15, 2.131 }, { 20, 2.086 }, { 30, 2.042 },
            { 40, 2.021 }, { 60, 2.000 }, { 120, 1.980 }
        };

        /// <summary>
        /// セッション座標データから平均値を算出
        /// </summary>
        public static AverageResult Calculate(PointStatistics stats, List<int>? excludedSessionIds = null)
        {
            // TotalSessionCount counts every observation, including invalid, outlier and excluded
            // ones. ExcludedSessionIds is never null after this step, which the filter below and
            // ExportToText rely on.
            var result = new AverageResult
            {
                PointName = stats.PointName,
                TotalSessionCount = stats.TotalObservationCount,
                ExcludedSessionIds = excludedSessionIds ?? new List<int>()
            };

            // 有効な観測データを抽出
            var validObservations = stats.Observations
                .Where(o => o.IsValid && !o.IsOutlier)
                .Where(o => !result.ExcludedSessionIds.Contains(o.SessionNo))
                .ToList();

            // An observation is kept only if it is valid, not an outlier, and its session number
            // is not in the exclusion list.
            result.ValidSessionCount = validObservations.Count;

            // With no usable observations, the point is graded Poor and returned early, so means
            // and precisions keep the defaults of AverageResult.
            if (validObservations.Count == 0)
            {
                result.QualityGrade = QualityGrade.Poor;
                result.QualityComment = "有効な観測データがありません";
                return result;
            }

            // 単純平均を計算
            result.MeanLat = validObservations.Average(o => o.Lat);
            result.MeanLon = validObservations.Average(o => o.Lon);
            result.MeanHeight = validObservations.Average(o => o.Height);

            // 標準偏差を計算
            if (validObservations.Count > 1)
            {
                // These are sample deviations (divide by n−1): lat and lon are in degrees, height
                // is in its own units.
                result.StdDevLat = CalculateStdDev(validObservations.Select(o => o.Lat), result.MeanLat);
                result.StdDevLon = CalculateStdDev(validObservations.Select(o => o.Lon), result.MeanLon);
                result.StdDevHeight = CalculateStdDev(validObservations.Select(o => o.Height), result.MeanHeight);

                // 標準誤差
                double n = validObservations.Count;
                // Standard error is s/√n. For example, s = 0.004 m and n = 4 give 0.002 m.
                result.StdErrorLat = result.StdDevLat / Math.Sqrt(n);
                result.StdErrorLon = result.StdDevLon / Math.Sqrt(n);
                result.StdErrorHeight = result.StdDevHeight / Math.Sqrt(n);

                // 信頼区間（95%）
                double tValue = GetTValue((int)n);
                // Each half-width is the standard error times t for n−1 degrees of freedom. With n
                // = 4, df = 3 and t = 3.182, so 0.002 m gives about 0.0064 m.
                result.ConfidenceIntervalLat = result.StdErrorLat * tValue;
                result.ConfidenceIntervalLon = result.StdErrorLon * tValue;
                result.ConfidenceIntervalHeight = result.StdErrorHeight * tValue;
            }
            else
            {
                // With a single observation there is no spread, so deviations and errors are zero.
                // The confidence intervals are not assigned in this branch.
                result.StdDevLat = 0;
                result.StdDevLon = 0;
                result.StdDevHeight = 0;
                result.StdErrorLat = 0;
                result.StdErrorLon = 0;
                result.StdErrorHeight = 0;
            }

            // 精度評価
            CalculatePrecision(result, validObservations);

            // 品質評価
            EvaluateQuality(result);

            return result;
        }

        /// <summary>
        /// 複数観測点の統計平均化
        /// </summary>
        public static MultiPointAverageResult CalculateMultiPoint(
            MultiSessionResult multiSessionResult,
            Dictionary<string, List<int>>? excludedSessionsPerPoint = null)
        {
            var result = new MultiPointAverageResult
            {
                TotalPoints = multiSessionResult.PointStats.Count,
                ProcessDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            foreach (var kvp in multiSessionResult.PointStats)
            {
                var pointName = kvp.Key;
                var stats = kvp.Value;

                List<int>? excludedSessions = null;
                // A point with no entry, or a null dictionary, gets no session exclusions.
                if (excludedSessionsPerPoint?.ContainsKey(pointName) == true)
                {
                    excludedSessions = excludedSessionsPerPoint[pointName];
                }

                // Points are appended in the order the PointStats dictionary is enumerated.
                var averageResult = Calculate(stats, excludedSessions);
                result.Points.Add(averageResult);

                // 品質カウント
                switch (averageResult.QualityGrade)
                {
                    case QualityGrade.Excellent: result.ExcellentCount++; break;
                    case QualityGrade.Good: result.GoodCount++; break;
                    case QualityGrade.Fair: result.FairCount++; break;
                    case QualityGrade.Poor: result.PoorCount++; break;
                }
            }

            // 平均精度を計算
            // Points with fewer than two valid sessions have no measured spread (0 mm), so they are
            // left out of the averages.
            var measuredPoints = result.Points.Where(p => p.ValidSessionCount > 1).ToList();
            // If no point has two or more sessions, both averages keep their defaults.
            if (measuredPoints.Any())
            {
                result.AverageHorizontalPrecision = measuredPoints.Average(p => p.HorizontalPrecision);
                result.AverageVerticalPrecision = measuredPoints.Average(p => p.VerticalPrecision);
            }

            return result;
        }

        /// <summary>
        /// 標準偏差を計算
        /// </summary>
        private static double CalculateStdDev(IEnumerable<double> values, double mean)
        {
            var list = values.ToList();
            int n = list.Count;
            // A sample deviation needs at least two values. Returning 0 avoids dividing by zero.
            if (n <= 1) return 0;

            double sumSqDiff = list.Sum(v => Math.Pow(v - mean, 2));
            return Math.Sqrt(sumSqDiff / (n - 1));
        }

        /// <summary>
        /// t分布の臨界値を取得
        /// </summary>
        private static double GetTValue(int n)
        {
            // Takes the sample count, not the degrees of freedom. An exact table key is returned
            // directly.
            int df = n - 1;
            if (TDistributionTable.ContainsKey(df))
            {
                return TDistributionTable[df];
            }

            // df below 2 (n = 2, so df = 1) uses 12.706. Above 120, the normal-distribution value
            // 1.96 is used.
            if (df < 2) return 12.706;
            if (df > 120) return 1.96; // 正規分布で近似

            // 線形補間
            var ks = TDistributionTable.Keys.OrderBy(k => k).ToList();
            // The table has no key 0, so a 0 from LastOrDefault or FirstOrDefault means no
            // neighbour was found on that side.
            var lower = ks.LastOrDefault(k => k <= df);
            var upper = ks.FirstOrDefault(k => k > df);

            if (lower == 0) return TDistributionTable[upper];
            if (upper == 0) return TDistributionTable[lower];

            // Linear interpolation between neighbouring keys. For df = 12, it lies between 10
            // (2.228) and 15 (2.131): ratio = 0.4, so t = 2.228 − 0.4 × 0.097 ≈ 2.189.
            double ratio = (double)(df - lower) / (upper - lower);
            return TDistributionTable[lower] + ratio * (TDistributionTable[upper] - TDistributionTable[lower]);
        }

        /// <summary>
        /// 精度（標準偏差から算出した水平距離）を計算
        /// </summary>
        private static void CalculatePrecision(AverageResult result, List<CoordinateObservation> observations)
        {
            // A fixed metres-per-degree factor is used for latitude. For longitude it is scaled by
            // cos(mean latitude), because a degree of longitude shrinks toward the poles.
            double latRad = result.MeanLat * Math.PI / 180;
            double metersPerDegLat = 111_194.92664455873;
            double metersPerDegLon = 111_194.92664455873 * Math.Cos(latRad);

            // 水平方向の精度（標準偏差ベクトル長）
            double sumSq = 0;
            foreach (var obs in observations)
            {
                // Converts each observation's offset from the mean into north and east metres.
                double dNorth = (obs.Lat - result.MeanLat) * metersPerDegLat;
                double dEast = (obs.Lon - result.MeanLon) * metersPerDegLon;
                sumSq += dNorth * dNorth + dEast * dEast;
            }
            // Horizontal precision is the RMS of the 2-D offsets, divided by n rather than n−1,
            // then converted to mm. For example, offsets of 3 mm and 4 mm give √((9+16)/2) ≈ 3.54
            // mm. A single observation gives 0.
            result.HorizontalPrecision = Math.Sqrt(sumSq / observations.Count) * 1000; // mm

            // 垂直方向の精度
            double heightSumSq = observations.Sum(o => Math.Pow(o.Height - result.MeanHeight, 2));
            // Vertical precision is the same RMS in mm, using height offsets from the mean height.
            result.VerticalPrecision = Math.Sqrt(heightSumSq / observations.Count) * 1000; // mm
        }

        /// <summary>
        /// 品質評価
        /// </summary>
        private static void EvaluateQuality(AverageResult result)
        {
            // セッション数が少ない場合
            if (result.ValidSessionCount < 2)
            {
                // Since Calculate returns early on zero sessions, this branch handles exactly one
                // session. It is graded Poor whatever its precision, and it also skips the
                // vertical warning.
                result.QualityGrade = QualityGrade.Poor;
                result.QualityComment = "有効なセッション数が不足しています（2回以上推奨）";
                return;
            }

            // 水平精度による評価
            if (result.HorizontalPrecision <= 5)
            {
                // Horizontal thresholds in mm: up to 5 is Excellent, up to 10 Good, up to 20 Fair,
                // otherwise Poor. For example, 7.3 mm is graded Good.
                result.QualityGrade = QualityGrade.Excellent;
                result.QualityComment = "優秀な精度です";
            }
            else if (result.HorizontalPrecision <= 10)
            {
                result.QualityGrade = QualityGrade.Good;
                result.QualityComment = "良好な精度です";
            }
            else if (result.HorizontalPrecision <= 20)
            {
                result.QualityGrade = QualityGrade.Fair;
                result.QualityComment = "許容範囲の精度です";
            }
            else
            {
                result.QualityGrade = QualityGrade.Poor;
                result.QualityComment = "精度が不足しています。再観測を推奨します";
            }

            // 垂直精度による警告
            if (result.VerticalPrecision > 30)
            {
                // Vertical precision over 30 mm only appends a note; it never changes the grade.
                result.QualityComment += "（垂直精度に注意）";
            }
        }

        /// <summary>
        /// 平均化結果をテキスト形式でエクスポート
        /// </summary>
        public static string ExportToText(MultiPointAverageResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("RTK/VRS 統計平均計算結果");
            sb.AppendLine("========================================");
            sb.AppendLine($"処理日時: {result.ProcessDate}");
            // ProcessedBy is not assigned in CalculateMultiPoint, so this prints whatever the
            // result object already holds.
            sb.AppendLine($"処理ソフト: {result.ProcessedBy}");
            sb.AppendLine();
            sb.AppendLine($"総観測点数: {result.TotalPoints}");
            sb.AppendLine($"品質評価: 優={result.ExcellentCount}, 良={result.GoodCount}, 可={result.FairCount}, 不可={result.PoorCount}");
            sb.AppendLine($"平均水平精度: {result.AverageHorizontalPrecision:F2} mm");
            sb.AppendLine($"平均垂直精度: {result.AverageVerticalPrecision:F2} mm");
            sb.AppendLine();
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("観測点別詳細");
            sb.AppendLine("----------------------------------------");

            foreach (var point in result.Points)
            {
                sb.AppendLine();
                sb.AppendLine($"観測点名: {point.PointName}");
                sb.AppendLine($"  平均座標:");
                // The ± figures are the sample standard deviations, in degrees for lat/lon and in
                // metres for height. They are not the mm precisions or the confidence intervals.
                sb.AppendLine($"    緯度: {point.MeanLat:F9}° (±{point.StdDevLat:F9}°)");
                sb.AppendLine($"    経度: {point.MeanLon:F9}° (±{point.StdDevLon:F9}°)");
                sb.AppendLine($"    楕円体高: {point.MeanHeight:F4} m (±{point.StdDevHeight:F4} m)");
                sb.AppendLine($"  精度:");
                sb.AppendLine($"    水平: {point.HorizontalPrecision:F2} mm");
                sb.AppendLine($"    垂直: {point.VerticalPrecision:F2} mm");
                // Shown as valid count over total, where the total includes invalid, outlier and
                // excluded observations.
                sb.AppendLine($"  セッション数: {point.ValidSessionCount}/{point.TotalSessionCount}");
                sb.AppendLine($"  品質評価: {GetQualityText(point.QualityGrade)} - {point.QualityComment}");
                // Safe to call because Calculate always sets this list to a non-null value.
                if (point.ExcludedSessionIds.Any())
                {
                    sb.AppendLine($"  除外セッション: {string.Join(", ", point.ExcludedSessionIds)}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps each grade to its report label. Any other enum value prints as unknown.
        /// </summary>
        private static string GetQualityText(QualityGrade grade) => grade switch
        {
            QualityGrade.Excellent => "優",
            QualityGrade.Good => "良",
            QualityGrade.Fair => "可",
            QualityGrade.Poor => "不可",
            _ => "不明"
        };
    }
}
