/*
 * Models raw position samples read from a file and the outcome of filtering them. Each
 * PositionDataPoint starts valid with no reject reasons, so a filter only needs to clear IsValid
 * and add reasons for the samples it rejects. FilterResult pairs the original and filtered lists
 * with rejection counts per cause and the FilterSettings used. Its list properties start out null.
 */
using System;
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 位置情報データポイント（ファイルから読み込んだRaw データ）
    /// </summary>
    public class PositionDataPoint
    {
        public int Index { get; set; }
        public DateTime Time { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Height { get; set; }
        public double Ratio { get; set; }
        public int Q { get; set; }
        
        // フィルタリング結果
        public bool IsValid { get; set; } = true;
        public List<string> RejectReasons { get; set; } = new List<string>();
    }

    /// <summary>
    /// フィルタリング結果
    /// </summary>
    public class FilterResult
    {
        public List<PositionDataPoint> OriginalData { get; set; }
        public List<PositionDataPoint> FilteredData { get; set; }
        
        public int TotalPoints { get; set; }
        public int ValidPoints { get; set; }
        public int RejectedByRatio { get; set; }
        public int RejectedByJump { get; set; }
        public int RejectedBy3Sigma { get; set; }
        
        /// <summary>
        /// Gives the valid share as a percentage, for example 80 valid of 100 gives 80; a zero
        /// total returns 0 rather than dividing by zero.
        /// </summary>
        public double ValidationRate => TotalPoints > 0 ? (double)ValidPoints / TotalPoints * 100 : 0;
        
        public FilterSettings Settings { get; set; }
    }
}
