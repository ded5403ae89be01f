/*
 * Builds a survey result report from averaged multi-session point results and renders it as
 * fixed-layout text. CreateSurveyReport copies each averaged point, in point-name order, into a
 * report point. It then optionally adds plane rectangular coordinates and a geoid-based elevation,
 * and averages fix rates from the per-point session statistics. ExportToText takes the returned
 * report and writes the header, summary, per-point details and several tables. Conversion failures
 * are caught per point and recorded in that point's remarks, so one bad point does not abort the
 * whole report.
 */
using System;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 基準点測量用の成果簿を生成するサービスクラス
    /// </summary>
    public static class SurveyReportGenerator
    {
        /// <summary>
        /// 平均計算結果から成果簿データを生成
        /// </summary>
        /// <param name="multiSessionResult">複数セッション解析結果</param>
        /// <param name="averageResult">平均計算結果</param>
        /// <param name="projectName">事業名</param>
        /// <param name="surveyArea">測量地域</param>
        /// <param name="includePlaneCoordinates">平面直角座標を含めるか</param>
        /// <param name="includeElevation">標高を含めるか</param>
        /// <returns>成果簿データ</returns>
        public static SurveyReport CreateSurveyReport(
            MultiSessionResult multiSessionResult,
            MultiPointAverageResult averageResult,
            string projectName,
            string surveyArea,
            bool includePlaneCoordinates = true,
            bool includeElevation = true)
        {
            // Session count comes from the multi-session result, while the average precisions are
            // taken as-is from the averaging result. The survey date is the moment of generation,
            // not an observation time.
            var report = new SurveyReport
            {
                ProjectName = projectName,
                SurveyArea = surveyArea,
                SurveyPurpose = "基準点測量",
                SurveyDate = DateTime.Now,
                SessionCount = multiSessionResult.Sessions.Count,
                AverageHorizontalPrecision = averageResult.AverageHorizontalPrecision,
                AverageVerticalPrecision = averageResult.AverageVerticalPrecision
            };

            // 座標系情報を設定
            if (averageResult.Points.Any())
            {
                var firstPoint = averageResult.Points.First();
                // The zone written into the notes is estimated from the first point in the
                // result's own order, not the sorted order. Each report point later gets its own
                // zone estimate, so points spanning a zone boundary can differ from this note.
                int zoneNumber = CoordinateConverter.EstimateZoneNumber(firstPoint.MeanLat, firstPoint.MeanLon);
                report.Notes = $"平面直角座標系：{CoordinateConverter.GetZoneName(zoneNumber)}\n" +
                              $"（自動推定）\n\n" +
                              $"ジオイド高：国土地理院「日本のジオイド2011」を使用";
            }

            // 観測成果を追加
            int pointNo = 1;
            // Points are numbered No.1, No.2 and so on in the order of a string sort on PointName.
            // For example, "A10" sorts before "A2", so "A10" becomes No.1.
            foreach (var point in averageResult.Points.OrderBy(p => p.PointName))
            {
                // A point counts as accepted for every grade except Poor, including any value the
                // grade mapper reports as unknown. The observation date is also set to the
                // generation time.
                var reportPoint = new SurveyReportPoint
                {
                    PointNo = $"No.{pointNo}",
                    PointName = point.PointName,
                    Latitude = point.MeanLat,
                    Longitude = point.MeanLon,
                    EllipsoidHeight = point.MeanHeight,
                    HorizontalPrecision = point.HorizontalPrecision,
                    VerticalPrecision = point.VerticalPrecision,
                    SessionCount = point.TotalSessionCount,
                    StdDevLat = point.StdDevLat,
                    StdDevLon = point.StdDevLon,
                    StdDevHeight = point.StdDevHeight,
                    ConfidenceIntervalLat = point.ConfidenceIntervalLat,
                    ConfidenceIntervalLon = point.ConfidenceIntervalLon,
                    ConfidenceIntervalHeight = point.ConfidenceIntervalHeight,
                    QualityGrade = GetQualityGradeString(point.QualityGrade),
                    IsAccepted = point.QualityGrade != QualityGrade.Poor,
                    ObservationDate = DateTime.Now
                };

                // 平面直角座標を計算
                if (includePlaneCoordinates)
                {
                    try
                    {
                        // The zone is estimated separately for each point from its mean latitude
                        // and longitude. That zone is then passed to the conversion.
                        int zone = CoordinateConverter.EstimateZoneNumber(
                            reportPoint.Latitude,
                            reportPoint.Longitude);

                        var (x, y) = CoordinateConverter.ConvertToPlaneRectangular(
                            reportPoint.Latitude,
                            reportPoint.Longitude,
                            zone);

                        // Zone, X and Y are assigned together only after a successful conversion.
                        // The export relies on this, since it treats a point with X set as also
                        // having Y.
                        reportPoint.CoordinateSystemNo = zone;
                        reportPoint.X = x;
                        reportPoint.Y = y;
                    }
                    catch (Exception ex)
                    {
                        // 変換エラーは無視して備考に記録
                        reportPoint.Remarks = $"平面直角座標変換エラー: {ex.Message}";
                    }
                }

                // 標高を計算
                if (includeElevation)
                {
                    try
                    {
                        // The geoid height depends only on horizontal position. A null result
                        // means no value is available there, as opposed to an exception thrown
                        // during the calculation.
                        double? geoidHeight = GeoidCorrection.CalculateGeoidHeight(
                            reportPoint.Latitude,
                            reportPoint.Longitude);

                        if (geoidHeight.HasValue)
                        {
                            reportPoint.GeoidHeight = geoidHeight.Value;
                            reportPoint.GeoidModel = "日本のジオイド2011（Ver.2.1）";
                            // Elevation is ellipsoid height minus geoid height. For example, h =
                            // 45.1234 m and N = 36.5000 m gives H = 8.6234 m.
                            reportPoint.Elevation = reportPoint.EllipsoidHeight - geoidHeight.Value;
                        }
                        else
                        {
                            // The remark is appended with a leading space, so it follows any
                            // plane-conversion message written earlier for the same point.
                            reportPoint.Remarks += " ジオイド高計算不可（範囲外の可能性）";
                        }
                    }
                    catch (Exception ex)
                    {
                        reportPoint.Remarks += $" 標高計算エラー: {ex.Message}";
                    }
                }

                // Fix率を計算（Float解などとの区別）
                if (multiSessionResult.PointStats.ContainsKey(point.PointName))
                {
                    // A point with no statistics entry, or with an entry that has no observations,
                    // keeps its FixRate unset.
                    var stats = multiSessionResult.PointStats[point.PointName];
                    if (stats.Observations.Any())
                    {
                        // Fix rate is the plain mean over that point's observations, with every
                        // session weighted equally.
                        reportPoint.FixRate = stats.Observations.Average(o => o.FixRate);
                    }
                }

                report.Points.Add(reportPoint);
                pointNo++;
            }

            // 最大精度を計算
            if (report.Points.Any())
            {
                // These store the largest (worst) precision values over all report points. With no
                // points, they keep their defaults.
                report.MaxHorizontalPrecision = report.Points.Max(p => p.HorizontalPrecision);
                report.MaxVerticalPrecision = report.Points.Max(p => p.VerticalPrecision);
            }

            return report;
        }

        /// <summary>
        /// 成果簿をテキストファイルとしてエクスポート
        /// </summary>
        /// <param name="report">成果簿データ</param>
        /// <returns>テキスト形式の成果簿</returns>
        public static string ExportToText(SurveyReport report)
        {
            // Sections are appended in a fixed order. Sections for plane coordinates and
            // elevations appear only when at least one point has that data.
            var sb = new System.Text.StringBuilder();

            // ヘッダー
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("                  公共測量成果簿");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();
            sb.AppendLine($"事業名　　　：{report.ProjectName}");
            sb.AppendLine($"測量地域　　：{report.SurveyArea}");
            sb.AppendLine($"測量目的　　：{report.SurveyPurpose}");
            sb.AppendLine($"測量方法　　：{report.SurveyMethod}");
            // Contractor and surveyor fall back to a placeholder when null. Other header fields
            // are printed exactly as stored.
            sb.AppendLine($"実施日　　　：{report.SurveyDate:yyyy年MM月dd日}");
            sb.AppendLine($"受注者　　　：{report.Contractor ?? "（未入力）"}");
            sb.AppendLine($"作業者　　　：{report.Surveyor ?? "（未入力）"}");
            sb.AppendLine();

            // 作業規程
            sb.AppendLine("【作業規程】");
            sb.AppendLine($"準拠規程　　：{report.WorkStandard}");
            sb.AppendLine($"精度区分　　：{report.AccuracyClass}");
            sb.AppendLine($"測地基準系　：{report.GeodeticDatum}");
            sb.AppendLine();

            // 使用機器
            if (!string.IsNullOrEmpty(report.GnssReceiver))
            {
                // The equipment block is written only when a receiver name is present. A missing
                // serial number or antenna then shows the placeholder.
                sb.AppendLine("【使用機器】");
                sb.AppendLine($"GNSS受信機　：{report.GnssReceiver}");
                sb.AppendLine($"　S/N　　　　：{report.ReceiverSerialNo ?? "（未入力）"}");
                sb.AppendLine($"アンテナ　　：{report.Antenna ?? "（未入力）"}");
                sb.AppendLine($"　S/N　　　　：{report.AntennaSerialNo ?? "（未入力）"}");
                sb.AppendLine();
            }

            // 精度管理総括
            sb.AppendLine("【精度管理】");
            sb.AppendLine($"セッション数　　　　：{report.SessionCount}");
            sb.AppendLine($"観測点数　　　　　　：{report.Points.Count}");
            sb.AppendLine($"平均水平精度　　　　：{report.AverageHorizontalPrecision:F2} mm");
            sb.AppendLine($"平均垂直精度　　　　：{report.AverageVerticalPrecision:F2} mm");
            sb.AppendLine($"最大水平精度　　　　：{report.MaxHorizontalPrecision:F2} mm");
            sb.AppendLine($"最大垂直精度　　　　：{report.MaxVerticalPrecision:F2} mm");

            // This count uses the IsAccepted flag set at creation, so it reflects the
            // Poor-versus-other grade split.
            int acceptedCount = report.Points.Count(p => p.IsAccepted);
            sb.AppendLine($"合格点数　　　　　　：{acceptedCount} / {report.Points.Count}");
            sb.AppendLine();

            // 詳細成果
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("                    観測成果一覧");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();

            // Points are listed in the report's stored order, which is the name-sorted order from
            // CreateSurveyReport.
            foreach (var point in report.Points)
            {
                sb.AppendLine($"■ {point.PointNo} {point.PointName}");
                sb.AppendLine($"├─ 緯度（B）　　：{FormatLatitude(point.Latitude)}");
                sb.AppendLine($"├─ 経度（L）　　：{FormatLongitude(point.Longitude)}");
                sb.AppendLine($"├─ 楕円体高（h）：{point.EllipsoidHeight:F4} m");

                // Coordinates are shown only when zone, X and Y are all present, which is the case
                // only after a successful conversion.
                if (point.CoordinateSystemNo.HasValue && point.X.HasValue && point.Y.HasValue)
                {
                    sb.AppendLine($"├─ 座標系　　　　：{CoordinateConverter.GetZoneName(point.CoordinateSystemNo.Value)}");
                    sb.AppendLine($"├─ X座標　　　　：{point.X.Value:F3} m");
                    sb.AppendLine($"├─ Y座標　　　　：{point.Y.Value:F3} m");
                }

                if (point.Elevation.HasValue && point.GeoidHeight.HasValue)
                {
                    sb.AppendLine($"├─ ジオイド高（N）：{point.GeoidHeight.Value:F3} m");
                    sb.AppendLine($"├─ 標高（H）　　：{point.Elevation.Value:F3} m");
                    // The formula line echoes the three stored values rounded to millimetres.
                    // Because rounding happens per value, the printed difference can disagree with
                    // H in the last digit.
                    sb.AppendLine($"│  （計算式：h - N = {point.EllipsoidHeight:F3} - {point.GeoidHeight.Value:F3} = {point.Elevation.Value:F3}）");
                }

                sb.AppendLine($"├─ 水平精度　　　：{point.HorizontalPrecision:F2} mm");
                sb.AppendLine($"├─ 垂直精度　　　：{point.VerticalPrecision:F2} mm");
                sb.AppendLine($"├─ セッション数　：{point.SessionCount}");
                sb.AppendLine($"├─ Fix率　　　　：{point.FixRate:F1} %");
                sb.AppendLine($"├─ 品質等級　　　：{point.QualityGrade}");
                sb.AppendLine($"└─ 判定　　　　　：{(point.IsAccepted ? "合格" : "不合格")}");

                if (!string.IsNullOrEmpty(point.Remarks))
                {
                    sb.AppendLine($"   備考：{point.Remarks}");
                }

                sb.AppendLine();
            }

            // 成果表（一覧形式）
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("              詳細成果表（測地座標）");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();

            sb.AppendLine("点名　　　　緯度（度）　　　経度（度）　　　楕円体高(m)　水平精度(mm)　垂直精度(mm)　判定");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────");

            foreach (var point in report.Points)
            {
                // The negative width left-aligns the point name in 12 characters. Positive widths
                // right-align the numbers, and latitude and longitude are printed in decimal
                // degrees to nine places.
                sb.AppendLine($"{point.PointName,-12}{point.Latitude,14:F9}  {point.Longitude,14:F9}  {point.EllipsoidHeight,10:F4}  {point.HorizontalPrecision,10:F2}  {point.VerticalPrecision,10:F2}  {(point.IsAccepted ? "合格" : "不合格"),6}");
            }

            sb.AppendLine();

            // 平面直角座標系がある場合、追加の成果表
            if (report.Points.Any(p => p.X.HasValue))
            {
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine("            詳細成果表（平面直角座標）");
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine();

                sb.AppendLine("点名　　　　座標系　　X座標(m)　　　Y座標(m)　　　標高(m)　　水平精度(mm)　判定");
                sb.AppendLine("─────────────────────────────────────────────────────────────────────");

                // Only converted points are listed. Without a zone, the system column falls back
                // to the unset label.
                foreach (var point in report.Points.Where(p => p.X.HasValue))
                {
                    string systemName = point.CoordinateSystemNo.HasValue
                        ? CoordinateConverter.GetZoneName(point.CoordinateSystemNo.Value)
                        : "未設定";

                    // Elevation shows "-" when no geoid height was available. X and Y are read
                    // unconditionally because they are always set together.
                    sb.AppendLine($"{point.PointName,-12}{systemName,-10}{point.X!.Value,12:F3}  {point.Y!.Value,12:F3}  {(point.Elevation.HasValue ? point.Elevation.Value.ToString("F3") : "-"),10}  {point.HorizontalPrecision,12:F2}  {(point.IsAccepted ? "合格" : "不合格"),6}");
                }

                sb.AppendLine();
            }

            // 標高成果表（標高計算済みの点のみ）
            if (report.Points.Any(p => p.Elevation.HasValue))
            {
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine("                    標高成果表");
                sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                sb.AppendLine();

                sb.AppendLine("点名　　　　楕円体高(m)　ジオイド高(m)　標高(m)　　垂直精度(mm)　備考");
                sb.AppendLine("─────────────────────────────────────────────────────────────────");

                // Only points with a computed elevation appear here. The final column prints the
                // geoid model label stored on each point.
                foreach (var point in report.Points.Where(p => p.Elevation.HasValue))
                {
                    sb.AppendLine($"{point.PointName,-12}{point.EllipsoidHeight,11:F4}  {(point.GeoidHeight.HasValue ? point.GeoidHeight.Value.ToString("F3") : "-"),12}  {point.Elevation!.Value,9:F3}  {point.VerticalPrecision,12:F2}  {point.GeoidModel}");
                }

                sb.AppendLine();
            }

            // 標準偏差・95%信頼区間表
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine("                  標準偏差・信頼区間");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            sb.AppendLine();

            sb.AppendLine("点名　　　　緯度σ(秒)　経度σ(秒)　高さσ(mm)　95%CI_B(秒)　95%CI_L(秒)　95%CI_h(mm)");
            sb.AppendLine("─────────────────────────────────────────────────────────────────────");

            foreach (var point in report.Points)
            {
                // 標準偏差を秒に変換（1度 = 3600秒、高さはm→mm）
                double stdDevLatSec = point.StdDevLat * 3600.0;
                // Standard deviations and confidence intervals are treated as degrees for latitude
                // and longitude and metres for height. For example, 0.000001° × 3600 = 0.0036″ and
                // 0.005 m × 1000 = 5.00 mm.
                double stdDevLonSec = point.StdDevLon * 3600.0;
                double stdDevHeightMm = point.StdDevHeight * 1000.0;
                double ci95LatSec = point.ConfidenceIntervalLat * 3600.0;
                double ci95LonSec = point.ConfidenceIntervalLon * 3600.0;
                double ci95HeightMm = point.ConfidenceIntervalHeight * 1000.0;

                sb.AppendLine($"{point.PointName,-12}{stdDevLatSec,10:F4}  {stdDevLonSec,10:F4}  {stdDevHeightMm,9:F2}  {ci95LatSec,12:F4}  {ci95LonSec,12:F4}  {ci95HeightMm,11:F2}");
            }

            sb.AppendLine();

            // 備考
            sb.AppendLine("【備考】");
            // The notes hold the zone estimated from the first point and the geoid statement. They
            // are empty when the averaging result had no points.
            if (!string.IsNullOrEmpty(report.Notes))
            {
                sb.AppendLine(report.Notes);
            }

            sb.AppendLine();
            sb.AppendLine("※ ジオイド高は国土地理院「日本のジオイド2011（Ver.2.1）」を使用。");
            sb.AppendLine("※ 標高 = 楕円体高 - ジオイド高");
            sb.AppendLine();

            // フッター
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            // This timestamp is taken at export time, so it can differ from the survey date
            // recorded when the report was created.
            sb.AppendLine($"作成日時：{DateTime.Now:yyyy年MM月dd日 HH時mm分}");
            sb.AppendLine($"作成ソフト：OrbisNet Sigma (RTK/VRS 基線解析・平均計算システム)");
            sb.AppendLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

            return sb.ToString();
        }

        /// <summary>
        /// 緯度を度分秒形式にフォーマット
        /// </summary>
        private static string FormatLatitude(double degrees)
        {
            // The degree part is the truncated integer. Minutes come from the fractional part ×
            // 60, and seconds from the remaining fraction × 60. For example, 35.6812 gives 35,
            // 40.872 → 40, then 0.872 × 60 ≈ 52.32, printed as 35°40′52.320000″.
            int d = (int)degrees;
            double mFrac = (degrees - d) * 60.0;
            int m = (int)mFrac;
            double s = (mFrac - m) * 60.0;

            return $"{d}°{m:D2}′{s:F6}″";
        }

        /// <summary>
        /// 経度を度分秒形式にフォーマット
        /// </summary>
        private static string FormatLongitude(double degrees)
        {
            // Uses the same truncate-and-multiply steps as the latitude formatter, applied to
            // longitude.
            int d = (int)degrees;
            double mFrac = (degrees - d) * 60.0;
            int m = (int)mFrac;
            double s = (mFrac - m) * 60.0;

            return $"{d}°{m:D2}′{s:F6}″";
        }

        /// <summary>
        /// 品質等級を文字列に変換
        /// </summary>
        private static string GetQualityGradeString(QualityGrade grade)
        {
            // Any grade outside the four named values maps to the unknown label instead of
            // throwing.
            return grade switch
            {
                QualityGrade.Excellent => "優秀",
                QualityGrade.Good => "良好",
                QualityGrade.Fair => "許容",
                QualityGrade.Poor => "要再観測",
                _ => "不明"
            };
        }
    }
}
