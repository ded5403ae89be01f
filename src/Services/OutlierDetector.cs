/*
 * Flags outlying sessions among one point's repeated latitude, longitude and height observations,
 * and reports statistics before and after removing them. DetectOutliers is the entry point. It
 * builds the first summary, then hands the observations to either the Grubbs path or the
 * fixed-sigma path. Both paths set IsOutlier and OutlierReason on the observation objects
 * themselves and append OutlierSession entries to the report. The observations that stay unflagged
 * then feed the second summary. The flags are written into stats.Observations, so they remain
 * after the call, and the final filter also honours any flags that were already set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 外れ値検出サービス
    /// </summary>
    public class OutlierDetector
    {
        /// <summary>
        /// Grubbs検定または標準偏差で外れ値を検出
        /// </summary>
        public static OutlierReport DetectOutliers(PointStatistics stats, 
            double threshold = 2.5, 
            bool useGrubbsTest = true)
        {
            // The report's identifying fields are filled before the size check, so even a
            // too-short input returns a report that names the point and the method.
            var report = new OutlierReport
            {
                PointName = stats.PointName,
                TotalObservations = stats.Observations.Count,
                TestMethod = useGrubbsTest ? "Grubbs" : "Standard Deviation",
                TestThreshold = threshold
            };

            // With fewer than three observations neither test runs and no flag is set.
            // OutlierCount is left unassigned, and both summaries refer to the same object.
            if (stats.Observations.Count < 3)
            {
                report.Summary = CreateSummary(stats.Observations);
                report.SummaryAfterRemoval = report.Summary;
                return report;
            }

            report.Summary = CreateSummary(stats.Observations);

            // 外れ値判定
            if (useGrubbsTest)
            {
                // Whichever test runs marks the observations in place, and the filter below relies
                // on that.
                DetectOutliersGrubbs(stats, report);
            }
            else
            {
                DetectOutliersStdDev(stats, report, threshold);
            }

            // 外れ値を除いた統計量を算出
            var cleanedObs = stats.Observations.Where(o => !o.IsOutlier).ToList();
            // cleanedObs keeps every observation whose IsOutlier is false. If all of them were
            // flagged the list is empty, and CreateSummary returns a default summary.
            report.SummaryAfterRemoval = CreateSummary(cleanedObs);
            // This counts report entries, that is sessions. A session that Grubbs flags on two
            // components is still one entry.
            report.OutlierCount = report.DetectedOutliers.Count;

            return report;
        }

        /// <summary>
        /// Grubbs検定
        /// </summary>
        private static void DetectOutliersGrubbs(
            PointStatistics stats, 
            OutlierReport report)
        {
            // Only the list is copied; the elements are the same objects, so flags set through obs
            // show up in stats.Observations.
            var obs = new List<CoordinateObservation>(stats.Observations);
            
            // Grubbs検定の臨界値 (α = 0.05)
            var criticalValue = GetGrubbsCriticalValue(obs.Count);

            // 緯度
            DetectOutliersForComponent(obs, o => o.Lat, "緯度", 
                criticalValue, report, OutlierType.LatitudeOutlier);

            // 経度
            DetectOutliersForComponent(obs, o => o.Lon, "経度", 
                criticalValue, report, OutlierType.LongitudeOutlier);

            // 高さ
            DetectOutliersForComponent(obs, o => o.Height, "高さ", 
                criticalValue, report, OutlierType.HeightOutlier);
        }

        /// <summary>
        /// コンポーネント毎の外れ値検出（Grubbs）
        /// </summary>
        private static void DetectOutliersForComponent(
            List<CoordinateObservation> observations,
            Func<CoordinateObservation, double> selector,
            string componentName,
            double criticalValue,
            OutlierReport report,
            OutlierType type)
        {
            var values = observations.Select(selector).ToList();
            var mean = values.Average();
            // The critical values are for the sample standard deviation (n − 1).
            var stdDev = Math.Sqrt(values.Sum(v => Math.Pow(v - mean, 2)) / (values.Count - 1));

            // A constant component has zero spread. Returning here avoids dividing by zero, and no
            // session is flagged for that component.
            if (stdDev < 1e-10) return;

            double maxDeviation = 0;
            int outlierIndex = -1;

            // The strict > keeps the first index when deviations tie. Only the single most extreme
            // value is tested, so each component flags at most one session per call, and at most
            // three sessions are flagged overall.
            for (int i = 0; i < values.Count; i++)
            {
                var deviation = Math.Abs(values[i] - mean);
                if (deviation > maxDeviation)
                {
                    maxDeviation = deviation;
                    outlierIndex = i;
                }
            }

            // Example with five values 0, 0, 0, 0, 10: the mean is 2, the squared deviations sum
            // to 80, and 80/4 = 20, so s ≈ 4.472. G = 8/4.472 ≈ 1.789, which exceeds the table
            // value 1.715 for n = 5, so the last value is flagged.
            var testStatistic = maxDeviation / stdDev;

            if (testStatistic > criticalValue)
            {
                var outlierObs = observations[outlierIndex];
                
                // 既存の外れ値リストを確認
                var existingOutlier = report.DetectedOutliers
                    .FirstOrDefault(o => o.SessionNo == outlierObs.SessionNo);

                // Components are checked in the order latitude, longitude, height. A session that
                // an earlier component already flagged is not added again. Its report entry
                // becomes MultipleOutlier and its Reason is extended, while the observation's
                // OutlierReason keeps the first text.
                if (existingOutlier != null)
                {
                    // 複合的外れ値
                    existingOutlier.Type = OutlierType.MultipleOutlier;
                    existingOutlier.Reason += $"; {componentName}外れ値";
                }
                else
                {
                    outlierObs.IsOutlier = true;
                    outlierObs.OutlierReason = $"{componentName}が外れ値（Grubbs検定）";

                    // Only the tested component's deviation is stored, as an absolute value; the
                    // other two deviation fields are 0.
                    report.DetectedOutliers.Add(new OutlierSession
                    {
                        SessionNo = outlierObs.SessionNo,
                        Lat = outlierObs.Lat,
                        Lon = outlierObs.Lon,
                        Height = outlierObs.Height,
                        DeviationLat = type == OutlierType.LatitudeOutlier ? maxDeviation : 0,
                        DeviationLon = type == OutlierType.LongitudeOutlier ? maxDeviation : 0,
                        DeviationHeight = type == OutlierType.HeightOutlier ? maxDeviation : 0,
                        TestStatistic = testStatistic,
                        CriticalValue = criticalValue,
                        Reason = $"{componentName}: Grubbs統計量 {testStatistic:F3} > {criticalValue:F3}",
                        Type = type
                    });
                }
            }
        }

        /// <summary>
        /// 標準偏差による外れ値検出
        /// </summary>
        private static void DetectOutliersStdDev(
            PointStatistics stats, 
            OutlierReport report,
            double threshold)
        {
            // The list is copied but the objects are shared, so setting ob.IsOutlier below marks
            // stats.Observations.
            var obs = new List<CoordinateObservation>(stats.Observations);

            var meanLat = obs.Average(o => o.Lat);
            var meanLon = obs.Average(o => o.Lon);
            var meanHeight = obs.Average(o => o.Height);

            // These σ values use the population form, dividing by the count, unlike the n − 1 form
            // in the Grubbs path.
            var stdDevLat = CalculateStdDev(obs.Select(o => o.Lat), meanLat);
            var stdDevLon = CalculateStdDev(obs.Select(o => o.Lon), meanLon);
            var stdDevHeight = CalculateStdDev(obs.Select(o => o.Height), meanHeight);

            foreach (var ob in obs)
            {
                bool isOutlier = false;
                List<string> reasons = new();
                // LatitudeOutlier is kept only when latitude alone exceeds the threshold; the
                // longitude and height steps overwrite it.
                OutlierType outlierType = OutlierType.LatitudeOutlier;

                // 緯度
                var devLat = Math.Abs(ob.Lat - meanLat) / stdDevLat;
                // If a component is constant its σ is 0, so 0/0 is NaN and the comparison is
                // false. With the population σ a single z cannot exceed √(n−1), so at the default
                // threshold of 2.5 nothing can be flagged when n ≤ 7 (√6 ≈ 2.449).
                if (devLat > threshold)
                {
                    isOutlier = true;
                    reasons.Add($"緯度: {devLat:F2}σ");
                }

                // 経度
                var devLon = Math.Abs(ob.Lon - meanLon) / stdDevLon;
                if (devLon > threshold)
                {
                    isOutlier = true;
                    reasons.Add($"経度: {devLon:F2}σ");
                    // The type becomes MultipleOutlier as soon as a second reason exists. For
                    // example, latitude and height over the threshold with longitude under it
                    // gives two reasons at the height step, so the result is MultipleOutlier.
                    outlierType = isOutlier && reasons.Count > 1 
                        ? OutlierType.MultipleOutlier 
                        : OutlierType.LongitudeOutlier;
                }

                // 高さ
                var devHeight = Math.Abs(ob.Height - meanHeight) / stdDevHeight;
                if (devHeight > threshold)
                {
                    isOutlier = true;
                    reasons.Add($"高さ: {devHeight:F2}σ");
                    outlierType = isOutlier && reasons.Count > 1 
                        ? OutlierType.MultipleOutlier 
                        : OutlierType.HeightOutlier;
                }

                if (isOutlier)
                {
                    ob.IsOutlier = true;
                    ob.OutlierReason = string.Join(", ", reasons);

                    // Unlike the Grubbs entries, all three deviations are stored here, signed.
                    // TestStatistic is the largest of the three z values.
                    report.DetectedOutliers.Add(new OutlierSession
                    {
                        SessionNo = ob.SessionNo,
                        Lat = ob.Lat,
                        Lon = ob.Lon,
                        Height = ob.Height,
                        DeviationLat = ob.Lat - meanLat,
                        DeviationLon = ob.Lon - meanLon,
                        DeviationHeight = ob.Height - meanHeight,
                        TestStatistic = Math.Max(devLat, Math.Max(devLon, devHeight)),
                        CriticalValue = threshold,
                        Reason = string.Join(", ", reasons),
                        Type = outlierType
                    });
                }
            }
        }

        /// <summary>
        /// Grubbs検定の臨界値表
        /// </summary>
        private static readonly Dictionary<int, double> GrubbsCriticalValues = new()
        {
            { 3, 1.155 },
            { 4, 1.481 },
            { 5, 1.715 },
            { 6, 1.887 },
            { 7, 2.020 },
            { 8, 2.126 },
            { 9, 2.215 },
            { 10, 2.290 },
            { 11, 2.355 },
            { 12, 2.412 },
            { 13, 2.462 },
            { 14, 2.507 },
            { 15, 2.549 },
            { 16, 2.585 },
            { 17, 2.620 },
            { 18, 2.651 },
            { 19, 2.681 },
            { 20, 2.709 },
            { 25, 2.822 },
            { 30, 2.908 }
        };

        /// <summary>
        /// Looks up the critical value for sample size n, using the table where n is a key.
        /// DetectOutliers only reaches this with n ≥ 3.
        /// </summary>
        private static double GetGrubbsCriticalValue(int n)
        {
            if (GrubbsCriticalValues.ContainsKey(n))
                return GrubbsCriticalValues[n];

            // Sizes outside 3 to 30 are clamped to the first or last table entry.
            if (n < 3) return 1.155;
            if (n > 30) return 2.908;

            // 線形補間
            var keys = GrubbsCriticalValues.Keys.OrderBy(k => k).ToList();
            // LastOrDefault and FirstOrDefault return 0 when no key qualifies, and the checks
            // below treat 0 as a missing neighbour. Example for n = 22: lower is 20 and upper is
            // 25, ratio = 0.4, giving 2.709 + 0.4 × 0.113 ≈ 2.754.
            var lower = keys.LastOrDefault(k => k < n);
            var upper = keys.FirstOrDefault(k => k > n);

            if (lower == 0) return GrubbsCriticalValues[upper];
            if (upper == 0) return GrubbsCriticalValues[lower];

            var ratio = (double)(n - lower) / (upper - lower);
            return GrubbsCriticalValues[lower] + ratio * (GrubbsCriticalValues[upper] - GrubbsCriticalValues[lower]);
        }

        /// <summary>
        /// 統計量を作成
        /// </summary>
        private static StatisticalSummary CreateSummary(List<CoordinateObservation> observations)
        {
            // An empty list returns a default summary; Average, Min and Max below would throw on
            // an empty sequence.
            if (!observations.Any())
                return new StatisticalSummary();

            var lats = observations.Select(o => o.Lat).ToList();
            var lons = observations.Select(o => o.Lon).ToList();
            var heights = observations.Select(o => o.Height).ToList();

            var meanLat = lats.Average();
            var meanLon = lons.Average();
            var meanHeight = heights.Average();

            return new StatisticalSummary
            {
                Count = observations.Count,
                MeanLat = meanLat,
                MeanLon = meanLon,
                MeanHeight = meanHeight,
                StdDevLat = CalculateStdDev(lats, meanLat),
                StdDevLon = CalculateStdDev(lons, meanLon),
                StdDevHeight = CalculateStdDev(heights, meanHeight),
                MinLat = lats.Min(),
                MaxLat = lats.Max(),
                MinLon = lons.Min(),
                MaxLon = lons.Max(),
                MinHeight = heights.Min(),
                MaxHeight = heights.Max(),
                RmsLat = CalculateRms(lats, meanLat),
                RmsLon = CalculateRms(lons, meanLon),
                RmsHeight = CalculateRms(heights, meanHeight)
            };
        }

        /// <summary>
        /// Takes the square root of the mean squared deviation, dividing by the count (the
        /// population form).
        /// </summary>
        private static double CalculateStdDev(IEnumerable<double> values, double mean)
        {
            return Math.Sqrt(values.Average(v => Math.Pow(v - mean, 2)));
        }

        /// <summary>
        /// Evaluates the same expression as CalculateStdDev, the root mean square of deviations
        /// from the given mean.
        /// </summary>
        private static double CalculateRms(IEnumerable<double> values, double mean)
        {
            return Math.Sqrt(values.Average(v => Math.Pow(v - mean, 2)));
        }
    }
}
