namespace BaselineSolver.Services
{
    /// <summary>
    /// 選択戦略を表す列挙型
    /// </summary>
    public enum SelectionStrategy
    {
        /// <summary>
        /// 最小全域木戦略
        /// </summary>
        MinimumSpanningTree,

        /// <summary>
        /// 品質重視戦略
        /// </summary>
        QualityBased,

        /// <summary>
        /// 冗長性重視戦略
        /// </summary>
        RedundancyBased,

        /// <summary>
        /// ハイブリッド戦略
        /// </summary>
        Hybrid
    }
}
