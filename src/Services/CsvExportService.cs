/*
 * Turns averaging, per-session, per-point and outlier results into CSV text, with one method per
 * table. Each method writes a header row and then appends one line per record to a StringBuilder.
 * Rows are sorted by point name, session number or file name, so output order does not follow
 * input order. Where elevation appears, it is the mean ellipsoidal height minus
 * GeoidCorrection.CalculateGeoidHeight at the mean position, written as "-" when no geoid height
 * comes back. Text fields pass through EscapeCsv, and most numeric rows use the invariant culture
 * so that decimals use a dot. ExportMasterCsv stacks a summary, grade counts and a per-point table
 * into one text with section markers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BaselineSolver.Services
{
    /// <summary>
    /// CSV出力サービスクラス
    /// </summary>
    public static class CsvExportService
    {
        /// <summary>
        /// 平均計算結果をCSV形式で出力する
        /// </summary>
        /// <param name="averageResult">平均計算結果</param>
        /// <returns>CSV形式の文字列</returns>
        public static string ExportAverageResultToCsv(Models.MultiPointAverageResult averageResult)
        {
            // Columns follow the header order exactly, so adding a column means changing both the
            // header string and the row format below.
            var sb = new StringBuilder();

            // ヘッダー行
            sb.AppendLine("観測点名,セッション数,有効データ数,緯度(度),経度(度),楕円体高(m),ジオイド高(m),標高(m),標準偏差_緯度(度),標準偏差_経度(度),標準偏差_高さ(m),標準誤差_緯度(度),標準誤差_経度(度),標準誤差_高さ(m),95%信頼区間_緯度(度),95%信頼区間_経度(度),95%信頼区間_高さ(m),水平精度(mm),垂直精度(mm),品質等級");

            // データ行
            foreach (var result in averageResult.Points.OrderBy(r => r.PointName))
            {
                // ジオイド高と標高を計算
                double? geoidHeight = GeoidCorrection.CalculateGeoidHeight(result.MeanLat, result.MeanLon);
                // A missing geoid height leaves elevation null, so both the geoid and the
                // elevation columns show "-" for that point instead of a number.
                double? elevation = geoidHeight.HasValue ? result.MeanHeight - geoidHeight.Value : null;

                // Latitude and longitude use 9 decimals, which is on the order of 0.1 mm. Angular
                // deviations use exponential format because their values in degrees are tiny.
                // Numbers always use a dot, so a decimal comma never splits a field.
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{EscapeCsv(result.PointName)},{result.TotalSessionCount},{result.ValidSessionCount}," +
                             $"{result.MeanLat:F9},{result.MeanLon:F9},{result.MeanHeight:F4}," +
                             $"{(geoidHeight.HasValue ? geoidHeight.Value.ToString("F3", CultureInfo.InvariantCulture) : "-")}," +
                             $"{(elevation.HasValue ? elevation.Value.ToString("F3", CultureInfo.InvariantCulture) : "-")}," +
                             $"{result.StdDevLat:E6},{result.StdDevLon:E6},{result.StdDevHeight:F6}," +
                             $"{result.StdErrorLat:E6},{result.StdErrorLon:E6},{result.StdErrorHeight:F6}," +
                             $"{result.ConfidenceIntervalLat:E6},{result.ConfidenceIntervalLon:E6},{result.ConfidenceIntervalHeight:F6}," +
                             $"{result.HorizontalPrecision:F2},{result.VerticalPrecision:F2}," +
                             $"{GetQualityGradeString(result.QualityGrade)}"));
            }

            // With no points the result is just the header line. Every line, including the last,
            // ends with a newline.
            return sb.ToString();
        }

        /// <summary>
        /// セッション詳細データをCSV形式で出力する
        /// </summary>
        /// <param name="multiSessionResult">複数セッション結果</param>
        /// <returns>CSV形式の文字列</returns>
        public static string ExportSessionDetailToCsv(Models.MultiSessionResult multiSessionResult)
        {
            var sb = new StringBuilder();

            // ヘッダー行
            sb.AppendLine("セッション番号,観測点名,緯度(度),経度(度),楕円体高(m),品質(Q),備考");

            // データ行
            foreach (var session in multiSessionResult.Sessions.OrderBy(s => s.SessionNo))
            {
                // Sessions are ordered by SessionNo, and inside each session results are ordered
                // by FileName, which fills the point-name column.
                foreach (var result in session.Results.OrderBy(r => r.FileName))
                {
                    // Lat, Lon and Hgt are escaped as strings and written as stored, not
                    // reformatted. Status goes out unchanged as the quality column, and FixRate is
                    // wrapped into the remark, so a rate of 95 gives Fix率:95%.
                    sb.AppendLine($"{session.SessionNo},{EscapeCsv(result.FileName)}," +
                                 $"{EscapeCsv(result.Lat)},{EscapeCsv(result.Lon)},{EscapeCsv(result.Hgt)}," +
                                 $"{result.Status},{EscapeCsv($"Fix率:{result.FixRate}%")}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 観測点統計情報をCSV形式で出力する
        /// </summary>
        /// <param name="multiSessionResult">複数セッション結果</param>
        /// <returns>CSV形式の文字列</returns>
        public static string ExportPointStatisticsToCsv(Models.MultiSessionResult multiSessionResult)
        {
            var sb = new StringBuilder();

            // ヘッダー行
            sb.AppendLine("観測点名,総観測数,平均緯度(度),平均経度(度),平均楕円体高(m),平均標高(m),範囲_緯度(m),範囲_経度(m),範囲_高さ(m),RMS_緯度(mm),RMS_経度(mm),RMS_高さ(mm)");

            // データ行
            foreach (var point in multiSessionResult.PointStats.OrderBy(p => p.Key))
            {
                var pointName = point.Key;
                var stats = point.Value;

                // 基本統計計算
                double meanLat = stats.Observations.Average(o => o.Lat);
                // Average, Max and Min throw InvalidOperationException on an empty sequence, so
                // every point in PointStats needs at least one observation.
                double meanLon = stats.Observations.Average(o => o.Lon);
                double meanHgt = stats.Observations.Average(o => o.Height);

                // ジオイド高と標高を計算
                double? geoidHeight = GeoidCorrection.CalculateGeoidHeight(meanLat, meanLon);
                // Elevation uses the geoid at the mean position, but the geoid height itself is
                // not a column in this table.
                double? elevation = geoidHeight.HasValue ? meanHgt - geoidHeight.Value : null;

                // 範囲計算
                double rangeLat = stats.Observations.Max(o => o.Lat) - stats.Observations.Min(o => o.Lat);
                // Ranges are max minus min in degrees here and are converted to metres below. The
                // height range is already in metres.
                double rangeLon = stats.Observations.Max(o => o.Lon) - stats.Observations.Min(o => o.Lon);
                double rangeHgt = stats.Observations.Max(o => o.Height) - stats.Observations.Min(o => o.Height);

                // 緯度経度を物理単位（メートル）に変換
                double latMetersPerDegree = 111194.92664455873; // 緯度1度あたりの長さ（メートル）
                // A degree of longitude shrinks with cos(meanLat): at 35°N it is about 91.1 km,
                // against about 111.2 km for a degree of latitude.
                double lonMetersPerDegree = 111194.92664455873 * Math.Cos(meanLat * Math.PI / 180.0);
                // For example, a latitude spread of 0.000001° becomes about 0.111 m.
                double rangeLatMeters = rangeLat * latMetersPerDegree;
                double rangeLonMeters = rangeLon * lonMetersPerDegree;

                // RMS計算
                double rmsLat = Math.Sqrt(stats.Observations.Average(o => Math.Pow((o.Lat - meanLat) * latMetersPerDegree, 2))) * 1000; // mmに変換
                // RMS is the square root of the mean squared deviation from the mean, dividing by
                // the count rather than the count minus one, then scaled to mm. For example, two
                // heights 2 mm apart each deviate 1 mm, giving 1.00.
                double rmsLon = Math.Sqrt(stats.Observations.Average(o => Math.Pow((o.Lon - meanLon) * lonMetersPerDegree, 2))) * 1000; // mmに変換
                double rmsHgt = Math.Sqrt(stats.Observations.Average(o => Math.Pow((o.Height - meanHgt), 2))) * 1000; // mmに変換

                // Ranges are written in metres with three decimals, and RMS values in millimetres
                // with two.
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{EscapeCsv(pointName)},{stats.TotalObservationCount}," +
                             $"{meanLat:F9},{meanLon:F9},{meanHgt:F4}," +
                             $"{(elevation.HasValue ? elevation.Value.ToString("F3", CultureInfo.InvariantCulture) : "-")}," +
                             $"{rangeLatMeters:F3},{rangeLonMeters:F3},{rangeHgt:F3}," +
                             $"{rmsLat:F2},{rmsLon:F2},{rmsHgt:F2}"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// 外れ値検出結果をCSV形式で出力する
        /// </summary>
        /// <param name="outlierReports">外れ値レポート辞書</param>
        /// <returns>CSV形式の文字列</returns>
        public static string ExportOutlierReportToCsv(Dictionary<string, Models.OutlierReport> outlierReports)
        {
            var sb = new StringBuilder();

            // ヘッダー行
            sb.AppendLine("観測点名,総観測数,外れ値数,外れ値率(%),セッション番号,外れ値タイプ,理由");

            // データ行
            foreach (var report in outlierReports.OrderBy(r => r.Key))
            {
                var pointName = report.Key;
                var reportObj = report.Value;
                // With zero observations the rate is set to 0 instead of dividing by zero;
                // otherwise, 2 outliers in 8 observations gives 25.0.
                var outlierPercentage = reportObj.TotalObservations > 0
                    ? (double)reportObj.OutlierCount / reportObj.TotalObservations * 100
                    : 0;

                // A point with an empty DetectedOutliers list still gets one row, with zero counts
                // and "-" placeholders, so every report key appears in the file.
                if (reportObj.DetectedOutliers.Count == 0)
                {
                    // 外れ値がない場合
                    sb.AppendLine($"{EscapeCsv(pointName)},{reportObj.TotalObservations},0,0.0,-,-,外れ値なし");
                }
                else
                {
                    // 外れ値がある場合
                    foreach (var outlier in reportObj.DetectedOutliers.OrderBy(o => o.SessionNo))
                    {
                        // One row is written per detected outlier, sorted by session, and each row
                        // repeats the point's totals. The count and rate come from OutlierCount,
                        // not from the length of the list.
                        sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{EscapeCsv(pointName)},{reportObj.TotalObservations},{reportObj.OutlierCount}," +
                                     $"{outlierPercentage:F1},{outlier.SessionNo},{GetOutlierTypeString(outlier.Type)}," +
                                     $"{EscapeCsv(outlier.Reason)}"));
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 統合CSV形式（すべての結果を単一CSVに）
        /// </summary>
        /// <param name="multiSessionResult">複数セッション結果</param>
        /// <param name="averageResult">平均計算結果</param>
        /// <param name="outlierReports">外れ値レポート辞書</param>
        /// <returns>統合CSV形式の文字列</returns>
        public static string ExportMasterCsv(
            Models.MultiSessionResult multiSessionResult,
            Models.MultiPointAverageResult averageResult,
            Dictionary<string, Models.OutlierReport> outlierReports)
        {
            // The result mixes key/value lines, section titles and a table separated by blank
            // lines, so it is not one rectangular CSV table.
            var sb = new StringBuilder();

            // ヘッダー
            sb.AppendLine("=== RTK/VRS平均計算 統合結果 ===");
            // The timestamp is the local clock at the time of the call, so repeated exports differ
            // in this line.
            sb.AppendLine($"出力日時,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"総セッション数,{multiSessionResult.Sessions.Count}");
            sb.AppendLine($"総観測点数,{averageResult.TotalPoints}");
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"平均水平精度(mm),{averageResult.AverageHorizontalPrecision:F2}"));
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"平均垂直精度(mm),{averageResult.AverageVerticalPrecision:F2}"));
            sb.AppendLine();

            // 集計情報
            sb.AppendLine("=== 品質等級別集計 ===");
            // The mm thresholds are label text only; the counts arrive already computed in
            // averageResult.
            sb.AppendLine($"優秀(≤5mm),{averageResult.ExcellentCount}");
            sb.AppendLine($"良好(≤10mm),{averageResult.GoodCount}");
            sb.AppendLine($"許容(≤20mm),{averageResult.FairCount}");
            sb.AppendLine($"要再観測(>20mm),{averageResult.PoorCount}");
            sb.AppendLine();

            // 平均結果
            sb.AppendLine("=== 観測点別詳細 ===");
            sb.AppendLine("観測点名,セッション数,緯度(度),経度(度),楕円体高(m),標高(m),水平精度(mm),垂直精度(mm),品質等級,外れ値数");

            foreach (var result in averageResult.Points.OrderBy(p => p.PointName))
            {
                // A point without an outlier report gets 0 instead of an exception from the
                // indexer.
                var outlierCount = outlierReports.ContainsKey(result.PointName)
                    ? outlierReports[result.PointName].OutlierCount
                    : 0;

                // ジオイド高と標高を計算
                double? geoidHeight = GeoidCorrection.CalculateGeoidHeight(result.MeanLat, result.MeanLon);
                double? elevation = geoidHeight.HasValue ? result.MeanHeight - geoidHeight.Value : null;

                sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{EscapeCsv(result.PointName)},{result.TotalSessionCount}," +
                             $"{result.MeanLat:F9},{result.MeanLon:F9},{result.MeanHeight:F4}," +
                             $"{(elevation.HasValue ? elevation.Value.ToString("F3", CultureInfo.InvariantCulture) : "-")}," +
                             $"{result.HorizontalPrecision:F2},{result.VerticalPrecision:F2}," +
                             $"{GetQualityGradeString(result.QualityGrade)},{outlierCount}"));
            }

            return sb.ToString();
        }

        #region ヘルパーメソッド

        /// <summary>
        /// CSVフィールドをエスケープする
        /// </summary>
        private static string EscapeCsv(string field)
        {
            // Null and empty input both become an empty field, so the two cannot be told apart in
            // the output.
            if (string.IsNullOrEmpty(field))
                return "";

            // カンマ、改行、二重引用符が含まれている場合は二重引用符で囲む
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n"))
            {
                // Embedded quotes are doubled before wrapping, so a"b becomes "a""b".
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }

            // Fields with no comma, quote or line feed are returned unchanged.
            return field;
        }

        /// <summary>
        /// 品質等級を文字列に変換
        /// </summary>
        private static string GetQualityGradeString(Models.QualityGrade grade)
        {
            // Grades not listed map to 不明 instead of throwing.
            return grade switch
            {
                Models.QualityGrade.Excellent => "優秀",
                Models.QualityGrade.Good => "良好",
                Models.QualityGrade.Fair => "許容",
                Models.QualityGrade.Poor => "要再観測",
                _ => "不明"
            };
        }

        /// <summary>
        /// 外れ値タイプを文字列に変換
        /// </summary>
        private static string GetOutlierTypeString(Models.OutlierType type)
        {
            // Any other outlier type, like an unknown grade, is written as 不明.
            return type switch
            {
                Models.OutlierType.LatitudeOutlier => "緯度",
                Models.OutlierType.LongitudeOutlier => "経度",
                Models.OutlierType.HeightOutlier => "高さ",
                Models.OutlierType.MultipleOutlier => "複合",
                _ => "不明"
            };
        }

        #endregion
    }
}
