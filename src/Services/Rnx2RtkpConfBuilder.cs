/*
 * Renders an Rnx2RtkpSettings object as the text of a key=value .conf file, one option per line,
 * with groups separated by blank lines. Most values come straight from the settings.
 * BaseStationType chooses the base-position block, and the output and statistics blocks are fixed
 * text.
 */
using System.Globalization;
using System.Text;
using BaselineSolver.Enums;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    public static class Rnx2RtkpConfBuilder
    {
        /// <summary>
        /// .conf ファイルの内容文字列を返す。
        /// BaseStationType に応じて ant2-postype を設定する。
        /// </summary>
        public static string Build(Rnx2RtkpSettings s)
        {
            var sb = new StringBuilder();

            // ----- 基本設定 -----
            sb.AppendLine($"pos1-posmode     ={s.PosMode}");
            sb.AppendLine($"pos1-frequency   ={s.Frequency}");

            // ----- 仰角マスク -----
            sb.AppendLine($"pos1-elmask      ={s.ElMask.ToString("F1", CultureInfo.InvariantCulture)}");
            sb.AppendLine();

            // ----- 測位衛星システム -----
            // The enum is written as its integer value, so a flags combination gives the sum of
            // its members.
            sb.AppendLine($"pos1-navsys      ={(int)s.NavSys}");
            sb.AppendLine();

            // ----- アンビギュイティ解法 -----
            sb.AppendLine($"pos2-armode      ={s.ArMode}");
            // Decimals are formatted with the invariant culture so the file always uses '.' as the
            // separator, even under a comma-decimal locale.
            sb.AppendLine($"pos2-arthres     ={s.ArThres.ToString("F2", CultureInfo.InvariantCulture)}");
            sb.AppendLine($"pos2-arlockcnt   ={s.ArReset}");
            sb.AppendLine();

            // ----- 大気遅延補正 -----
            sb.AppendLine($"pos1-ionoopt     ={s.IonoOpt}");
            sb.AppendLine($"pos1-tropopt     ={s.TropOpt}");
            sb.AppendLine();

            // ----- 基準点座標タイプ・位置 -----
            switch (s.BaseStationType)
            {
                // Any BasePosType other than LLH, Auto included, is written as xyz.
                // Rnx2RtkpSettingsService.ValidateForExecution rejects Auto for a fixed base
                // before execution.
                case BaseStationType.Fixed:
                    // 固定基準点: ant2-pos1/pos2/pos3 は必須
                    var baseType = s.BasePosType == BasePosType.LLH ? "llh" : "xyz";
                    sb.AppendLine($"ant2-postype     ={baseType}");
                    if (s.BasePosType == BasePosType.LLH)
                    {
                        // In LLH form the first two coordinates get nine decimals and the third
                        // gets five; the xyz form gives all three four decimals.
                        sb.AppendLine($"ant2-pos1        ={s.BasePos1.ToString("F9", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos2        ={s.BasePos2.ToString("F9", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos3        ={s.BasePos3.ToString("F5", CultureInfo.InvariantCulture)}");
                    }
                    else
                    {
                        sb.AppendLine($"ant2-pos1        ={s.BasePos1.ToString("F4", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos2        ={s.BasePos2.ToString("F4", CultureInfo.InvariantCulture)}");
                        sb.AppendLine($"ant2-pos3        ={s.BasePos3.ToString("F4", CultureInfo.InvariantCulture)}");
                    }
                    break;

                // Both station types share one branch. A BaseStationType with no case here writes
                // no ant2 lines, only the blank line that follows.
                case BaseStationType.BaseRtcm:
                case BaseStationType.VRS:
                    // RTCM/VRS: ant2-postype はRINEXヘッダから自動取得
                    sb.AppendLine("ant2-postype     =rinexhead");
                    break;
            }
            sb.AppendLine();

            // ----- 出力形式 -----
            sb.AppendLine("out-solformat    =llh");
            sb.AppendLine("out-height       =ellipsoidal");
            sb.AppendLine("out-geoid        =internal");
            sb.AppendLine("out-outhead      =on");
            sb.AppendLine("out-nmeaintv1    =0.0");
            sb.AppendLine();

            // ----- 統計処理 -----
            sb.AppendLine("stats-eratio1    =100");
            sb.AppendLine("stats-eratio2    =100");
            sb.AppendLine();

            return sb.ToString();
        }
    }
}
