using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 外れ値検出結果（TAO外れ値検定用）
    /// </summary>
    public class OutlierReport
    {
        /// <summary>
        /// 対象点名
        /// </summary>
        public string PointName { get; set; }

        /// <summary>
        /// 総観測数
        /// </summary>
        public int TotalObservations { get; set; }

        /// <summary>
        /// 検出された外れ値数
        /// </summary>
        public int OutlierCount { get; set; }

        /// <summary>
        /// 外れ値率（%）
        /// </summary>
        public double OutlierRate => TotalObservations > 0 ? (double)OutlierCount / TotalObservations * 100 : 0.0;

        /// <summary>
        /// 除去前の統計量
        /// </summary>
        public StatisticalSummary Summary { get; set; }

        /// <summary>
        /// 除去後の統計量（外れ値除去時のみ）
        /// </summary>
        public StatisticalSummary? SummaryAfterRemoval { get; set; }

        /// <summary>
        /// 使用した検定方法
        /// </summary>
        public string TestMethod { get; set; }

        /// <summary>
        /// 使用した閾値
        /// </summary>
        public double TestThreshold { get; set; }

        /// <summary>
        /// 検出された外れ値のリスト
        /// </summary>
        public List<OutlierSession> DetectedOutliers { get; set; } = new List<OutlierSession>();
    }

    /// <summary>
    /// 外れ値として検出されたセッション
    /// </summary>
    public class OutlierSession
    {
        /// <summary>
        /// セッション番号
        /// </summary>
        public int SessionNo { get; set; }

        /// <summary>
        /// 緯度
        /// </summary>
        public double Lat { get; set; }

        /// <summary>
        /// 経度
        /// </summary>
        public double Lon { get; set; }

        /// <summary>
        /// 高度
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 緯度方向の偏差
        /// </summary>
        public double DeviationLat { get; set; }

        /// <summary>
        /// 経度方向の偏差
        /// </summary>
        public double DeviationLon { get; set; }

        /// <summary>
        /// 高度方向の偏差
        /// </summary>
        public double DeviationHeight { get; set; }

        /// <summary>
        /// 検定統計量
        /// </summary>
        public double TestStatistic { get; set; }

        /// <summary>
        /// 臨界値
        /// </summary>
        public double CriticalValue { get; set; }

        /// <summary>
        /// 外れ値判定理由
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// 外れ値の種類
        /// </summary>
        public OutlierType Type { get; set; }
    }

    /// <summary>
    /// 統計的要約情報
    /// </summary>
    public class StatisticalSummary
    {
        /// <summary>
        /// データ数
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 平均値（緯度）
        /// </summary>
        public double MeanLat { get; set; }

        /// <summary>
        /// 平均値（経度）
        /// </summary>
        public double MeanLon { get; set; }

        /// <summary>
        /// 平均値（高度）
        /// </summary>
        public double MeanHeight { get; set; }

        /// <summary>
        /// 標準偏差（緯度）
        /// </summary>
        public double StdDevLat { get; set; }

        /// <summary>
        /// 標準偏差（経度）
        /// </summary>
        public double StdDevLon { get; set; }

        /// <summary>
        /// 標準偏差（高度）
        /// </summary>
        public double StdDevHeight { get; set; }

        /// <summary>
        /// 最小値（緯度）
        /// </summary>
        public double MinLat { get; set; }

        /// <summary>
        /// 最大値（緯度）
        /// </summary>
        public double MaxLat { get; set; }

        /// <summary>
        /// 最小値（経度）
        /// </summary>
        public double MinLon { get; set; }

        /// <summary>
        /// 最大値（経度）
        /// </summary>
        public double MaxLon { get; set; }

        /// <summary>
        /// 最小値（高度）
        /// </summary>
        public double MinHeight { get; set; }

        /// <summary>
        /// 最大値（高度）
        /// </summary>
        public double MaxHeight { get; set; }

        /// <summary>
        /// RMS値（緯度）
        /// </summary>
        public double RmsLat { get; set; }

        /// <summary>
        /// RMS値（経度）
        /// </summary>
        public double RmsLon { get; set; }

        /// <summary>
        /// RMS値（高度）
        /// </summary>
        public double RmsHeight { get; set; }

        /// <summary>
        /// 水平RMS
        /// </summary>
        public double HorizontalRms { get; set; }

        /// <summary>
        /// 垂直RMS
        /// </summary>
        public double VerticalRms { get; set; }

        /// <summary>
        /// 3次元RMS
        /// </summary>
        public double TotalRms { get; set; }
    }
}
