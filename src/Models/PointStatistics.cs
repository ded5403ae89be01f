/*
 * Holds one point's observations together with the mean, standard deviation and RMS of each
 * coordinate. The constructor only creates an empty observation list and an empty name. Every
 * count and statistic is a plain value that stays zero until a caller computes and stores it.
 */
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 点ごとの統計情報を管理するクラス
    /// </summary>
    public class PointStatistics
    {
        public string PointName { get; set; }
        public List<CoordinateObservation> Observations { get; set; }
        public int TotalObservationCount { get; set; }
        public int ValidObservationCount { get; set; }  // 外れ値を除いたカウント
        public double MeanLat { get; set; }
        public double MeanLon { get; set; }
        public double MeanHeight { get; set; }
        public double StdDevLat { get; set; }
        public double StdDevLon { get; set; }
        public double StdDevHeight { get; set; }
        public double RmsLat { get; set; }
        public double RmsLon { get; set; }
        public double RmsHeight { get; set; }

        public PointStatistics()
        {
            Observations = new List<CoordinateObservation>();
            PointName = string.Empty;
        }
    }
}
