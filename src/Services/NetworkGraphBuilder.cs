/*
 * Turns per-point analysis results into a NetworkGraph of survey points and baselines.
 * BuildFromAnalysisResults converts each result that has a latitude and longitude into a point
 * with ECEF coordinates from LLHToXYZ. It then fits screen coordinates to the points, links them
 * with baselines from the fixed point plus a chain between neighbouring points, and fills the
 * graph's summary counts. Baseline vectors are differences between computed positions, and every
 * baseline gets the same constant covariance entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// ネットワークグラフ構築サービス
    /// </summary>
    public class NetworkGraphBuilder
    {
        /// <summary>
        /// 解析結果から ネットワークグラフを構築
        /// 固定点を中心とした放射状ネットワークを構築
        /// </summary>
        public static NetworkGraph BuildFromAnalysisResults(
            List<MainWindow.AnalysisResult> results,
            Dictionary<string, string> posFilePaths,
            int fixedPointNo)
        {
            var graph = new NetworkGraph();

            // 1. 測定点を生成
            int pointId = 1;
            // Ids start at 1 and advance only for kept results, so fixedPointNo refers to a
            // position among kept results. Example: results A, B (Lat "-"), C give A=1, C=2.
            foreach (var result in results)
            {
                if (result.Lat == "-" || result.Lon == "-")
                    continue;

                double lat = double.Parse(result.Lat);
                double lon = double.Parse(result.Lon);
                double height = double.Parse(result.Hgt);

                // 座標を XYZ に変換
                var (x, y, z) = LLHToXYZ(lat, lon, height);

                var point = new SurveyPoint
                {
                    Id = pointId,
                    Name = result.FileName,
                    Lat = lat,
                    Lon = lon,
                    Height = height,
                    X = x,
                    Y = y,
                    Z = z,
                    IsFixed = (pointId == fixedPointNo)
                };

                graph.Points.Add(point);
                pointId++;
            }

            // With no points the graph is returned early, and its summary counts are left unset.
            if (graph.Points.Count == 0)
                return graph;

            // 2. 表示座標を計算
            CalculateDisplayCoordinates(graph);

            // 3. 基線を生成（固定点を中心とした放射状ネットワーク）
            int baselineId = 1;
            // If no point has Id fixedPointNo, no radial baselines are made; only the chain below.
            var fixedPoint = graph.Points.FirstOrDefault(p => p.Id == fixedPointNo);

            if (fixedPoint != null)
            {
                // 固定点から全観測点へのベースライン
                foreach (var toPoint in graph.Points)
                {
                    if (toPoint.Id != fixedPointNo)
                    {
                        // Each non-fixed point gets exactly one baseline starting at the fixed
                        // point.
                        var baseline = CreateBaseline(baselineId++, fixedPoint, toPoint, posFilePaths);
                        graph.Baselines.Add(baseline);
                    }
                }
            }

            // 4. 追加基線（観測点間の接続）を生成
            for (int i = 0; i < graph.Points.Count - 1; i++)
            {
                var fromPoint = graph.Points[i];
                var toPoint = graph.Points[i + 1];

                // Example: four points with fixed point 1 give radial 1-2, 1-3, 1-4, then chain
                // 2-3 and 3-4. The pair 1-2 is skipped here, for 5 baselines in total.
                if (fromPoint.Id != fixedPointNo && toPoint.Id != fixedPointNo)
                {
                    var baseline = CreateBaseline(baselineId++, fromPoint, toPoint, posFilePaths);
                    graph.Baselines.Add(baseline);
                }
            }

            graph.TotalPoints = graph.Points.Count;
            graph.FixedPoints = graph.Points.Count(p => p.IsFixed);
            graph.TotalBaselines = graph.Baselines.Count;
            // These totals come from graph methods and rely on the Points and Baselines lists
            // being complete at this point.
            graph.IndependentBaselines = graph.CalculateIndependentBaselines();
            graph.Redundancy = graph.CalculateRedundancy();

            return graph;
        }

        /// <summary>
        /// 基線（観測値）を作成
        /// </summary>
        private static Baseline CreateBaseline(
            int id,
            SurveyPoint fromPoint,
            SurveyPoint toPoint,
            Dictionary<string, string> posFilePaths)
        {
            // XYZ座標差を計算
            double dx = toPoint.X - fromPoint.X;
            // Differences run from fromPoint to toPoint, which matches FromPointId and ToPointId
            // below.
            double dy = toPoint.Y - fromPoint.Y;
            double dz = toPoint.Z - fromPoint.Z;

            // 長さを計算
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // Fix率を設定（POSファイルがある場合）
            double fixRate = 0;
            // Looked up by toPoint.Name. The file itself is not read: the rate is 95.0 when the
            // key is present and 0 otherwise.
            if (posFilePaths.ContainsKey(toPoint.Name))
            {
                // 簡易版：デフォルト値を設定
                fixRate = 95.0;
            }

            // The covariance entries are the same constants for every baseline, whatever its
            // length or fix rate.
            return new Baseline
            {
                Id = id,
                FromPointId = fromPoint.Id,
                ToPointId = toPoint.Id,
                DX = dx,
                DY = dy,
                DZ = dz,
                Length = length,
                FixRate = fixRate,
                // 簡易的な共分散（固定値、FIX解相当の約1cm）
                Sxx = 0.0001,
                Syy = 0.0001,
                Szz = 0.00016,
                Sxy = -0.00006,
                Sxz = -0.00006,
                Syz = 0.00006
            };
        }

        /// <summary>
        /// 表示用座標を計算（緯経度を画面座標に変換）
        /// </summary>
        private static void CalculateDisplayCoordinates(NetworkGraph graph)
        {
            if (graph.Points.Count == 0)
                return;

            // 参考点（重心）を計算
            double avgLat = graph.Points.Average(p => p.Lat);
            // The centroid is the projection origin, so points are placed in metres relative to
            // the network's middle.
            double avgLon = graph.Points.Average(p => p.Lon);

            // 緯経度から画面座標への変換
            foreach (var point in graph.Points)
            {
                // 簡易な投影（正距円筒図法の簡易版）
                double dLat = (point.Lat - avgLat) * 111000; // 1度 ≈ 111km
                // A degree of longitude shrinks with cos(latitude). Example: at 35° latitude,
                // 0.001° of longitude ≈ 111 × 0.819 ≈ 90.9 m.
                double dLon = (point.Lon - avgLon) * 111000 * Math.Cos(avgLat * Math.PI / 180.0);

                // 画面座標に正規化（値が大きくなりすぎないように調整）
                point.DisplayX = dLon;
                // Negated so north appears upward on a canvas whose Y grows downward.
                point.DisplayY = -dLat; // 南北が反転しているため
            }

            // 最大値で正規化
            NormalizeDisplayCoordinates(graph);
        }

        /// <summary>
        /// 表示座標を正規化
        /// </summary>
        private static void NormalizeDisplayCoordinates(NetworkGraph graph)
        {
            // The caller has already ensured the point list is not empty, which Min and Max need.
            double minX = graph.Points.Min(p => p.DisplayX);
            double maxX = graph.Points.Max(p => p.DisplayX);
            double minY = graph.Points.Min(p => p.DisplayY);
            double maxY = graph.Points.Max(p => p.DisplayY);

            // スケール因子を計算（最大範囲を800ピクセル程度に）
            double rangeX = maxX - minX;
            double rangeY = maxY - minY;
            // One scale for both axes keeps the aspect ratio; the longer extent decides it.
            double scale = Math.Max(rangeX, rangeY);

            // Stops division by about zero when all points coincide; a single point ends at (100,
            // 100).
            if (scale < 0.001)
                scale = 1.0; // 極めて小さい距離の場合

            // 正規化（値を 100-900 の範囲に配置 - Canvas座標）
            foreach (var point in graph.Points)
            {
                // Example: with a 400 m by 200 m extent, the scale is 400, X spans 100–900 and Y
                // spans 100–500.
                point.DisplayX = ((point.DisplayX - minX) / scale) * 800 + 100;
                point.DisplayY = ((point.DisplayY - minY) / scale) * 800 + 100;
            }
        }

        /// <summary>
        /// 緯経度標高を空間直交座標（ECEF）に変換
        /// </summary>
        private static (double x, double y, double z) LLHToXYZ(double latDeg, double lonDeg, double height)
        {
            const double a = 6378137.0; // 赤道半径
            // GRS80 ellipsoid constants, the semi-major axis in metres and the squared
            // eccentricity.
            const double e2 = 0.006694380022900787; // 第一離心率の二乗（GRS80）

            double latRad = latDeg * Math.PI / 180.0;
            double lonRad = lonDeg * Math.PI / 180.0;

            double sinLat = Math.Sin(latRad);
            double cosLat = Math.Cos(latRad);
            double sinLon = Math.Sin(lonRad);
            // The next step computes the prime-vertical radius of curvature N at this latitude.
            double cosLon = Math.Cos(lonRad);

            // 曲率半径を計算
            double n = a / Math.Sqrt(1 - e2 * sinLat * sinLat);

            // (x, y, z) = ((N + h) * cos(lat) * cos(lon), (N + h) * cos(lat) * sin(lon), ((1 - e^2) * N + h) * sin(lat))
            double x = (n + height) * cosLat * cosLon;
            double y = (n + height) * cosLat * sinLon;
            // Z uses (1 − e²)·N instead of N, which accounts for the ellipsoid's flattening toward
            // the poles.
            double z = ((1 - e2) * n + height) * sinLat;

            return (x, y, z);
        }
    }
}
