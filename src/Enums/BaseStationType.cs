namespace BaselineSolver.Enums
{
    /// <summary>
    /// Fixed is 0, the default, and it is the only type whose coordinates are printed.
    /// </summary>
    public enum BaseStationType
    {
        Fixed,                 //!< 固定（RINEX / 手入力）
        BaseRtcm,              //!< 可動局（74/75）
        VRS,                 //!< VRS / ネットワーク補正（76/75）
    }
}
