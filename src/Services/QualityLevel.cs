namespace BaselineSolver.Services
{
    /// <summary>
    /// 品質レベルを表す列挙型
    /// </summary>
    public enum QualityLevel
    {
        /// <summary>
        /// 優秀：処理に使用推奨
        /// </summary>
        Excellent,

        /// <summary>
        /// 良好：処理に使用推奨
        /// </summary>
        Good,

        /// <summary>
        /// 普通：使用可能だが注意が必要
        /// </summary>
        Fair,

        /// <summary>
        /// 品質不良：使用非推奨
        /// </summary>
        Poor,

        /// <summary>
        /// 異常：使用禁止
        /// </summary>
        Abnormal
    }
}
