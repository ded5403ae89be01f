/*
 * Holds one baseline's quality evaluation: its ID and endpoint names, length and fix rate,
 * residual and loop-error measures, the abnormal flag with its reasons, a quality level, and a
 * reference back to the evaluated Baseline.
 */
using BaselineSolver.Models;
using System.Collections.Generic;

namespace BaselineSolver.Services
{
    // ========================================
    // 補助クラス定義
    // ========================================

    /// <summary>
    /// 基線品質評価結果
    /// </summary>
    public class BaselineQualityResult
    {
        public int BaselineId { get; set; }
        public string FromPointName { get; set; }
        public string ToPointName { get; set; }
        public double Length { get; set; }
        public double FixRate { get; set; }
        public double ResidualNorm { get; set; }
        public double LoopErrorContribution { get; set; }
        public double StandardizedResidual { get; set; }
        public bool IsAbnormal { get; set; }
        public QualityLevel QualityLevel { get; set; }
        /// <summary>
        /// Initialised to an empty list, so reasons can be appended without a null check.
        /// </summary>
        public List<string> AbnormalReasons { get; set; } = new List<string>();
        public Baseline OriginalBaseline { get; set; }
    }
}
