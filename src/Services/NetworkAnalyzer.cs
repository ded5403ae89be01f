/*
 * Analyses the geometry of a survey network graph. DetectAllLoops runs a depth-first search from
 * every point. It rewrites each closed path into a canonical order, so the same cycle found from
 * different starts or directions produces one key, then builds a NetworkLoop whose closure error
 * is the signed sum of baseline coordinate differences around the cycle.
 * IdentifyRedundantBaselines builds a shortest-first spanning tree with Kruskal's algorithm over a
 * UnionFind and marks every baseline outside that tree as redundant. UnionFind indexes its arrays
 * directly by point Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// ネットワーク解析エンジン
    /// 観測網の図形強度解析
    /// </summary>
    public class NetworkAnalyzer
    {
        /// <summary>
        /// ネットワーク内の全ての独立ループを検出
        /// </summary>
        public static List<NetworkLoop> DetectAllLoops(NetworkGraph graph)
        {
            var loops = new List<NetworkLoop>();
            // Keys are the normalized IDs joined by dashes, for example "1-2-3", so equal cycles
            // collide.
            var visitedLoops = new HashSet<string>();

            // 各観測点から始まるループを検出
            foreach (var startPoint in graph.Points)
            {
                // A fresh path and visited set are used for each start point. Each cycle is found
                // once from each of its points and in both directions, which is why normalization
                // and deduplication follow.
                var foundLoops = FindLoopsFromPoint(graph, startPoint.Id, new List<int>(), new HashSet<int>());
                
                foreach (var loop in foundLoops)
                {
                    // ループを正規化（最小IDから始まるように）
                    var normalizedLoop = NormalizeLoop(loop);
                    var loopKey = string.Join("-", normalizedLoop);

                    // 重複を避ける
                    if (!visitedLoops.Contains(loopKey))
                    {
                        visitedLoops.Add(loopKey);
                        var networkLoop = CreateNetworkLoop(graph, normalizedLoop);
                        loops.Add(networkLoop);
                    }
                }
            }

            return loops;
        }

        /// <summary>
        /// DFS でループを検出
        /// </summary>
        private static List<List<int>> FindLoopsFromPoint(
            NetworkGraph graph,
            int currentPoint,
            List<int> path,
            HashSet<int> visited)
        {
            var loops = new List<List<int>>();
            // path and visited are shared by every recursive call and restored before returning,
            // so each branch sees only its own route.
            path.Add(currentPoint);
            visited.Add(currentPoint);

            var adjacencyList = graph.GetAdjacencyList();
            var neighbors = adjacencyList[currentPoint];

            foreach (var neighbor in neighbors)
            {
                // ループが見つかった（戻り先が始点と同じ）
                if (path.Count >= 3 && neighbor == path[0])
                {
                    // The path is copied because it is changed again during backtracking.
                    // Requiring three points stops a single edge walked out and back from counting
                    // as a loop.
                    loops.Add(new List<int>(path));
                }
                // 未訪問のノード
                else if (!visited.Contains(neighbor))
                {
                    var newLoops = FindLoopsFromPoint(graph, neighbor, path, visited);
                    loops.AddRange(newLoops);
                }
            }

            // Undo this point's additions so sibling branches can pass through it again.
            path.RemoveAt(path.Count - 1);
            visited.Remove(currentPoint);

            return loops;
        }

        /// <summary>
        /// ループを正規化（最小ID から開始）
        /// </summary>
        private static List<int> NormalizeLoop(List<int> loop)
        {
            // An empty loop is returned unchanged; the Min call below would throw on it.
            if (loop.Count == 0)
                return loop;

            int minId = loop.Min();
            int minIndex = loop.IndexOf(minId);

            var normalized = new List<int>();
            for (int i = 0; i < loop.Count; i++)
            {
                // Rotates so the smallest ID comes first. Example: [3, 1, 2] becomes [1, 2, 3].
                normalized.Add(loop[(minIndex + i) % loop.Count]);
            }

            // 逆回りのループを同一の向きに揃える
            if (normalized.Count > 2 && normalized[normalized.Count - 1] < normalized[1])
            {
                // Both directions map to one order. Example: [1, 3, 2] has last 2 < second 3, so
                // the tail is reversed to [1, 2, 3].
                normalized.Reverse(1, normalized.Count - 1);
            }

            return normalized;
        }

        /// <summary>
        /// NetworkLoopオブジェクトを作成
        /// </summary>
        private static NetworkLoop CreateNetworkLoop(NetworkGraph graph, List<int> pointIds)
        {
            var loop = new NetworkLoop
            {
                PointIds = new List<int>(pointIds)
            };

            // ループを構成する基線を抽出
            double totalX = 0, totalY = 0, totalZ = 0;
            double totalLength = 0;

            for (int i = 0; i < pointIds.Count; i++)
            {
                int fromId = pointIds[i];
                // The modulo wraps the last point back to the first, which closes the loop.
                int toId = pointIds[(i + 1) % pointIds.Count];

                // A baseline may be stored in either direction. If a pair has no baseline, it adds
                // nothing, and the closure covers only the legs that were found.
                var baseline = graph.Baselines.FirstOrDefault(b =>
                    (b.FromPointId == fromId && b.ToPointId == toId) ||
                    (b.FromPointId == toId && b.ToPointId == fromId));

                if (baseline != null)
                {
                    loop.BaselineIds.Add(baseline.Id);

                    // 座標差を集計
                    int sign = (baseline.FromPointId == fromId) ? 1 : -1;
                    // sign flips a vector stored opposite to the walk. Example: walking A→B over a
                    // baseline stored B→A with DX 5 adds −5.
                    totalX += sign * baseline.DX;
                    totalY += sign * baseline.DY;
                    totalZ += sign * baseline.DZ;
                    totalLength += baseline.Length;
                }
            }

            // 閉合誤差を計算
            loop.ClosureErrorX = totalX;
            loop.ClosureErrorY = totalY;
            loop.ClosureErrorZ = totalZ;
            // The closure magnitude is the Euclidean length of the summed vector.
            loop.ClosureErrorTotal = Math.Sqrt(totalX * totalX + totalY * totalY + totalZ * totalZ);
            loop.TotalLength = totalLength;
            // A zero total length gives relative error 0. Example: a 0.005 m closure over 100 m is
            // 5e-5, under the 1e-4 limit, so the loop is acceptable.
            loop.RelativeError = (totalLength > 0) ? loop.ClosureErrorTotal / totalLength : 0;

            // 許容範囲判定（一万分の一未満）
            loop.IsAcceptable = loop.RelativeError < 0.0001;

            return loop;
        }

        /// <summary>
        /// 冗長な観測値（いらない観測値）を特定
        /// </summary>
        public static void IdentifyRedundantBaselines(NetworkGraph graph)
        {
            // 木構造を最小全域木アルゴリズムで構築
            // （木に含まれない = ループを形成している = 冗長）

            var mstBaselineIds = new HashSet<int>(
                BuildMinimumSpanningTree(graph).Select(b => b.Id)
            );

            // 各基線が冗長かどうかを判定
            foreach (var baseline in graph.Baselines)
            {
                // A baseline is redundant exactly when its Id is not among the spanning-tree Ids.
                baseline.IsRedundant = !mstBaselineIds.Contains(baseline.Id);
            }

            // 冗長な観測値数をカウント
            graph.RedundantBaselines = graph.Baselines.Count(b => b.IsRedundant);
        }

        /// <summary>
        /// 最小全域木（MST）を構築（Kruskal's Algorithm）
        /// </summary>
        private static List<Baseline> BuildMinimumSpanningTree(NetworkGraph graph)
        {
            // The UnionFind is sized to the largest point Id + 1, so Ids must be non-negative.
            // Points.Max throws when the graph has no points.
            var mstBaselines = new List<Baseline>();

            // Union-Find 構造を初期化
            var unionFind = new UnionFind(graph.Points.Max(p => p.Id) + 1);

            // 基線を距離順にソート
            var sortedBaselines = graph.Baselines.OrderBy(b => b.Length).ToList();

            // 固定点を同一グループに
            var fixedPoints = graph.Points.Where(p => p.IsFixed).ToList();
            // All fixed points are joined in advance. The tree therefore never takes a baseline
            // between two fixed points, and one connection to any fixed point links a point to all
            // of them.
            for (int i = 1; i < fixedPoints.Count; i++)
            {
                unionFind.Union(fixedPoints[0].Id, fixedPoints[i].Id);
            }

            // Kruskal's Algorithm
            foreach (var baseline in sortedBaselines)
            {
                // Kruskal step: a baseline joining two separate components enters the tree; one
                // inside a component would close a loop and is skipped. OrderBy is stable, so
                // equal lengths keep their input order.
                if (unionFind.Find(baseline.FromPointId) != unionFind.Find(baseline.ToPointId))
                {
                    mstBaselines.Add(baseline);
                    unionFind.Union(baseline.FromPointId, baseline.ToPointId);
                }
            }

            return mstBaselines;
        }
    }

    /// <summary>
    /// 素集合データ構造（Union-Find）
    /// </summary>
    public class UnionFind
    {
        private int[] parent;
        private int[] rank;

        /// <summary>
        /// Each element starts as its own root with rank 0.
        /// </summary>
        public UnionFind(int size)
        {
            parent = new int[size];
            rank = new int[size];

            for (int i = 0; i < size; i++)
            {
                parent[i] = i;
                rank[i] = 0;
            }
        }

        /// <summary>
        /// 要素の代表（ルート）を取得（パス圧縮あり）
        /// </summary>
        public int Find(int x)
        {
            if (parent[x] != x)
            {
                // Recursive path compression makes every node on the path point straight at the
                // root.
                parent[x] = Find(parent[x]); // パス圧縮
            }
            return parent[x];
        }

        /// <summary>
        /// 2つの集合を統合（Union by Rank）
        /// </summary>
        public void Union(int x, int y)
        {
            int rootX = Find(x);
            int rootY = Find(y);

            // Already in the same set, so nothing changes.
            if (rootX == rootY)
                return;

            // ランクに基づいて統合
            if (rank[rootX] < rank[rootY])
            {
                // The shallower tree goes under the deeper one; rank rises only when two equal
                // ranks merge.
                parent[rootX] = rootY;
            }
            else if (rank[rootX] > rank[rootY])
            {
                parent[rootY] = rootX;
            }
            else
            {
                parent[rootY] = rootX;
                rank[rootX]++;
            }
        }
    }
}
