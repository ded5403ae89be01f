/*
 * Collects everything a preparation run produces: input counts, quality results and summary, the
 * selection outcome, the reduced graph and its constraints, the readiness flag, derived counts and
 * redundancy. The two string lists are created up front so every stage can append log lines and
 * warnings directly.
 */
using BaselineSolver.Models;
using System.Collections.Generic;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 準備処理結果
    /// </summary>
    public class PreparationReport
    {
        public NetworkGraph OriginalGraph { get; set; }
        public int TotalBaselines { get; set; }
        public int TotalPoints { get; set; }
        public QualitySummary QualitySummary { get; set; }
        public List<BaselineQualityResult> QualityResults { get; set; }
        public SelectionResult SelectionResult { get; set; }
        public List<string> PreparationSteps { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public AdjustmentConstraints Constraints { get; set; }
        public NetworkGraph AdjustedGraph { get; set; }
        /// <summary>
        /// Defaults to false, so a report whose run never reaches the readiness step reads as not
        /// ready.
        /// </summary>
        public bool IsReadyForAdjustment { get; set; }
        public int FinalBaselineCount { get; set; }
        public int RemovedBaselineCount { get; set; }
        public double AverageFixRate { get; set; }
        public int ExpectedRedundancy { get; set; }
    }
}
