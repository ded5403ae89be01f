/*
 * Saves Rnx2RtkpSettings as indented JSON in one fixed file under the user's local application
 * data folder, and loads them back. ValidateForExecution separately checks that the station type
 * and base position type agree, and does not touch the file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    public static class Rnx2RtkpSettingsService
    {
        private static readonly string SettingsDir =
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                         "BaselineSolver");
        private static readonly string SettingsPath = Path.Combine(SettingsDir, "rnx2rtkp.settings.json");

        public static void Save(Rnx2RtkpSettings settings)
        {
            // CreateDirectory does nothing if the folder already exists. WriteAllText replaces any
            // earlier file.
            Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }

        public static Rnx2RtkpSettings? Load()
        {
            // Returns null when nothing has been saved, so callers must supply defaults. Malformed
            // JSON makes Deserialize throw a JsonException.
            if (!File.Exists(SettingsPath)) return null;
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<Rnx2RtkpSettings>(json);
        }

        /// <summary>
        /// 解析実行直前のセーフガード検証。
        /// 不正な組み合わせは InvalidOperationException を投げて実行を中断する。
        /// </summary>
        public static void ValidateForExecution(Rnx2RtkpSettings s)
        {
            // RTCM and VRS take the base position from the RINEX header, so both require auto.
            if (s.BaseStationType == Enums.BaseStationType.BaseRtcm || s.BaseStationType == Enums.BaseStationType.VRS)
            {
                if (s.BasePosType != Enums.BasePosType.Auto)
                    throw new System.InvalidOperationException(
                        "RTCM/VRS では基準点座標タイプは auto 固定です");
            }
            else
            {
                // This branch covers Fixed and any other station type. Rnx2RtkpConfBuilder would
                // write Auto here as xyz coordinates instead of a header lookup.
                if (s.BasePosType == Enums.BasePosType.Auto)
                    throw new System.InvalidOperationException(
                        "固定基準点では basepos=auto は使用できません");
            }
        }
    }
}
