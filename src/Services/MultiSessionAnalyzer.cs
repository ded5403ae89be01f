/*
 * Aggregates coordinate results from several observation sessions into per-point statistics, and
 * checks sessions for usability and for agreement with each other. ValidateSession sets IsValid,
 * the point counts and AverageFixRate on a session. CombineSessions and CalculatePointStatistics
 * read IsValid, and CheckConsistency reads AverageFixRate, so sessions are expected to be
 * validated before the other calls. CombineSessions collects every distinct FileName across all
 * sessions. For each name, CalculatePointStatistics parses that point's string coordinates from
 * each valid session into observations, and CalculateStatistics then derives the means and
 * spreads. CheckConsistency compares point counts, point-name sets and average fix rates, and
 * returns readable issue messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 複数セッション統合解析エンジン
    /// </summary>
    public class MultiSessionAnalyzer
    {
        /// <summary>
        /// 複数のセッション結果を統合
        /// </summary>
        public static MultiSessionResult CombineSessions(List<SessionResult> sessions)
        {
            // ValidSessions only counts sessions already marked IsValid; nothing here validates
            // them.
            var result = new MultiSessionResult
            {
                Sessions = sessions,
                TotalSessions = sessions.Count,
                ValidSessions = sessions.Count(s => s.IsValid)
            };

            // 全観測点名を収集
            var allPointNames = sessions
                .SelectMany(s => s.Results)
                .Select(r => r.FileName)
                .Distinct()
                .ToList();

            // 各観測点の統計を計算
            foreach (var pointName in allPointNames)
            {
                // Names are gathered from invalid sessions too, so a point seen only in invalid
                // sessions still gets an entry, with zero observations and default means.
                var stats = CalculatePointStatistics(pointName, sessions);
                result.PointStats[pointName] = stats;
            }

            return result;
        }

        /// <summary>
        /// 個別観測点の統計を計算
        /// </summary>
        private static PointStatistics CalculatePointStatistics(string pointName, List<SessionResult> sessions)
        {
            var stats = new PointStatistics { PointName = pointName };

            // セッション毎の座標を収集
            foreach (var session in sessions.Where(s => s.IsValid))
            {
                // Only the first result with a matching FileName in a session is used; later
                // duplicates in the same session are ignored.
                var result = session.Results.FirstOrDefault(r => r.FileName == pointName);
                // "-" marks a missing coordinate, and such a result adds no observation; FixRate
                // is not checked here.
                if (result != null && result.Lat != "-" && result.Lon != "-" && result.Hgt != "-")
                {
                    try
                    {
                        // If any of the four fields fails to parse, the catch below drops the
                        // whole observation for that session, not just the bad field.
                        var obs = new CoordinateObservation
                        {
                            SessionNo = session.SessionNo,
                            Lat = double.Parse(result.Lat),
                            Lon = double.Parse(result.Lon),
                            Height = double.Parse(result.Hgt),
                            FixRate = double.Parse(result.FixRate),
                            IsValid = true
                        };
                        stats.Observations.Add(obs);
                    }
                    catch (Exception)
                    {
                        // パース失敗 - スキップ
                    }
                }
            }

            // Every observation added above has IsValid true, so the total and valid counts are
            // equal at this point.
            stats.TotalObservationCount = stats.Observations.Count;
            stats.ValidObservationCount = stats.Observations.Count(o => o.IsValid);

            // 有効な観測値から統計を計算
            if (stats.Observations.Any())
            {
                // A point with no parsed observation keeps its default means and spreads.
                CalculateStatistics(stats);
            }

            return stats;
        }

        /// <summary>
        /// 平均値・標準偏差・RMSを計算
        /// </summary>
        private static void CalculateStatistics(PointStatistics stats)
        {
            // Observations flagged IsOutlier stay in the counts above but are left out of the
            // means and spreads.
            var validObs = stats.Observations
                .Where(o => o.IsValid && !o.IsOutlier)
                .ToList();

            if (!validObs.Any())
                return;

            // 平均値
            stats.MeanLat = validObs.Average(o => o.Lat);
            stats.MeanLon = validObs.Average(o => o.Lon);
            stats.MeanHeight = validObs.Average(o => o.Height);

            // With a single observation, the spreads keep their defaults and are not computed.
            if (validObs.Count > 1)
            {
                // 標準偏差
                stats.StdDevLat = CalculateStdDev(validObs.Select(o => o.Lat), stats.MeanLat);
                stats.StdDevLon = CalculateStdDev(validObs.Select(o => o.Lon), stats.MeanLon);
                stats.StdDevHeight = CalculateStdDev(validObs.Select(o => o.Height), stats.MeanHeight);

                // 二乗平均平方根（RMS）
                stats.RmsLat = CalculateRms(validObs.Select(o => o.Lat), stats.MeanLat);
                stats.RmsLon = CalculateRms(validObs.Select(o => o.Lon), stats.MeanLon);
                stats.RmsHeight = CalculateRms(validObs.Select(o => o.Height), stats.MeanHeight);
            }
        }

        /// <summary>
        /// 標準偏差を計算
        /// </summary>
        private static double CalculateStdDev(IEnumerable<double> values, double mean)
        {
            // Population form, dividing by n rather than n−1. Example: values 1, 2, 3 with mean 2
            // give squares 1, 0, 1, average 0.667, result 0.816.
            var squaredDiffs = values.Select(v => Math.Pow(v - mean, 2));
            return Math.Sqrt(squaredDiffs.Average());
        }

        /// <summary>
        /// 二乗平均平方根（RMS）を計算
        /// </summary>
        private static double CalculateRms(IEnumerable<double> values, double mean)
        {
            // Same arithmetic as CalculateStdDev (root mean square of deviations from the mean),
            // so each Rms value equals the matching StdDev for the same inputs.
            var squaredDiffs = values.Select(v => Math.Pow(v - mean, 2));
            return Math.Sqrt(squaredDiffs.Average());
        }

        /// <summary>
        /// セッションの一貫性を検証
        /// </summary>
        public static void ValidateSession(SessionResult session)
        {
            // Checked first, so a session whose RAW directory is missing fails even if it holds
            // results.
            if (!System.IO.Directory.Exists(session.RawDir))
            {
                session.IsValid = false;
                session.ErrorMessage = "RAWフォルダが存在しません";
                // Each failure branch returns before TotalPoints, ValidPoints and AverageFixRate
                // are written, so those keep whatever values they had.
                return;
            }

            if (session.Results.Count == 0)
            {
                session.IsValid = false;
                session.ErrorMessage = "解析結果が空です";
                return;
            }

            // Fix率が0%のものを除外
            var validResults = session.Results
                .Where(r => r.FixRate != "0.0" && r.Status != "失敗")
                .ToList();

            // The filter compares the exact string "0.0", so a zero written as "0" or "0.00" still
            // counts as a valid result.
            if (validResults.Count == 0)
            {
                session.IsValid = false;
                session.ErrorMessage = "有効な解析結果がありません";
                return;
            }

            session.TotalPoints = session.Results.Count;
            session.ValidPoints = validResults.Count;
            // A FixRate that does not parse counts as 0 in the average. Example: "90.0" and "abc"
            // average to 45.
            session.AverageFixRate = validResults.Average(r => double.TryParse(r.FixRate, out var v) ? v : 0);
            session.IsValid = true;
        }

        /// <summary>
        /// 複数セッション間の一貫性を検証
        /// </summary>
        public static List<string> CheckConsistency(List<SessionResult> sessions)
        {
            var issues = new List<string>();

            // Fewer than two sessions have nothing to compare, so an empty list is returned.
            if (sessions.Count < 2)
                return issues;

            // 観測点数の確認
            var pointCounts = sessions.Select(s => s.Results.Count).Distinct().ToList();
            // Example: counts 10, 10, 9 give distinct values [10, 9], and the message lists "10,
            // 9".
            if (pointCounts.Count > 1)
            {
                issues.Add($"セッション間で観測点数が異なります（{string.Join(", ", pointCounts)}点）");
            }

            // 観測点名の一致確認
            var firstSessionPoints = sessions[0].Results.Select(r => r.FileName).OrderBy(n => n).ToList();
            for (int i = 1; i < sessions.Count; i++)
            {
                var thisSessionPoints = sessions[i].Results.Select(r => r.FileName).OrderBy(n => n).ToList();
                // Both name lists are sorted, so order does not matter, but a repeated name in one
                // session makes the lists differ.
                if (!firstSessionPoints.SequenceEqual(thisSessionPoints))
                {
                    // i + 1 is the 1-based session number; session 1 is the reference every other
                    // session is compared against.
                    issues.Add($"セッション{i + 1}の観測点名が一致しません");
                }
            }

            // Fix率の確認
            var fixRates = sessions.Select(s => s.AverageFixRate).ToList();
            var maxFixRate = fixRates.Max();
            var minFixRate = fixRates.Min();
            // The threshold is in percentage points of AverageFixRate. Example: averages of 60.0
            // and 95.0 differ by 35 and are reported.
            if (maxFixRate - minFixRate > 30) // 30%以上の差
            {
                issues.Add($"セッション間でFix率に大きな差があります（{minFixRate:F1}% 〜 {maxFixRate:F1}%）");
            }

            return issues;
        }
    }
}
