/*
 * Turns one set of rnx2rtkp settings into a multi-line, label-aligned text summary. Each coded
 * setting goes through its own private switch helper. Integer codes that no helper knows are shown
 * as "Unknown(n)", so a bad value still yields a readable line. Base coordinates appear only for a
 * fixed base station, in a format chosen by the coordinate type.
 */
using System.Collections.Generic;
using System.Text;
using BaselineSolver.Models;
using BaselineSolver.Enums;

namespace BaselineSolver.Builders
{
    public static class Rnx2RtkpSummaryBuilder
    {
        public static string Build(Rnx2RtkpSettings? s)
        {
            // A null settings object yields one fixed message line instead of a summary, so
            // callers can display the result as-is.
            if (s == null)
                return "設定が読み込まれていません";

            var sb = new StringBuilder();

            sb.AppendLine($"モード    : {PosModeToText(s.PosMode)}");
            // The frequency number is printed after an "L" without mapping, so a value of 2 prints
            // as "L2".
            sb.AppendLine($"周波数    : L{s.Frequency}");
            sb.AppendLine($"仰角Mask  : {s.ElMask}°");
            sb.AppendLine($"衛星系    : {NavSysToText(s.NavSys)}");
            // The threshold is printed raw next to the mode, even when AR is OFF.
            sb.AppendLine($"AR        : {ArModeToText(s.ArMode)} (閾値={s.ArThres})");
            sb.AppendLine($"電離層    : {IonoOptToText(s.IonoOpt)}");
            sb.AppendLine($"対流圏    : {TropOptToText(s.TropOpt)}");
            sb.AppendLine($"基準局    : {BaseStationTypeToText(s.BaseStationType)}");

            // ↓ BaseStationType が 0 のときだけ基準局座標を表示
            if (s.BaseStationType == BaseStationType.Fixed)
            {
                // For Auto, only the coordinate-system line is written; neither branch below
                // matches, so no coordinate values follow.
                sb.AppendLine($"座標系    : {BasePosTypeToText(s.BasePosType)}");

                if (s.BasePosType == BasePosType.LLH)
                {
                    // Nine decimals for latitude and longitude and five for height; with XYZ, all
                    // three axes use four decimals in metres instead.
                    sb.AppendLine($"緯度      : {s.BasePos1:F9}");
                    sb.AppendLine($"経度      : {s.BasePos2:F9}");
                    sb.AppendLine($"楕円体高  : {s.BasePos3:F5} m");
                }
                else if (s.BasePosType == BasePosType.XYZ)
                {
                    sb.AppendLine($"X         : {s.BasePos1:F4} m");
                    sb.AppendLine($"Y         : {s.BasePos2:F4} m");
                    sb.AppendLine($"Z         : {s.BasePos3:F4} m");
                }
            }
            else
            {
                // Used for BaseRtcm, VRS and any value outside the enum.
                sb.AppendLine("座標      : (RTCMより自動取得)");
            }

            return sb.ToString();
        }

        // ============================================================
        // 文字列変換
        // ============================================================

        private static string BaseStationTypeToText(BaseStationType t)
        {
            // The default arm catches values cast into the enum that match no named member.
            return t switch
            {
                BaseStationType.Fixed => "固定（RINEX / 手入力）",
                BaseStationType.BaseRtcm => "RTCM",
                BaseStationType.VRS => "VRS",
                _ => "Unknown"
            };
        }

        private static string BasePosTypeToText(BasePosType t)
        {
            // Auto is labelled as coming from RTCM, matching the non-fixed branch of Build.
            return t switch
            {
                BasePosType.Auto => "Auto (RTCM)",
                BasePosType.LLH => "緯度・経度・楕円高",
                BasePosType.XYZ => "ECEF (X,Y,Z)",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Checks bits in a fixed order, GPS, GLO, GAL, QZS, BDS, and names only these five; e.g.
        /// GPS|GAL (1|8 = 9) gives "GPS, GAL".
        /// </summary>
        private static string NavSysToText(NavSysFlags navsys)
        {
            var list = new List<string>();

            if (navsys.HasFlag(NavSysFlags.GPS)) list.Add("GPS");
            if (navsys.HasFlag(NavSysFlags.GLO)) list.Add("GLO");
            if (navsys.HasFlag(NavSysFlags.GAL)) list.Add("GAL");
            if (navsys.HasFlag(NavSysFlags.QZS)) list.Add("QZS");
            if (navsys.HasFlag(NavSysFlags.BDS)) list.Add("BDS");

            // When none of the five bits is set, the placeholder "(未選択)" replaces an empty string.
            return list.Count > 0
                ? string.Join(", ", list)
                : "(未選択)";
        }

        /// <summary>
        /// Codes 6, 7 and 8 all read as PPP; 4 and 5 fall through, e.g. 4 gives "Unknown(4)".
        /// </summary>
        private static string PosModeToText(int v) =>
            v switch
            {
                0 => "単独測位",
                1 => "DGPS",
                2 => "相対測位（移動）",
                3 => "相対測位（固定）",
                6 or 7 or 8 => "PPP",
                _ => $"Unknown({v})"
            };

        private static string ArModeToText(int v) =>
            v switch
            {
                0 => "OFF",
                1 => "Continuous",
                2 => "Instantaneous",
                3 => "Fix and Hold",
                _ => $"Unknown({v})"
            };

        /// <summary>
        /// Code 0 has no arm, so it prints as "Unknown(0)".
        /// </summary>
        private static string IonoOptToText(int v) =>
            v switch
            {
                1 => "Broadcast",
                2 => "SBAS",
                3 => "Dual-frequency",
                4 => "TEC",
                _ => $"Unknown({v})"
            };

        /// <summary>
        /// As with ionosphere, 0 and anything above 3 print as "Unknown(n)".
        /// </summary>
        private static string TropOptToText(int v) =>
            v switch
            {
                1 => "Saastamoinen",
                2 => "SBAS",
                3 => "Estimate ZTD",
                _ => $"Unknown({v})"
            };
    }
}
