/*
 * Scores each baseline of a network graph for quality and flags the outliers. AnalyzeAllBaselines
 * runs each baseline through a fixed sequence: copy its identifying data, check the fix rate,
 * estimate a residual norm from the variance terms, average the closure error of the loops that
 * contain it, assign a level from the fix rate, then mark it abnormal against absolute thresholds.
 * After every baseline has been scored, a second pass compares residual norms across the whole set
 * and can mark more results abnormal. GetQualitySummary then counts the finished results by level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 基線の品質を詳細に解析するクラス
    /// </summary>
    public class BaselineQualityAnalyzer
    {
        // 品質基準の定数
        private const double FIX_RATE_EXCELLENT = 95.0;
        private const double FIX_RATE_GOOD = 80.0;
        private const double FIX_RATE_FAIR = 60.0;
        /// <summary>
        /// FIX_RATE_THRESHOLD sits below FIX_RATE_FAIR, so a fix rate from 50 up to but not
        /// including 60 is Poor without being abnormal, while anything under 50 is both Poor and
        /// abnormal.
        /// </summary>
        private const double FIX_RATE_THRESHOLD = 50.0;
        /// <summary>
        /// Compared against ResidualNorm: equal variances of 0.0001 give sqrt(0.0001)*3 = 0.03 and
        /// pass, while 0.0004 gives 0.06 and fails.
        /// </summary>
        private const double RESIDUAL_THRESHOLD = 0.05; // 5cm
        /// <summary>
        /// Applied to the ratio of loop closure error to loop length, averaged over the loops that
        /// contain the baseline.
        /// </summary>
        private const double LOOP_ERROR_RATIO_THRESHOLD = 0.5;
        /// <summary>
        /// A z-score limit, applied only after all residual norms are known.
        /// </summary>
        private const double STANDARDIZED_RESIDUAL_THRESHOLD = 3.0;

        /// <summary>
        /// 全基線の品質を解析
        /// </summary>
        public static List<BaselineQualityResult> AnalyzeAllBaselines(NetworkGraph graph)
        {
            var results = new List<BaselineQualityResult>();

            foreach (var baseline in graph.Baselines)
            {
                // Each result is complete here except for StandardizedResidual, which needs every
                // residual norm first.
                var result = AnalyzeBaseline(graph, baseline);
                results.Add(result);
            }

            // 標準化残差の計算（全体を見て外れ値を検出）
            CalculateStandardizedResiduals(results);

            return results;
        }

        /// <summary>
        /// 個別基線の品質解析
        /// </summary>
        private static BaselineQualityResult AnalyzeBaseline(NetworkGraph graph, Baseline baseline)
        {
            // First throws if an endpoint id of the baseline matches no point in the graph.
            var fromPoint = graph.Points.First(p => p.Id == baseline.FromPointId);
            var toPoint = graph.Points.First(p => p.Id == baseline.ToPointId);

            var result = new BaselineQualityResult
            {
                BaselineId = baseline.Id,
                FromPointName = fromPoint.Name,
                ToPointName = toPoint.Name,
                Length = baseline.Length,
                FixRate = baseline.FixRate,
                OriginalBaseline = baseline
            };

            // 1. Fix率による評価
            EvaluateFixRate(result);

            // 2. 残差ノルムの計算（簡易版）
            result.ResidualNorm = CalculateResidualNorm(baseline);

            // 3. ループへの誤差寄与
            result.LoopErrorContribution = CalculateLoopErrorContribution(graph, baseline);

            // 4. 品質レベルの決定
            DetermineQualityLevel(result);

            // 5. 異常値判定
            DetectAbnormality(result);

            return result;
        }

        /// <summary>
        /// Fix率による評価
        /// </summary>
        private static void EvaluateFixRate(BaselineQualityResult result)
        {
            // This step only records a reason, while DetectAbnormality sets IsAbnormal for the
            // same condition later, so both checks must keep the same threshold.
            if (result.FixRate < FIX_RATE_THRESHOLD)
            {
                result.AbnormalReasons.Add($"Fix率が低い ({result.FixRate:F1}% < {FIX_RATE_THRESHOLD}%)");
            }
        }

        /// <summary>
        /// 残差ノルムの計算（簡易版）
        /// </summary>
        private static double CalculateResidualNorm(Baseline baseline)
        {
            // 分散の平均から推定
            return Math.Sqrt((baseline.Sxx + baseline.Syy + baseline.Szz) / 3.0) * 3.0;
        }

        /// <summary>
        /// この基線がループ誤差にどれだけ寄与しているか
        /// </summary>
        private static double CalculateLoopErrorContribution(NetworkGraph graph, Baseline baseline)
        {
            if (graph.Loops.Count == 0)
                return 0;

            // この基線を含むループを探す
            var containingLoops = graph.Loops
                .Where(loop => loop.BaselineIds.Contains(baseline.Id))
                .ToList();

            // Returns 0 both when the graph has no loops and when no loop lists this baseline, so
            // such baselines never trip the loop criterion. Example: loops with closure 0.02 over
            // length 1000 and 0.03 over 1500 both give 0.00002, which averages to 0.00002.
            if (containingLoops.Count == 0)
                return 0;

            // 含まれるループの 閉合差 / ループ総長 の平均
            return containingLoops.Average(loop => loop.ClosureErrorTotal / loop.TotalLength);
        }

        /// <summary>
        /// 標準化残差の計算（外れ値検出用）
        /// </summary>
        private static void CalculateStandardizedResiduals(List<BaselineQualityResult> results)
        {
            if (results.Count == 0)
                return;

            // 残差ノルムの平均と標準偏差
            double meanResidual = results.Average(r => r.ResidualNorm);
            // Population standard deviation (divides by n). Example: norms 0.01, 0.01, 0.01 and
            // 0.10 have mean 0.0325 and deviation about 0.039, so the last one scores about 1.73.
            double stdDev = Math.Sqrt(results.Average(r => Math.Pow(r.ResidualNorm - meanResidual, 2)));

            // When all norms are equal the deviation is zero; using 1.0 instead avoids a division
            // by zero and makes every standardized residual 0.
            if (stdDev < 1e-10)
                stdDev = 1.0;

            // 各基線の標準化残差
            foreach (var result in results)
            {
                // This is filled in only after every baseline has been analyzed, so
                // DetectAbnormality never sees it; the threshold is applied here instead.
                result.StandardizedResidual = (result.ResidualNorm - meanResidual) / stdDev;
                // Only positive deviations are flagged. With the population deviation, a single
                // outlier among n values reaches at most sqrt(n-1), so with 10 or fewer results
                // this limit of 3 cannot be exceeded.
                if (result.StandardizedResidual > STANDARDIZED_RESIDUAL_THRESHOLD)
                {
                    result.IsAbnormal = true;
                    // Overrides whatever level the fix rate or DetectAbnormality assigned.
                    result.QualityLevel = QualityLevel.Abnormal;
                    result.AbnormalReasons.Add($"標準化残差が大きい ({result.StandardizedResidual:F2} > {STANDARDIZED_RESIDUAL_THRESHOLD})");
                }
            }
        }

        /// <summary>
        /// 品質レベルの決定
        /// </summary>
        private static void DetermineQualityLevel(BaselineQualityResult result)
        {
            // Thresholds are inclusive: exactly 95 is Excellent, 85 is Good, 60 is Fair and 59.9
            // is Poor.
            if (result.FixRate >= FIX_RATE_EXCELLENT)
            {
                result.QualityLevel = QualityLevel.Excellent;
            }
            else if (result.FixRate >= FIX_RATE_GOOD)
            {
                result.QualityLevel = QualityLevel.Good;
            }
            else if (result.FixRate >= FIX_RATE_FAIR)
            {
                result.QualityLevel = QualityLevel.Fair;
            }
            else
            {
                result.QualityLevel = QualityLevel.Poor;
            }
        }

        /// <summary>
        /// 異常値判定（複数の基準を組み合わせ）
        /// </summary>
        private static void DetectAbnormality(BaselineQualityResult result)
        {
            // 基準1: Fix率が低い
            if (result.FixRate < FIX_RATE_THRESHOLD)
            {
                // No reason is added here because EvaluateFixRate already recorded one for this
                // condition.
                result.IsAbnormal = true;
            }

            // 基準2: 残差が大きい
            if (result.ResidualNorm > RESIDUAL_THRESHOLD)
            {
                result.IsAbnormal = true;
                result.AbnormalReasons.Add($"残差が大きい ({result.ResidualNorm:F4}m > {RESIDUAL_THRESHOLD}m)");
            }

            // 基準3: ループ誤差への寄与が大きい
            if (result.LoopErrorContribution > LOOP_ERROR_RATIO_THRESHOLD)
            {
                result.IsAbnormal = true;
                result.AbnormalReasons.Add($"ループ誤差への寄与が大きい ({result.LoopErrorContribution:F4})");
            }

            // 品質レベルを異常に設定
            if (result.IsAbnormal)
            {
                // Abnormal replaces the fix-rate level, so IsAbnormal and the Abnormal level
                // always go together, and the level counts in the summary exclude abnormal
                // baselines.
                result.QualityLevel = QualityLevel.Abnormal;
            }
        }

        /// <summary>
        /// 解析結果のサマリーを取得
        /// </summary>
        public static QualitySummary GetQualitySummary(List<BaselineQualityResult> results)
        {
            // The list must not be empty: Average throws on an empty sequence, although the counts
            // would simply be 0.
            return new QualitySummary
            {
                TotalBaselines = results.Count,
                ExcellentCount = results.Count(r => r.QualityLevel == QualityLevel.Excellent),
                GoodCount = results.Count(r => r.QualityLevel == QualityLevel.Good),
                FairCount = results.Count(r => r.QualityLevel == QualityLevel.Fair),
                PoorCount = results.Count(r => r.QualityLevel == QualityLevel.Poor),
                AbnormalCount = results.Count(r => r.IsAbnormal),
                AverageFixRate = results.Average(r => r.FixRate),
                AverageResidual = results.Average(r => r.ResidualNorm)
            };
        }
    }

    /// <summary>
    /// 品質解析のサマリー
    /// </summary>
    public class QualitySummary
    {
        public int TotalBaselines { get; set; }
        public int ExcellentCount { get; set; }
        public int GoodCount { get; set; }
        public int FairCount { get; set; }
        public int PoorCount { get; set; }
        public int AbnormalCount { get; set; }
        public double AverageFixRate { get; set; }
        public double AverageResidual { get; set; }

        /// <summary>
        /// Example: 3 abnormal out of 12 gives 25; with no baselines it returns 0 rather than
        /// dividing by zero.
        /// </summary>
        public double AbnormalRate => TotalBaselines > 0 ? (AbnormalCount / (double)TotalBaselines) * 100 : 0;
    }
}
