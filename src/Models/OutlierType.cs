namespace BaselineSolver.Models
{
    /// <summary>
    /// 外れ値の種類を表す列挙型
    /// </summary>
    public enum OutlierType
    {
        /// <summary>
        /// 緯度方向の外れ値（_N成分のみ大きい）
        /// </summary>
        LatitudeOutlier,

        /// <summary>
        /// 経度方向の外れ値（_E成分のみ大きい）
        /// </summary>
        LongitudeOutlier,

        /// <summary>
        /// 高さ方向の外れ値（_U成分のみ大きい）
        /// </summary>
        HeightOutlier,

        /// <summary>
        /// 複数の成分に外れ値
        /// </summary>
        MultipleOutlier
    }
}
