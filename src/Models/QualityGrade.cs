namespace BaselineSolver.Models
{
    /// <summary>
    /// 区間品質評価の総合グレードを表す enum
    /// </summary>
    public enum QualityGrade
    {
        /// <summary>
        /// 非常に高品質
        /// </summary>
        Excellent,

        /// <summary>
        /// 高品質
        /// </summary>
        Good,

        /// <summary>
        /// 品質不足
        /// </summary>
        Fair,

        /// <summary>
        /// 外れ値まみれ・データ不足
        /// </summary>
        Poor
    }
}
