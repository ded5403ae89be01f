/*
 * Turns a baseline network graph into a report that says whether a one-point-fixed network
 * adjustment can proceed. PrepareForAdjustment runs these stages in order: quality analysis,
 * strategy-based baseline selection, building a reduced graph, setting and validating constraints,
 * and a degrees-of-freedom check. Each stage writes into one shared PreparationReport and appends
 * a line to its step log. PrepareWithCustomSelection replaces the selection stage with
 * caller-chosen baseline IDs and stops after constraint validation. DiagnosePreparation reads a
 * finished report and turns threshold checks into warnings and recommendations.
 */
using BaselineSolver.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 網図から平均計算（調整計算）への橋渡しサービス
    /// 
    /// 役割:
    /// 1. 外部観測結果の品質評価
    /// 2. 網図の最適化（基線選択）
    /// 3. 調整計算用データの生成
    /// </summary>
    public class AdjustmentPreparationService
    {
        /// <summary>
        /// 調整計算用データを自動生成
        /// </summary>
        public static PreparationReport PrepareForAdjustment(
            NetworkGraph graph,
            int fixedPointId,
            SelectionStrategy strategy = SelectionStrategy.Hybrid)
        {
            // The report is created before the try block so the input counts are kept, and the
            // report can still be returned with its warnings if a later stage throws.
            var report = new PreparationReport
            {
                OriginalGraph = graph,
                TotalBaselines = graph.Baselines.Count,
                TotalPoints = graph.Points.Count
            };

            // Any exception from the stages below becomes a warning with IsReadyForAdjustment
            // false, so callers get a report instead of an exception; stages finished before the
            // throw keep their results in the report.
            try
            {
                // ========================================
                // Step 1: 基線品質評価
                // ========================================
                report.PreparationSteps.Add("基線品質評価を実行");
                // Quality results are computed first because the selection step takes them as
                // input.
                report.QualityResults = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph);
                report.QualitySummary = BaselineQualityAnalyzer.GetQualitySummary(
                    report.QualityResults);

                // 異常基線の報告
                if (report.QualitySummary.AbnormalCount > 0)
                {
                    report.Warnings.Add(
                        $"異常基線が {report.QualitySummary.AbnormalCount} 本検出されました " +
                        $"({report.QualitySummary.AbnormalRate:F1}%)");
                }

                // ========================================
                // Step 2: 最適な基線を選択
                // ========================================
                report.PreparationSteps.Add($"基線選択を実行（戦略: {strategy}）");
                // Selection receives both the graph and the quality results; the counts and
                // average copied next come from its result, not from the graph.
                report.SelectionResult = BaselineSelectionOptimizer.SelectBaselines(
                    graph, report.QualityResults, strategy);

                report.FinalBaselineCount = report.SelectionResult.SelectedCount;
                report.RemovedBaselineCount = report.SelectionResult.RejectedCount;
                report.AverageFixRate = report.SelectionResult.AverageFixRate;

                // 除外された基線の報告
                if (report.RemovedBaselineCount > 0)
                {
                    report.PreparationSteps.Add(
                        $"{report.RemovedBaselineCount} 本の基線を除外しました");
                }

                // ========================================
                // Step 3: 調整用網図を作成
                // ========================================
                report.PreparationSteps.Add("調整用網図を作成");
                // The adjusted graph holds only the selected baselines, so the constraints and
                // redundancy computed below describe the reduced network.
                report.AdjustedGraph = CreateAdjustedGraph(graph, report.SelectionResult);

                // ========================================
                // Step 4: 拘束条件を設定
                // ========================================
                report.PreparationSteps.Add("拘束条件を設定");
                // The fixed point is identified by ID, and the mode here is always OnePointFixed
                // regardless of how many points are flagged IsFixed.
                report.Constraints = AdjustmentConstraints.FromNetworkGraph(
                    report.AdjustedGraph,
                    fixedPointId: fixedPointId,
                    mode: AdjustmentMode.OnePointFixed
                );

                // When validation fails, its errors are moved into Warnings and the method returns
                // before redundancy is computed, so ExpectedRedundancy stays 0 and no summary
                // lines are added.
                var validation = report.Constraints.Validate();
                if (!validation.IsValid)
                {
                    report.IsReadyForAdjustment = false;
                    report.Warnings.AddRange(validation.Errors);
                    return report;
                }

                if (validation.HasWarnings)
                {
                    report.Warnings.AddRange(validation.Warnings);
                }

                // ========================================
                // Step 5: 冗長度計算
                // ========================================
                int estimatedObservations = report.FinalBaselineCount * 3; // X, Y, Z
                // Each selected baseline contributes three components, so 12 baselines give 36
                // observations; the constraints object turns that count into degrees of freedom.
                report.ExpectedRedundancy = report.Constraints.CalculateDegreesOfFreedom(
                    estimatedObservations);

                report.PreparationSteps.Add(
                    $"冗長度を計算: {report.ExpectedRedundancy}");

                // A negative value means fewer observations than unknowns; the report is returned
                // as not ready and without the summary.
                if (report.ExpectedRedundancy < 0)
                {
                    report.IsReadyForAdjustment = false;
                    report.Warnings.Add("観測量が不足しています。基線を追加してください。");
                    return report;
                }

                // Zero redundancy still counts as ready, but with a warning, because a solution
                // exists with no surplus for precision estimates.
                if (report.ExpectedRedundancy == 0)
                {
                    report.Warnings.Add("冗長度が0です。網平均計算は可能ですが、" +
                                      "精度評価ができません。");
                }

                // ========================================
                // Step 6: 準備完了
                // ========================================
                report.IsReadyForAdjustment = true;
                // The summary is appended only on this success path, after the completion line.
                report.PreparationSteps.Add("調整準備が完了しました");

                // サマリー情報を追加
                AddSummaryInfo(report);
            }
            catch (Exception ex)
            {
                report.IsReadyForAdjustment = false;
                report.Warnings.Add($"準備処理中にエラーが発生しました: {ex.Message}");
            }

            return report;
        }

        /// <summary>
        /// カスタム選択結果から準備
        /// </summary>
        public static PreparationReport PrepareWithCustomSelection(
            NetworkGraph graph,
            List<int> selectedBaselineIds,
            int fixedPointId)
        {
            // Same report setup as above, but there is no try/catch here, so exceptions from
            // analysis, graph building or constraint creation reach the caller.
            var report = new PreparationReport
            {
                OriginalGraph = graph,
                TotalBaselines = graph.Baselines.Count,
                TotalPoints = graph.Points.Count
            };

            // 品質評価
            report.QualityResults = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph);
            report.QualitySummary = BaselineQualityAnalyzer.GetQualitySummary(
                report.QualityResults);

            // カスタム選択結果を作成
            var selectedSet = new HashSet<int>(selectedBaselineIds);
            // IDs go through a HashSet, so duplicates collapse and IDs absent from the graph are
            // ignored; every graph baseline lands in exactly one of the two lists, and the
            // strategy is labelled Hybrid although no strategy ran.
            report.SelectionResult = new SelectionResult
            {
                Strategy = SelectionStrategy.Hybrid,
                TotalBaselines = graph.Baselines.Count,
                SelectedBaselines = graph.Baselines.Where(b => selectedSet.Contains(b.Id)).ToList(),
                RejectedBaselines = graph.Baselines.Where(b => !selectedSet.Contains(b.Id)).ToList()
            };
            report.SelectionResult.SelectedCount = report.SelectionResult.SelectedBaselines.Count;
            report.SelectionResult.RejectedCount = report.SelectionResult.RejectedBaselines.Count;
            // An empty selection gives an average of 0 instead of throwing, because Average fails
            // on an empty sequence; the report-level counts and AverageFixRate are left at their
            // defaults, so these figures live only in SelectionResult.
            report.SelectionResult.AverageFixRate = report.SelectionResult.SelectedBaselines.Any()
                ? report.SelectionResult.SelectedBaselines.Average(b => b.FixRate)
                : 0;

            report.AdjustedGraph = CreateAdjustedGraph(graph, report.SelectionResult);

            // 拘束条件
            report.Constraints = AdjustmentConstraints.FromNetworkGraph(
                report.AdjustedGraph,
                fixedPointId: fixedPointId,
                mode: AdjustmentMode.OnePointFixed
            );

            var validation = report.Constraints.Validate();
            // Readiness here depends only on constraint validation; validation warnings are not
            // copied, and ExpectedRedundancy keeps its default 0.
            report.IsReadyForAdjustment = validation.IsValid;

            if (!validation.IsValid)
            {
                report.Warnings.AddRange(validation.Errors);
            }

            return report;
        }

        /// <summary>
        /// 調整用網図を作成
        /// </summary>
        private static NetworkGraph CreateAdjustedGraph(NetworkGraph originalGraph,
                                                        SelectionResult selection)
        {
            // Points and selected baselines are copied into new lists, so adding or removing
            // entries leaves the original graph's lists intact, though the point and baseline
            // objects themselves are shared.
            var adjustedGraph = new NetworkGraph
            {
                Points = new List<SurveyPoint>(originalGraph.Points),
                Baselines = new List<Baseline>(selection.SelectedBaselines),
                Loops = new List<NetworkLoop>()
            };
            // Counts, independent baselines and redundancy are computed after both lists are
            // assigned, so they reflect the reduced baseline set; Loops starts empty and is
            // replaced last by loop detection on the finished graph.
            adjustedGraph.TotalPoints = adjustedGraph.Points.Count;
            adjustedGraph.FixedPoints = adjustedGraph.Points.Count(p => p.IsFixed);
            adjustedGraph.TotalBaselines = adjustedGraph.Baselines.Count;
            adjustedGraph.IndependentBaselines = adjustedGraph.CalculateIndependentBaselines();
            adjustedGraph.Redundancy = adjustedGraph.CalculateRedundancy();
            adjustedGraph.Loops = NetworkAnalyzer.DetectAllLoops(adjustedGraph);

            return adjustedGraph;
        }

        /// <summary>
        /// サマリー情報を準備レポートに追加
        /// </summary>
        private static void AddSummaryInfo(PreparationReport report)
        {
            // This relies on Constraints and AdjustedGraph being set, which holds because it is
            // called only at the end of the success path; the empty strings become blank separator
            // lines.
            var summary = new List<string>
            {
                $"観測点数: {report.TotalPoints}",
                $"固定点数: {report.Constraints.FixedPoints}",
                $"自由点数: {report.Constraints.FreePoints}",
                "",
                $"総基線数: {report.TotalBaselines}",
                $"選択基線: {report.FinalBaselineCount}",
                $"除外基線: {report.RemovedBaselineCount}",
                $"平均Fix率: {report.AverageFixRate:F1}%",
                "",
                $"独立基線: {report.AdjustedGraph.IndependentBaselines}",
                $"冗長基線: {report.AdjustedGraph.Redundancy}",
                $"自由度: {report.ExpectedRedundancy}",
                "",
                $"ループ数: {report.AdjustedGraph.Loops.Count}"
            };

            // The header and summary lines go into PreparationSteps, so they appear after the step
            // log rather than in a separate collection.
            report.PreparationSteps.Add("--- 統計サマリー ---");
            report.PreparationSteps.AddRange(summary);
        }

        /// <summary>
        /// 準備結果の診断
        /// </summary>
        public static DiagnosticResult DiagnosePreparation(PreparationReport report)
        {
            // Each threshold check is independent and adds one warning and one recommendation; the
            // report is healthy only when none of them fire.
            var diagnostic = new DiagnosticResult();

            // 品質評価
            if (report.QualitySummary.AbnormalRate > 20)
            {
                // The comparison is strict: a rate of exactly 20.0 passes, while 20.1 warns.
                diagnostic.Warnings.Add(
                    $"異常基線の割合が高い ({report.QualitySummary.AbnormalRate:F1}%)");
                diagnostic.Recommendations.Add("観測精度を確認してください");
            }

            // 冗長度
            if (report.ExpectedRedundancy < 3)
            {
                // Also strict: a redundancy of 3 passes, while 2 warns.
                diagnostic.Warnings.Add($"冗長度が低い ({report.ExpectedRedundancy})");
                diagnostic.Recommendations.Add("信頼性向上のため、基線を追加することを推奨します");
            }

            // Fix率
            if (report.AverageFixRate < 80)
            {
                // AverageFixRate is printed with a percent sign in the summary and compared to 80
                // here; 80 passes, 79.9 warns.
                diagnostic.Warnings.Add($"平均Fix率が低い ({report.AverageFixRate:F1}%)");
                diagnostic.Recommendations.Add("観測時間を延長するか、基線長を短縮してください");
            }

            // ループ
            if (report.AdjustedGraph.Loops.Count == 0)
            {
                diagnostic.Warnings.Add("ループが形成されていません");
                diagnostic.Recommendations.Add("信頼性確保のため、冗長基線の追加を推奨します");
            }

            // IsHealthy starts true and is overwritten here from the warning count.
            diagnostic.IsHealthy = diagnostic.Warnings.Count == 0;

            return diagnostic;
        }
    }

    /// <summary>
    /// 診断結果
    /// </summary>
    public class DiagnosticResult
    {
        /// <summary>
        /// Defaults to true; DiagnosePreparation sets it according to whether any warnings were
        /// added.
        /// </summary>
        public bool IsHealthy { get; set; } = true;
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Recommendations { get; set; } = new List<string>();
    }
}
