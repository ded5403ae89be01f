using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 点ごとの新平均計算結果
    /// </summary>
    public class AverageResult
    {
        /// <summary>
        /// 点名
        /// </summary>
        public string PointName { get; set; }

        /// <summary>
        /// 平均緯度
        /// </summary>
        public double MeanLat { get; set; }

        /// <summary>
        /// 平均経度
        /// </summary>
        public double MeanLon { get; set; }

        /// <summary>
        /// 平均楕円体高
        /// </summary>
        public double MeanHeight { get; set; }

        /// <summary>
        /// 緯度の標準偏差
        /// </summary>
        public double StdDevLat { get; set; }

        /// <summary>
        /// 経度の標準偏差
        /// </summary>
        public double StdDevLon { get; set; }

        /// <summary>
        /// 高度の標準偏差
        /// </summary>
        public double StdDevHeight { get; set; }

        /// <summary>
        /// 緯度の標準誤差
        /// </summary>
        public double StdErrorLat { get; set; }

        /// <summary>
        /// 経度の標準誤差
        /// </summary>
        public double StdErrorLon { get; set; }

        /// <summary>
        /// 高度の標準誤差
        /// </summary>
        public double StdErrorHeight { get; set; }

        /// <summary>
        /// 緯度の95%信頼区間（±メートル）
        /// </summary>
        public double ConfidenceIntervalLat { get; set; }

        /// <summary>
        /// 経度の95%信頼区間（±メートル）
        /// </summary>
        public double ConfidenceIntervalLon { get; set; }

        /// <summary>
        /// 高度の95%信頼区間（±メートル）
        /// </summary>
        public double ConfidenceIntervalHeight { get; set; }

        /// <summary>
        /// 水平精度（RMS）
        /// </summary>
        public double HorizontalPrecision { get; set; }

        /// <summary>
        /// 垂直精度
        /// </summary>
        public double VerticalPrecision { get; set; }

        /// <summary>
        /// 平均計算に使用したセッション数
        /// </summary>
        public int ValidSessionCount { get; set; }

        /// <summary>
        /// 総セッション数
        /// </summary>
        public int TotalSessionCount { get; set; }

        /// <summary>
        /// 除外されたセッション番号のリスト
        /// </summary>
        public List<int> ExcludedSessionIds { get; set; } = new List<int>();

        /// <summary>
        /// 品質評価
        /// </summary>
        public QualityGrade QualityGrade { get; set; }

        /// <summary>
        /// 品質コメント
        /// </summary>
        public string QualityComment { get; set; }

        /// <summary>
        /// 座標系
        /// </summary>
        public string CoordinateSystem { get; set; } = "WGS84";

        /// <summary>
        /// ジオイドモデル
        /// </summary>
        public string GeoidModel { get; set; } = "GSI2011";
    }

    /// <summary>
    /// 複数点の新平均計算結果
    /// </summary>
    public class MultiPointAverageResult
    {
        /// <summary>
        /// 各点の平均結果
        /// </summary>
        public List<AverageResult> Points { get; set; } = new List<AverageResult>();

        /// <summary>
        /// 処理日時
        /// </summary>
        public string ProcessDate { get; set; }

        /// <summary>
        /// 処理者
        /// </summary>
        public string ProcessedBy { get; set; } = "OrbisNet Sigma";

        /// <summary>
        /// 備考
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// 品質評価のサマリ
        /// </summary>
        public int ExcellentCount { get; set; }
        /// <summary>
        /// These counters are set by the caller, apart from Points; nothing here keeps them in step
        /// with each point's QualityGrade.
        /// </summary>
        public int GoodCount { get; set; }
        public int FairCount { get; set; }
        public int PoorCount { get; set; }

        /// <summary>
        /// 総合精度
        /// </summary>
        public double AverageHorizontalPrecision { get; set; }
        /// <summary>
        /// Plain averages over the points are stored here, filled in by whatever builds the result.
        /// </summary>
        public double AverageVerticalPrecision { get; set; }

        /// <summary>
        /// 計算点数
        /// </summary>
        public int TotalPoints { get; set; }
    }
}
