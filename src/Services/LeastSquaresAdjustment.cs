/*
 * Adjusts a 3D baseline network by least squares: each baseline gives three equations, to minus
 * from in X, Y and Z, on the coordinates of the points that are not fully constrained. Compute
 * builds the design matrix and misclosures, forms the normal equations with a diagonal weight
 * matrix, solves them by Cholesky decomposition and adds the corrections to a working coordinate
 * dictionary, repeating until the largest correction is tiny or ten passes are used. Residuals,
 * statistics and latitude, longitude and height then come from the final coordinates; statistics
 * read the residuals, so residuals are computed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 調整計算結果
    /// </summary>
    public class AdjustmentResult
    {
        public double SigmaUnit { get; set; }  // σ₀
        public int DegreesOfFreedom { get; set; }  // 自由度
        public double ChiSquare { get; set; }  // 適合度
        public bool Converged { get; set; }  // 収束判定
        public int Iterations { get; set; }  // 反復回数
        
        /// <summary>
        /// Keyed by point id and filled for every graph point, fixed points included, whose
        /// corrections are then zero.
        /// </summary>
        public Dictionary<int, AdjustedCoordinate> AdjustedCoordinates { get; set; } = new();  // 調整後座標
        /// <summary>
        /// Keyed by baseline id; a repeated id replaces the earlier entry, so only the last
        /// baseline with that id reaches the statistics.
        /// </summary>
        public Dictionary<int, BaselineResidual> Residuals { get; set; } = new();  // 基線残差
        
        /// <summary>
        /// Max and average are taken over each baseline's 3D residual norm, while RMS is taken over
        /// the individual components.
        /// </summary>
        public double MaxResidual { get; set; }
        public double RmsResidual { get; set; }
        public double AverageResidual { get; set; }
    }

    /// <summary>
    /// 調整後座標
    /// </summary>
    public class AdjustedCoordinate
    {
        public int PointId { get; set; }
        public string PointName { get; set; }
        public double X0 { get; set; }  // 初期値 X座標
        public double Y0 { get; set; }  // 初期値 Y座標
        public double Z0 { get; set; }  // 初期値 Z座標
        public double X { get; set; }  // 調整後 X座標
        public double Y { get; set; }  // 調整後 Y座標
        public double Z { get; set; }  // 調整後 Z座標
        /// <summary>
        /// Adjusted minus initial coordinate; fixed points are never updated, so for them these are
        /// zero.
        /// </summary>
        public double DX { get; set; }  // 補正量 ∆X
        public double DY { get; set; }  // 補正量 ∆Y
        public double DZ { get; set; }  // 補正量 ∆Z
        public double SigmaX { get; set; }  // 標準偏差
        public double SigmaY { get; set; }
        public double SigmaZ { get; set; }
        /// <summary>
        /// Degrees, converted from the adjusted X, Y, Z on the GRS80 ellipsoid.
        /// </summary>
        public double Lat { get; set; }  // 緯度
        public double Lon { get; set; }  // 経度
        public double Height { get; set; }  // 楕円体高
    }

    /// <summary>
    /// 基線別残差
    /// </summary>
    public class BaselineResidual
    {
        public int BaselineId { get; set; }
        public int FromPointId { get; set; }
        public int ToPointId { get; set; }
        /// <summary>
        /// Residuals are computed minus observed, the opposite sign of the misclosure L used during
        /// the iterations.
        /// </summary>
        public double VX { get; set; }  // X残差
        public double VY { get; set; }  // Y残差
        public double VZ { get; set; }  // Z残差
        public double Norm { get; set; }  // ノルム
        public double Standardized { get; set; }  // 標準化残差
    }

    /// <summary>
    /// 3次元網調整計算（最小二乗法）
    /// </summary>
    public class LeastSquaresAdjustment
    {
        /// <summary>
        /// When every pass is used without meeting the threshold, Converged stays false but the
        /// last coordinates still feed the results.
        /// </summary>
        private const int MAX_ITERATIONS = 10;
        /// <summary>
        /// Compared with the largest absolute coordinate correction of a pass, in the same units as
        /// the coordinates.
        /// </summary>
        private const double CONVERGENCE_THRESHOLD = 1e-6;

        /// <summary>
        /// 3次元網調整計算を実行
        /// </summary>
        public static AdjustmentResult Compute(NetworkGraph graph, AdjustmentConstraints constraints)
        {
            var result = new AdjustmentResult();

            // 未知量を抽出（固定点以外）
            var freePoints = graph.Points
                .Where(p => !constraints.Constraints.First(c => c.PointId == p.Id).IsFullyConstrained)
                .ToList();

            // freePoints holds the points whose constraint entry is not fully constrained; First
            // throws when a point has no entry, so every graph point needs one.
            int nUnknowns = freePoints.Count * 3;  // 各点3座標
            int nObs = graph.Baselines.Count * 3;  // 各基線3成分

            // Example: three baselines among two free points and one fixed point give nObs 9 and
            // nUnknowns 6, so 3 degrees of freedom; a negative value stops before any matrix is
            // built.
            result.DegreesOfFreedom = nObs - nUnknowns;
            if (result.DegreesOfFreedom < 0)
                throw new Exception("観測量が不足しています");

            // 初期座標の準備
            var coords = InitializeCoordinates(graph.Points);

            // 反復計算
            for (int iter = 0; iter < MAX_ITERATIONS; iter++)
            {
                // 正規方程式を構築
                var (A, L, P) = BuildNormalEquation(graph, freePoints, coords);

                // ATPA = ATPL
                var ATP_A = MultiplyATP_A(A, P);
                var ATP_L = MultiplyATP_L(A, P, L);

                // Choleski分解で解く
                var solution = SolveCholesky(ATP_A, ATP_L);

                // 座標を更新
                UpdateCoordinates(freePoints, coords, solution);

                // 収束判定
                var maxChange = solution.Select(Math.Abs).Max();
                // Each observation equation is linear in the coordinates, so the first pass
                // reaches the least-squares solution in exact arithmetic and the next correction
                // is near zero; convergence is normally reported after two passes.
                result.Iterations = iter + 1;

                if (maxChange < CONVERGENCE_THRESHOLD)
                {
                    result.Converged = true;
                    break;
                }
            }

            // 最終計算値で残差を再計算（収束後の座標を使用）
            CalculateResiduals(graph, coords, result);

            // 統計量を計算
            CalculateStatistics(result, nObs, nUnknowns);

            // 結果を格納
            StoreAdjustedCoordinates(graph, coords, result);

            return result;
        }

        /// <summary>
        /// 座標を初期化
        /// </summary>
        private static Dictionary<int, double[]> InitializeCoordinates(List<SurveyPoint> points)
        {
            var coords = new Dictionary<int, double[]>();
            foreach (var p in points)
            {
                // New arrays hold the initial values, so the iterations change only this
                // dictionary, and the SurveyPoint X, Y, Z remain the initial values that
                // StoreAdjustedCoordinates reads as X0, Y0, Z0.
                coords[p.Id] = new[] { p.X, p.Y, p.Z };
            }
            return coords;
        }

        /// <summary>
        /// 正規方程式を構築
        /// </summary>
        private static (double[][] A, double[] L, double[][] P) BuildNormalEquation(
            NetworkGraph graph,
            List<SurveyPoint> freePoints,
            Dictionary<int, double[]> coords)
        {
            int nObs = graph.Baselines.Count * 3;
            int nUnknowns = freePoints.Count * 3;

            var A = new double[nObs][];  // デザイン行列
            var L = new double[nObs];    // O-C ベクトル
            // The weights are rebuilt each pass as the identity, so every component counts
            // equally.
            var P = CreateWeightMatrix(graph.Baselines);

            // Point IDからインデックスのマッピング
            var pointIndexMap = new Dictionary<int, int>();
            for (int i = 0; i < freePoints.Count; i++)
            {
                // Only free points get an index; fixed points are absent from the map, have no
                // columns and act as constants.
                pointIndexMap[freePoints[i].Id] = i;
            }

            // デザイン行列とO-Cベクトルを構築
            int obsIndex = 0;
            foreach (var baseline in graph.Baselines)
            {
                // coords holds every graph point, so both ends are found as long as the baseline
                // names points of the graph; an unknown id throws KeyNotFoundException.
                var from = coords[baseline.FromPointId];
                var to = coords[baseline.ToPointId];

                // 観測値
                var obs = new[] { baseline.DX, baseline.DY, baseline.DZ };
                
                // 近似計算値
                var calc = new[] { to[0] - from[0], to[1] - from[1], to[2] - from[2] };

                for (int component = 0; component < 3; component++)
                {
                    A[obsIndex] = new double[nUnknowns];
                    // L is observed minus computed from the current coordinates, so it shrinks as
                    // the coordinates improve.
                    L[obsIndex] = obs[component] - calc[component];

                    // 偏微分（未知点の係数）
                    if (pointIndexMap.ContainsKey(baseline.FromPointId))
                    {
                        // Columns run three per free point: the free point at index 1, component Z
                        // (2), lands in column 1*3+2 = 5.
                        int idx = pointIndexMap[baseline.FromPointId] * 3 + component;
                        // The derivative of to minus from is -1 for the from point and +1 for the
                        // to point; a baseline joining two fixed points leaves its rows all zero
                        // and only shows up in the residuals.
                        A[obsIndex][idx] = -1;
                    }

                    if (pointIndexMap.ContainsKey(baseline.ToPointId))
                    {
                        int idx = pointIndexMap[baseline.ToPointId] * 3 + component;
                        A[obsIndex][idx] = +1;
                    }

                    // Rows follow baseline order, three per baseline, so baseline b's component c
                    // sits at row b*3+c, matching the diagonal of P.
                    obsIndex++;
                }
            }

            return (A, L, P);
        }

        /// <summary>
        /// 重み行列を作成
        /// </summary>
        private static double[][] CreateWeightMatrix(List<Baseline> baselines)
        {
            int nObs = baselines.Count * 3;
            var P = new double[nObs][];

            for (int i = 0; i < nObs; i++)
            {
                P[i] = new double[nObs];
                // Only the diagonal is set, and the multiply routines read P[k][k] alone.
                P[i][i] = 1.0;  // 等重み
            }

            return P;
        }

        /// <summary>
        /// A^T * P * A を計算
        /// </summary>
        private static double[][] MultiplyATP_A(double[][] A, double[][] P)
        {
            // The result is square with one row and column per unknown; A[0] gives that size, so
            // at least one baseline is required.
            int nRows = A[0].Length;
            int nObs = A.Length;
            var result = new double[nRows][];

            for (int i = 0; i < nRows; i++)
            {
                result[i] = new double[nRows];
                for (int j = 0; j < nRows; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < nObs; k++)
                    {
                        // With a diagonal P this sum is entry (i, j) of A^T P A: on the diagonal
                        // it counts the baselines touching that free point, and off it adds -1 for
                        // each baseline linking two free points in the same component.
                        sum += A[k][i] * P[k][k] * A[k][j];
                    }
                    result[i][j] = sum;
                }
            }

            return result;
        }

        /// <summary>
        /// A^T * P * L を計算
        /// </summary>
        private static double[] MultiplyATP_L(double[][] A, double[][] P, double[] L)
        {
            int nUnknowns = A[0].Length;
            int nObs = A.Length;
            var result = new double[nUnknowns];

            for (int i = 0; i < nUnknowns; i++)
            {
                double sum = 0;
                for (int k = 0; k < nObs; k++)
                {
                    // Each entry is the weighted dot product of column i of A with the
                    // misclosures, the right-hand side of the normal equations.
                    sum += A[k][i] * P[k][k] * L[k];
                }
                result[i] = sum;
            }

            return result;
        }

        /// <summary>
        /// Choleski分解による解法
        /// </summary>
        private static double[] SolveCholesky(double[][] N, double[] U)
        {
            int n = N.Length;
            
            // Choleski分解: N = L * L^T
            var L = CholeskyDecomposition(N);
            
            // Forward substitution: L * y = U
            var y = new double[n];
            for (int i = 0; i < n; i++)
            {
                double sum = U[i];
                for (int j = 0; j < i; j++)
                    sum -= L[i][j] * y[j];
                // The decomposition has already rejected any pivot at or below 1e-10, so the
                // diagonal divisor is never zero here.
                y[i] = sum / L[i][i];
            }

            // Backward substitution: L^T * x = y
            var x = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = y[i];
                for (int j = i + 1; j < n; j++)
                    sum -= L[j][i] * x[j];
                // L[j][i] reads L transposed without storing it; x holds the corrections in the
                // column order of A.
                x[i] = sum / L[i][i];
            }

            return x;
        }

        /// <summary>
        /// Choleski分解
        /// </summary>
        private static double[][] CholeskyDecomposition(double[][] A)
        {
            int n = A.Length;
            var L = new double[n][];

            for (int i = 0; i < n; i++)
            {
                L[i] = new double[n];

                for (int j = 0; j <= i; j++)
                {
                    double sum = 0;

                    for (int k = 0; k < j; k++)
                        sum += L[i][k] * L[j][k];

                    // A pivot of (nearly) zero means the normal matrix is singular: some point is
                    // not tied to a fixed point, so its coordinates cannot be determined.
                    if (i == j && A[i][i] - sum <= 1e-10)
                        throw new Exception("正規方程式が特異です（固定点に結合されていない点があります）");
                    // Rows are finished in order and j never exceeds i, so L[j][j] in the divisor
                    // is already known; for j equal to i the square root gives the diagonal.
                    if (i == j)
                        L[i][j] = Math.Sqrt(Math.Max(0.0, A[i][i] - sum));
                    else
                        L[i][j] = (A[i][j] - sum) / L[j][j];
                }
            }

            return L;
        }

        /// <summary>
        /// 座標を更新
        /// </summary>
        private static void UpdateCoordinates(List<SurveyPoint> freePoints, Dictionary<int, double[]> coords, double[] delta)
        {
            for (int i = 0; i < freePoints.Count; i++)
            {
                int pointId = freePoints[i].Id;
                // delta uses the column layout of A, three entries per free point in freePoints
                // order, so index i*3 is X of the i-th free point.
                coords[pointId][0] += delta[i * 3 + 0];
                coords[pointId][1] += delta[i * 3 + 1];
                coords[pointId][2] += delta[i * 3 + 2];
            }
        }

        /// <summary>
        /// 残差を計算
        /// </summary>
        private static void CalculateResiduals(NetworkGraph graph, Dictionary<int, double[]> coords, AdjustmentResult result)
        {
            foreach (var baseline in graph.Baselines)
            {
                var from = coords[baseline.FromPointId];
                var to = coords[baseline.ToPointId];

                var calcVX = to[0] - from[0];
                var calcVY = to[1] - from[1];
                var calcVZ = to[2] - from[2];

                // Example: a computed DX of 100.003 against an observed 100.000 gives vx 0.003,
                // and with vy 0.004 and vz 0 the norm is 0.005.
                var vx = calcVX - baseline.DX;
                var vy = calcVY - baseline.DY;
                var vz = calcVZ - baseline.DZ;

                result.Residuals[baseline.Id] = new BaselineResidual
                {
                    BaselineId = baseline.Id,
                    FromPointId = baseline.FromPointId,
                    ToPointId = baseline.ToPointId,
                    VX = vx,
                    VY = vy,
                    VZ = vz,
                    Norm = Math.Sqrt(vx * vx + vy * vy + vz * vz)
                };
            }
        }

        /// <summary>
        /// 統計量を計算
        /// </summary>
        private static void CalculateStatistics(AdjustmentResult result, int nObs, int nUnknowns)
        {
            // σ₀ = √(VTV / DOF)
            var vtv = result.Residuals.Values.Sum(r => r.VX * r.VX + r.VY * r.VY + r.VZ * r.VZ);
            // Example: vtv 0.0009 with 3 degrees of freedom gives σ₀ = √0.0003 ≈ 0.0173, while the
            // RMS below divides by all 9 components and gives 0.01.
            result.SigmaUnit = Math.Sqrt(vtv / result.DegreesOfFreedom);

            // 最大残差
            result.MaxResidual = result.Residuals.Values.Max(r => r.Norm);

            // RMS残差
            result.RmsResidual = Math.Sqrt(vtv / nObs);

            // 平均残差
            result.AverageResidual = result.Residuals.Values.Average(r => r.Norm);
        }

        /// <summary>
        /// 調整後座標を格納
        /// </summary>
        private static void StoreAdjustedCoordinates(NetworkGraph graph, Dictionary<int, double[]> coords, AdjustmentResult result)
        {
            foreach (var point in graph.Points)
            {
                // Every graph point is stored from the final working coordinates, while X0, Y0, Z0
                // come from the unchanged SurveyPoint.
                var coord = coords[point.Id];
                var (lat, lon, height) = XYZToLLH(coord[0], coord[1], coord[2]);

                result.AdjustedCoordinates[point.Id] = new AdjustedCoordinate
                {
                    PointId = point.Id,
                    PointName = point.Name,
                    X0 = point.X,
                    Y0 = point.Y,
                    Z0 = point.Z,
                    X = coord[0],
                    Y = coord[1],
                    Z = coord[2],
                    DX = coord[0] - point.X,
                    DY = coord[1] - point.Y,
                    DZ = coord[2] - point.Z,
                    Lat = lat,
                    Lon = lon,
                    Height = height,
                    SigmaX = result.SigmaUnit * 0.01,  // 1% approximation
                    SigmaY = result.SigmaUnit * 0.01,
                    SigmaZ = result.SigmaUnit * 0.01
                };
            }
        }

        /// <summary>
        /// XYZからLLHに変換（GRS80）
        /// </summary>
        private static (double lat, double lon, double height) XYZToLLH(double x, double y, double z)
        {
            const double a = 6378137.0;
            // a is the GRS80 semi-major axis in metres and e2 its first eccentricity squared.
            const double e2 = 0.006694380022900787;

            double longitude = Math.Atan2(y, x);
            double p = Math.Sqrt(x * x + y * y);

            // 初期値を取得
            double latitude = Math.Atan2(z, p * (1.0 - e2));

            // 反復計算
            for (int iter = 0; iter < 5; iter++)
            {
                double sinLat = Math.Sin(latitude);
                // N is the prime vertical radius of curvature at the current latitude; each pass
                // refines the latitude from it, with five fixed passes and no convergence test.
                double N = a / Math.Sqrt(1.0 - e2 * sinLat * sinLat);
                latitude = Math.Atan2(z + e2 * N * sinLat, p);
            }

            double s = Math.Sin(latitude);
            double N2 = a / Math.Sqrt(1.0 - e2 * s * s);
            // Height follows from p = (N + h) cos(lat), so h is p / cos(lat) minus N at the final
            // latitude.
            double height = p / Math.Cos(latitude) - N2;

            // Latitude and longitude are returned in degrees, height in the coordinate units.
            return (latitude * 180.0 / Math.PI, longitude * 180.0 / Math.PI, height);
        }
    }
}
