namespace BaselineSolver.Models
{
    /// <summary>
    /// 拘束条件の種類
    /// </summary>
    public enum ConstraintType
    {
        /// <summary>
        /// Fixed is 0, so an unset ConstraintType defaults to it.
        /// </summary>
        Fixed,          // 拘束（Known）
        KnownPoint,     // 既知点として採用（座標固定）
        Free,           // 自由（推定対象点）
        WeightedFixed   // 重み付き拘束（弱拘束）
    }

    /// <summary>
    /// 平均計算モード
    /// </summary>
    public enum AdjustmentMode
    {
        /// <summary>
        /// OnePointFixed is 0 and is the default.
        /// </summary>
        OnePointFixed,      // 1点固定
        MultiPointFixed,    // 多点固定
        MinimalConstraint,  // 最小拘束平均
        WeightedConstraint  // 重み付き拘束平均
    }
}
