using System;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 単一観測点の座標データ（新平均計算用拡張版）
    /// </summary>
    public class CoordinateObservation
    {
        /// <summary>
        /// セッション番号
        /// </summary>
        public int SessionNo { get; set; }

        /// <summary>
        /// 緯度（度）
        /// </summary>
        public double Lat { get; set; }

        /// <summary>
        /// 経度（度）
        /// </summary>
        public double Lon { get; set; }

        /// <summary>
        /// 楕円体高（m）
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Fix率（%）
        /// </summary>
        public double FixRate { get; set; }

        /// <summary>
        /// 有効観測フラグ
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// 外れ値判定フラグ
        /// </summary>
        public bool IsOutlier { get; set; }

        /// <summary>
        /// 外れ値の理由（例: "3σ超過", "ジャンプ検出"）
        /// </summary>
        public string OutlierReason { get; set; } = string.Empty;

        /// <summary>
        /// Z-score値
        /// </summary>
        public double ZScore { get; set; }

        /// <summary>
        /// 平均値からの偏差（m）
        /// </summary>
        public double DeviationFromMean { get; set; }

        /// <summary>
        /// 観測日時
        /// </summary>
        public DateTime ObservationTime { get; set; }

        /// <summary>
        /// ObservationTime defaults to local construction time, not to the observation time;
        /// readers must overwrite it. A new observation counts as valid and not an outlier until a
        /// filter says otherwise.
        /// </summary>
        public CoordinateObservation()
        {
            IsValid = true;
            IsOutlier = false;
            OutlierReason = string.Empty;
            ObservationTime = DateTime.Now;
            ZScore = 0.0;
            DeviationFromMean = 0.0;
        }
    }
}
