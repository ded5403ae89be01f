/*
 * Holds the survey network: points with geodetic and Earth-centred coordinates, baselines with a
 * measured vector, length, fix rate and covariance, and loops with their closure errors.
 * NetworkGraph keeps its lists and its summary counts side by side. The counts are plain
 * properties that nothing here derives from the lists, so callers fill TotalPoints, FixedPoints
 * and TotalBaselines themselves. CalculateRedundancy reads the stored IndependentBaselines, so the
 * result of CalculateIndependentBaselines must be written back to that property first.
 * FilterSettings carries the default thresholds for filtering position data.
 */
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 測点
    /// </summary>
    public class SurveyPoint
    {
        /// <summary>
        /// Keys the adjacency list and is what Baseline.FromPointId and ToPointId refer to.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>測地座標</summary>
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Height { get; set; }

        /// <summary>地心直交座標</summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>固定点かどうか</summary>
        public bool IsFixed { get; set; }

        /// <summary>表示用座標</summary>
        public double DisplayX { get; set; }
        public double DisplayY { get; set; }
    }

    /// <summary>
    /// 基線
    /// </summary>
    public class Baseline
    {
        public int Id { get; set; }
        /// <summary>
        /// Both ends must name an existing point Id, or GetAdjacencyList throws when it reaches
        /// this baseline.
        /// </summary>
        public int FromPointId { get; set; }
        public int ToPointId { get; set; }

        /// <summary>基線ベクトル成分</summary>
        public double DX { get; set; }
        public double DY { get; set; }
        public double DZ { get; set; }

        /// <summary>基線長</summary>
        public double Length { get; set; }

        /// <summary>Fix率</summary>
        public double FixRate { get; set; }

        /// <summary>分散共分散成分</summary>
        public double Sxx { get; set; }
        /// <summary>
        /// The six values are the independent entries of a symmetric 3×3 covariance matrix, so Syx,
        /// Szx and Szy equal Sxy, Sxz and Syz.
        /// </summary>
        public double Sxy { get; set; }
        public double Sxz { get; set; }
        public double Syy { get; set; }
        public double Syz { get; set; }
        public double Szz { get; set; }

        /// <summary>冗長基線かどうか</summary>
        public bool IsRedundant { get; set; }

        /// <summary>ループに含まれるかどうか</summary>
        public bool IsInLoop { get; set; }
    }

    /// <summary>
    /// 測地網の基本データ
    /// </summary>
    public class NetworkGraph
    {
        /// <summary>測点のリスト</summary>
        public List<SurveyPoint> Points { get; set; } = new List<SurveyPoint>();
        
        /// <summary>基線のリスト</summary>
        public List<Baseline> Baselines { get; set; } = new List<Baseline>();
        
        /// <summary>検出された閉合図形（ループ）のリスト</summary>
        public List<NetworkLoop> Loops { get; set; } = new List<NetworkLoop>();
        
        /// <summary>測点の総数</summary>
        public int TotalPoints { get; set; }
        
        /// <summary>固定点の数</summary>
        public int FixedPoints { get; set; }
        
        /// <summary>基線の総数</summary>
        public int TotalBaselines { get; set; }
        
        /// <summary>独立基線の数（最小全域木の辺の数）</summary>
        public int IndependentBaselines { get; set; }
        
        /// <summary>冗長基線の数</summary>
        public int RedundantBaselines { get; set; }
        
        /// <summary>多重度 = 総基線数 - 独立基線数</summary>
        public int Redundancy { get; set; }

        /// <summary>
        /// 隣接リストを取得
        /// </summary>
        public Dictionary<int, List<int>> GetAdjacencyList()
        {
            // Seeding every point first gives isolated points an empty neighbour list instead of a
            // missing key.
            var adjacency = new Dictionary<int, List<int>>();
            
            foreach (var point in Points)
            {
                adjacency[point.Id] = new List<int>();
            }
            
            foreach (var baseline in Baselines)
            {
                // Each baseline is added in both directions, so the graph is undirected; parallel
                // baselines add the same neighbour twice, and an id not in Points throws
                // KeyNotFoundException.
                adjacency[baseline.FromPointId].Add(baseline.ToPointId);
                adjacency[baseline.ToPointId].Add(baseline.FromPointId);
            }
            
            return adjacency;
        }

        /// <summary>
        /// 独立基線数を計算（木の場合）
        /// </summary>
        public int CalculateIndependentBaselines()
        {
            // 固定点以外の点ごとに1本（全域木の辺の数）
            int unknownPoints = TotalPoints - FixedPoints;
            // This is a spanning-tree count over unknown points only and uses the stored
            // TotalPoints and FixedPoints, which must be set beforehand. For example, 10 points
            // with 2 fixed give 8.
            if (unknownPoints <= 0) return 0;
            
            return unknownPoints; // 木の辺の数
        }

        /// <summary>
        /// 冗長度を計算
        /// </summary>
        public int CalculateRedundancy()
        {
            // For example 12 baselines with 8 independent give 4; the result is not stored into
            // Redundancy and goes negative if fewer baselines than independent ones are recorded.
            return TotalBaselines - IndependentBaselines;
        }
    }

    /// <summary>
    /// 閉合図形（ループ）の情報
    /// </summary>
    public class NetworkLoop
    {
        public int Id { get; set; }
        
        /// <summary>ループに含まれる点IDのリスト（順序付き）</summary>
        public List<int> PointIds { get; set; } = new List<int>();
        
        /// <summary>ループに含まれる基線IDのリスト</summary>
        public List<int> BaselineIds { get; set; } = new List<int>();
        
        /// <summary>X軸方向の閉合誤差</summary>
        public double ClosureErrorX { get; set; }
        
        /// <summary>Y軸方向の閉合誤差</summary>
        public double ClosureErrorY { get; set; }
        
        /// <summary>Z軸方向の閉合誤差</summary>
        public double ClosureErrorZ { get; set; }
        
        /// <summary>三次元閉合誤差</summary>
        public double ClosureErrorTotal { get; set; }
        
        /// <summary>ループの基線長合計</summary>
        public double TotalLength { get; set; }
        
        /// <summary>相対閉合誤差 = 閉合誤差 / ループ長</summary>
        public double RelativeError { get; set; }
        
        /// <summary>許容範囲内かどうか</summary>
        public bool IsAcceptable { get; set; }
    }

    /// <summary>
    /// フィルタリング設定
    /// </summary>
    public class FilterSettings
    {
        // 基本フィルタ設定
        public double MinRatioThreshold { get; set; } = 5.0;
        public bool EnableJumpDetection { get; set; } = true;
        public double JumpThresholdMeters { get; set; } = 0.05;

        // 高精度フィルタ設定（統計的外れ値判定）
        public bool Enable3SigmaFilter { get; set; } = true;
        public int MovingAverageWindow { get; set; } = 5;
        public double SigmaMultiplier { get; set; } = 3.0;
        public int MinValidDataCount { get; set; } = 3;
    }
}
