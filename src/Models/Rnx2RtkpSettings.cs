using BaselineSolver.Enums;

namespace BaselineSolver.Models
{
    /// <summary>
    /// rnx2rtkp実行時の詳細設定を保持するクラス
    /// </summary>
    public class Rnx2RtkpSettings
    {
        /// <summary>
        /// 基地局種別
        /// </summary>
        public BaseStationType BaseStationType { get; set; }

        /// <summary>
        /// 基地局位置指定方法
        /// </summary>
        public BasePosType BasePosType { get; set; }

        /// <summary>
        /// 固定緯度
        /// </summary>
        public double BasePos1 { get; set; }

        /// <summary>
        /// 固定経度
        /// </summary>
        public double BasePos2 { get; set; }

        /// <summary>
        /// 固定高さ
        /// </summary>
        public double BasePos3 { get; set; }

        /// <summary>
        /// ローバー局の観測データファイルパス
        /// </summary>
        public string RoverObsPath { get; set; }

        /// <summary>
        /// 基地局の観測データファイルパス
        /// </summary>
        public string BaseObsPath { get; set; }

        /// <summary>
        /// 測位方法
        /// </summary>
        public int PosMode { get; set; } = 3;

        /// <summary>
        /// 周波数
        /// </summary>
        public int Frequency { get; set; } = 2;

        /// <summary>
        /// 仰角マスク（単位: 度）
        /// </summary>
        public double ElMask { get; set; } = 15.0;

        /// <summary>
        /// 使用する衛星システム（フラグで指定）
        /// </summary>
        public NavSysFlags NavSys { get; set; } = NavSysFlags.GPS | NavSysFlags.GLO;

        /// <summary>
        /// Ambiguity Resolution（AR）モード
        /// </summary>
        public int ArMode { get; set; } = 3;

        /// <summary>
        /// AR判定閾値
        /// </summary>
        public double ArThres { get; set; } = 3.0;

        /// <summary>
        /// AR リセット設定
        /// </summary>
        public int ArReset { get; set; } = 1;

        /// <summary>
        /// 電離層遅延補正方法
        /// </summary>
        public int IonoOpt { get; set; } = 1;

        /// <summary>
        /// 対流圏遅延補正方法
        /// </summary>
        public int TropOpt { get; set; } = 1;
    }
}
