/*
 * Checks an Rnx2RtkpSettings object and returns a ValidationResult with one error message for each
 * failed rule; it adds no warnings.
 */
using BaselineSolver.Models;

namespace BaselineSolver.Validation
{
    public static class Rnx2RtkpValidator
    {
        public static ValidationResult Validate(Rnx2RtkpSettings s)
        {
            var r = new ValidationResult();

            // A null settings object yields a single error and skips every other check.
            if (s == null)
            {
                r.AddError("設定が読み込まれていません。");
                return r;
            }

            // 基準局関連チェック
            switch (s.BaseStationType)
            {
                // A Fixed base station needs both a base observation path and a coordinate type
                // other than Auto; BaseRtcm and VRS skip these checks, as does any other type,
                // since the switch has no default.
                case Enums.BaseStationType.Fixed:
                    if (string.IsNullOrWhiteSpace(s.BaseObsPath))
                        r.AddError("Fixed 基準局では Base OBS ファイルが必要です。");
                    if (s.BasePosType == Enums.BasePosType.Auto)
                        r.AddError("Fixed 基準局では Base 座標は Auto にできません。");
                    break;

                case Enums.BaseStationType.BaseRtcm:
                case Enums.BaseStationType.VRS:
                    // RTCM/VRS の場合は OBS は不要
                    break;
            }

            if (s.Frequency <= 0)
                r.AddError("Frequency が不正です。");
            // Both bounds are inclusive: 0 and 90 are accepted, while -1 or 90.5 are rejected.
            if (s.ElMask < 0 || s.ElMask > 90)
                r.AddError("Elevation Mask は 0〜90 の範囲で指定してください。");

            return r;
        }
    }
}
