/*
 * Chooses which baselines of a network to keep for solving, using one of four strategies, and
 * reports the kept and dropped lists with counts and a reason text. Three strategies start from a
 * spanning forest built by BuildMSTByQuality, which runs Kruskal's method over a union-find keyed
 * by point id and prefers a higher fix rate, then a shorter length. The redundancy and hybrid
 * strategies then add extra baselines only when WillFormLoop confirms that each one closes a loop
 * among those already selected. Quality results from the analyzer supply the abnormal flags and
 * quality levels used for filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 基線選択の結果
    /// </summary>
    public class SelectionResult
    {
        public List<Baseline> SelectedBaselines { get; set; } = new();
        public List<Baseline> RejectedBaselines { get; set; } = new();
        public SelectionStrategy Strategy { get; set; }
        public int TotalBaselines { get; set; }
        /// <summary>
        /// Set from the list sizes once the lists are final.
        /// </summary>
        public int SelectedCount { get; set; }
        public int RejectedCount { get; set; }
        public double AverageFixRate { get; set; }
        public int LoopCount { get; set; }
        public string SelectionReason { get; set; }
    }

    /// <summary>
    /// 最小全域木基線選択クラス
    /// </summary>
    public class BaselineSelectionOptimizer
    {
        /// <summary>
        /// 指定された戦略に基づいて基線を選択
        /// </summary>
        public static SelectionResult SelectBaselines(NetworkGraph graph, List<BaselineQualityResult> qualityResults, SelectionStrategy strategy)
        {
            SelectionResult result;

            // Unrecognized strategy values fall back to the spanning tree, and the
            // MinimumSpanningTree strategy ignores qualityResults.
            switch (strategy)
            {
                case SelectionStrategy.MinimumSpanningTree:
                    result = SelectMinimumSpanningTree(graph);
                    break;
                case SelectionStrategy.QualityBased:
                    result = SelectByQuality(graph, qualityResults);
                    break;
                case SelectionStrategy.RedundancyBased:
                    result = SelectWithRedundancy(graph, qualityResults);
                    break;
                case SelectionStrategy.Hybrid:
                    result = SelectHybrid(graph, qualityResults);
                    break;
                default:
                    result = SelectMinimumSpanningTree(graph);
                    break;
            }

            return result;
        }

        /// <summary>
        /// 戦略1: 最小全域木による独立基線の選択
        /// </summary>
        private static SelectionResult SelectMinimumSpanningTree(NetworkGraph graph)
        {
            var result = new SelectionResult
            {
                Strategy = SelectionStrategy.MinimumSpanningTree,
                TotalBaselines = graph.Baselines.Count
            };

            // Kruskal法で最小全域木を構築
            var mst = BuildMSTByQuality(graph);
            result.SelectedBaselines = mst;
            // Everything outside the tree is rejected. For a connected graph of n points with k
            // fixed points pre-joined, the tree keeps n-k baselines, or n-1 when there are no
            // fixed points.
            result.RejectedBaselines = graph.Baselines.Where(b => !mst.Contains(b)).ToList();
            result.SelectedCount = result.SelectedBaselines.Count;
            result.RejectedCount = result.RejectedBaselines.Count;
            // Average throws on an empty tree, so the graph needs at least one selectable
            // baseline.
            result.AverageFixRate = result.SelectedBaselines.Average(b => b.FixRate);
            result.SelectionReason = "最小全域木による独立基線の選択";

            return result;
        }

        /// <summary>
        /// 戦略2: 品質に基づく選択
        /// </summary>
        private static SelectionResult SelectByQuality(NetworkGraph graph, List<BaselineQualityResult> qualityResults)
        {
            var result = new SelectionResult
            {
                Strategy = SelectionStrategy.QualityBased,
                TotalBaselines = graph.Baselines.Count
            };

            // 異常値の基線を除外
            var abnormalIds = qualityResults.Where(q => q.IsAbnormal).Select(q => q.BaselineId).ToHashSet();
            
            // Every abnormal baseline is dropped and every other one kept; this strategy makes no
            // connectivity check.
            result.RejectedBaselines = graph.Baselines.Where(b => abnormalIds.Contains(b.Id)).ToList();
            result.SelectedBaselines = graph.Baselines.Where(b => !abnormalIds.Contains(b.Id)).ToList();
            result.SelectedCount = result.SelectedBaselines.Count;
            result.RejectedCount = result.RejectedBaselines.Count;
            // Guarded so that an all-abnormal network yields 0 instead of throwing.
            result.AverageFixRate = result.SelectedBaselines.Count > 0 ? result.SelectedBaselines.Average(b => b.FixRate) : 0;
            result.SelectionReason = $"異常基線 {result.RejectedCount} 本を除外";

            return result;
        }

        /// <summary>
        /// 戦略3: 冗長性を考慮した選択（信頼性向上）
        /// </summary>
        private static SelectionResult SelectWithRedundancy(NetworkGraph graph, List<BaselineQualityResult> qualityResults)
        {
            var result = new SelectionResult
            {
                Strategy = SelectionStrategy.RedundancyBased,
                TotalBaselines = graph.Baselines.Count
            };

            // Step 1: まずはMSTで最小基線を構築
            var mst = BuildMSTByQuality(graph);
            var selected = new List<Baseline>(mst);

            // Step 2: MST外から高品質の基線を追加（冗長性確保）
            var qualityMap = qualityResults.ToDictionary(q => q.BaselineId, q => q);
            // Candidates are non-tree baselines that have a quality result which is not abnormal,
            // with the highest fix rate first. ToDictionary above throws if two results share a
            // BaselineId.
            var nonMstBaselines = graph.Baselines
                .Where(b => !selected.Contains(b) && qualityMap.ContainsKey(b.Id) && !qualityMap[b.Id].IsAbnormal)
                .OrderByDescending(b => b.FixRate)
                .ToList();

            CountPointConnections(selected);
            // Only the first three candidates are examined. Any that WillFormLoop rejects is
            // skipped, not replaced, so fewer than three may be added.
            int addCount = Math.Min(3, nonMstBaselines.Count); // 最大3本追加
            foreach (var baseline in nonMstBaselines.Take(addCount))
            {
                // ループを形成する（冗長な）基線のみ追加
                if (WillFormLoop(selected, baseline))
                {
                    // Because selected grows, later loop checks include the baselines added
                    // earlier.
                    selected.Add(baseline);
                }
            }

            result.SelectedBaselines = selected;
            result.RejectedBaselines = graph.Baselines.Where(b => !selected.Contains(b)).ToList();
            result.SelectedCount = result.SelectedBaselines.Count;
            result.RejectedCount = result.RejectedBaselines.Count;
            result.AverageFixRate = result.SelectedBaselines.Average(b => b.FixRate);
            // The redundant count is the difference between the final selection and the tree size.
            result.SelectionReason = $"冗長度を確保（{result.SelectedCount - mst.Count} 本の冗長基線を追加）";

            return result;
        }

        /// <summary>
        /// 戦略4: ハイブリッド選択（最小全域木 + 高品質冗長基線）
        /// </summary>
        private static SelectionResult SelectHybrid(NetworkGraph graph, List<BaselineQualityResult> qualityResults)
        {
            var result = new SelectionResult
            {
                Strategy = SelectionStrategy.Hybrid,
                TotalBaselines = graph.Baselines.Count
            };

            // 異常値基線を除外
            var abnormalIds = qualityResults.Where(q => q.IsAbnormal).Select(q => q.BaselineId).ToHashSet();
            // The tree is built on a temporary graph with the same points but only these normal
            // baselines, so an abnormal baseline can never enter it, even where it would be the
            // only link to a point.
            var normalBaselines = graph.Baselines.Where(b => !abnormalIds.Contains(b.Id)).ToList();

            // MST構築
            var mst = BuildMSTByQuality(new NetworkGraph
            {
                Points = graph.Points,
                Baselines = normalBaselines
            });

            var selected = new List<Baseline>(mst);
            // Indexing qualityMap by id below throws KeyNotFoundException if a normal baseline has
            // no quality result.
            var qualityMap = qualityResults.ToDictionary(q => q.BaselineId, q => q);

            // MST外から高品質基線を選択（最大 (点数-1)/2 本まで追加）
            var optionalBaselines = normalBaselines
                .Where(b => !selected.Contains(b) && (qualityMap[b.Id].QualityLevel == QualityLevel.Excellent || qualityMap[b.Id].QualityLevel == QualityLevel.Good))
                .OrderByDescending(b => b.FixRate)
                .ToList();

            // Example: 7 points allow (7-1)/2 = 3 additions, and 2 points give max(1, 0) = 1.
            int maxAdditional = Math.Max(1, (graph.Points.Count - 1) / 2);
            int addedCount = 0;
            foreach (var baseline in optionalBaselines)
            {
                if (addedCount >= maxAdditional)
                    break;

                // Unlike the redundancy strategy, candidates keep being scanned until
                // maxAdditional baselines have been added or the list runs out.
                if (WillFormLoop(selected, baseline))
                {
                    selected.Add(baseline);
                    addedCount++;
                }
            }

            result.SelectedBaselines = selected;
            result.RejectedBaselines = graph.Baselines.Where(b => !selected.Contains(b)).ToList();
            result.SelectedCount = result.SelectedBaselines.Count;
            result.RejectedCount = result.RejectedBaselines.Count;
            result.AverageFixRate = result.SelectedBaselines.Average(b => b.FixRate);
            result.SelectionReason = $"異常基線 {abnormalIds.Count} 本除外、" +
                                    $"高品質冗長基線 {addedCount} 本追加";

            return result;
        }

        /// <summary>
        /// 品質を基にMSTを構築
        /// </summary>
        private static List<Baseline> BuildMSTByQuality(NetworkGraph graph)
        {
            // Baselines are tried by fix rate descending, then by length ascending: two at 100%
            // with lengths 500 and 1200 are tried with 500 first.
            var selected = new List<Baseline>();
            // The union-find is indexed directly by point id, so ids must be non-negative and fit
            // its size, which is the largest id plus one; ids 1, 2 and 7 give size 8. Max throws
            // if there are no points.
            var unionFind = new UnionFind(graph.Points.Max(p => p.Id) + 1);

            // Fix率の高い順、同率なら短い順
            var sortedBaselines = graph.Baselines
                .OrderByDescending(b => b.FixRate)
                .ThenBy(b => b.Length)
                .ToList();

            // 固定点を最初にUnion
            var fixedPoints = graph.Points.Where(p => p.IsFixed).ToList();
            // Joining all fixed points into one set first means that a baseline linking two fixed
            // points, or completing a path between them, is never selected, since they already
            // count as connected.
            for (int i = 1; i < fixedPoints.Count; i++)
            {
                unionFind.Union(fixedPoints[0].Id, fixedPoints[i].Id);
            }

            // ループを形成しないbaselineのみ追加
            foreach (var baseline in sortedBaselines)
            {
                // Kruskal step: a baseline is kept only if its endpoints are still in different
                // sets, and they are then merged, so each kept baseline reduces the number of sets
                // by one.
                if (unionFind.Find(baseline.FromPointId) != unionFind.Find(baseline.ToPointId))
                {
                    selected.Add(baseline);
                    unionFind.Union(baseline.FromPointId, baseline.ToPointId);
                }
            }

            return selected;
        }

        /// <summary>
        /// 各点への基線接続数をカウント
        /// </summary>
        private static Dictionary<int, int> CountPointConnections(List<Baseline> baselines)
        {
            var counts = new Dictionary<int, int>();
            foreach (var baseline in baselines)
            {
                if (!counts.ContainsKey(baseline.FromPointId))
                    counts[baseline.FromPointId] = 0;
                if (!counts.ContainsKey(baseline.ToPointId))
                    counts[baseline.ToPointId] = 0;
                
                // A baseline whose two ends are the same point adds 2 to that point.
                counts[baseline.FromPointId]++;
                counts[baseline.ToPointId]++;
            }
            return counts;
        }

        /// <summary>
        /// 新しい基線を追加するとループが形成されるか判定
        /// </summary>
        private static bool WillFormLoop(List<Baseline> existing, Baseline newBaseline)
        {
            // Sized from the largest point id, as in BuildMSTByQuality. The fixed-point merging done
            // there is not repeated here.
            var unionFind = new UnionFind(existing.Append(newBaseline).Max(b => Math.Max(b.FromPointId, b.ToPointId)) + 1);
            // The union-find is rebuilt from scratch on every call, so each check takes a pass
            // over all existing baselines; the result is true when the new baseline's endpoints
            // are already connected.
            foreach (var baseline in existing)
            {
                unionFind.Union(baseline.FromPointId, baseline.ToPointId);
            }

            // 同じ連結成分に入っていたらループが形成される
            return unionFind.Find(newBaseline.FromPointId) == unionFind.Find(newBaseline.ToPointId);
        }
    }
}
