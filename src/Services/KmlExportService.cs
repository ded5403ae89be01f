/*
 * Builds a KML 2.2 document as a string from averaged survey points and can package any KML text
 * as a KMZ archive. GenerateKml appends the header, the four grade styles, one Placemark per point
 * inside a folder and a hidden summary Placemark, all in order to one StringBuilder that the
 * private helpers share. Each point Placemark names a style by id, so the ids written by AddStyles
 * must match those GetStyleUrl returns. SaveAsKmz takes finished text, so GenerateKml runs first
 * and its output is passed in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// KML/KMZエクスポートサービス
    /// </summary>
    public static class KmlExportService
    {
        /// <summary>
        /// 平均結果をKML形式で保存（標高対応）
        /// </summary>
        public static string GenerateKml(MultiPointAverageResult averageResult, string projectName = "RTK/VRS観測結果", bool includeElevation = true)
        {
            // Every helper appends to this one builder in sequence, so the order of the calls
            // below is the order of elements in the output.
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
            sb.AppendLine("  <Document>");
            // The project name lands in plain element content, so it is escaped: a name such as
            // A&B becomes A&amp;B and the document stays well formed.
            sb.AppendLine($"    <name>{EscapeXml(projectName)}</name>");
            sb.AppendLine($"    <description>RTK/VRS平均計算結果 - 生成日時: {DateTime.Now:yyyy-MM-dd HH:mm:ss}</description>");

            // スタイル定義
            AddStyles(sb);

            // フォルダの開始
            sb.AppendLine("    <Folder>");
            sb.AppendLine("      <name>観測点</name>");
            sb.AppendLine("      <open>1</open>");

            // 各観測点を追加
            foreach (var point in averageResult.Points.OrderBy(p => p.PointName))
            {
                // Points are sorted by name with the default string comparer, so the folder lists
                // them by name regardless of their order in the result; an empty list leaves the
                // folder empty.
                AddPlacemark(sb, point, includeElevation);
            }

            sb.AppendLine("    </Folder>");

            // 統計情報
            AddStatistics(sb, averageResult);

            sb.AppendLine("  </Document>");
            sb.AppendLine("</kml>");

            return sb.ToString();
        }

        /// <summary>
        /// KMLファイルをKMZ形式で保存
        /// </summary>
        public static void SaveAsKmz(string kmlContent, string kmzFilePath)
        {
            // A new GUID-named folder keeps concurrent exports apart and holds nothing but doc.kml
            // when it is zipped.
            var tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            // The finally block removes the temporary folder whether writing and zipping succeed
            // or throw; an exception still reaches the caller after the cleanup.
            try
            {
                // KMLファイルを一時ディレクトリに保存
                var kmlPath = Path.Combine(tempDir, "doc.kml");
                // doc.kml is the conventional main entry name in a KMZ, and UTF-8 matches the
                // encoding declared in the XML header.
                File.WriteAllText(kmlPath, kmlContent, Encoding.UTF8);

                // KMZファイルを作成（ZIPアーカイブ）
                if (File.Exists(kmzFilePath))
                    File.Delete(kmzFilePath);

                // Passing false for includeBaseDirectory puts doc.kml at the archive root instead
                // of inside the GUID folder; CreateFromDirectory throws when the destination
                // already exists, which is why an existing file is deleted just before.
                System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, kmzFilePath, System.IO.Compression.CompressionLevel.Optimal, false);
            }
            finally
            {
                // 一時ディレクトリを削除
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
        }

        /// <summary>
        /// スタイル定義を追加（品質グレード別）
        /// </summary>
        private static void AddStyles(StringBuilder sb)
        {
            // 優秀 (Excellent) - 緑
            sb.AppendLine("    <Style id=\"excellent\">");
            sb.AppendLine("      <IconStyle>");
            // KML colors are aabbggrr hex, alpha first and red last, so ff00ff00 is opaque green.
            sb.AppendLine("        <color>ff00ff00</color>");
            sb.AppendLine("        <scale>1.2</scale>");
            sb.AppendLine("        <Icon>");
            sb.AppendLine("          <href>http://maps.google.com/mapfiles/kml/paddle/grn-circle.png</href>");
            sb.AppendLine("        </Icon>");
            sb.AppendLine("      </IconStyle>");
            sb.AppendLine("      <LabelStyle>");
            sb.AppendLine("        <scale>1.0</scale>");
            sb.AppendLine("      </LabelStyle>");
            sb.AppendLine("    </Style>");

            // 良好 (Good) - 青
            sb.AppendLine("    <Style id=\"good\">");
            sb.AppendLine("      <IconStyle>");
            // In aabbggrr order ffff0000 is opaque blue.
            sb.AppendLine("        <color>ffff0000</color>");
            sb.AppendLine("        <scale>1.1</scale>");
            sb.AppendLine("        <Icon>");
            sb.AppendLine("          <href>http://maps.google.com/mapfiles/kml/paddle/blu-circle.png</href>");
            sb.AppendLine("        </Icon>");
            sb.AppendLine("      </IconStyle>");
            sb.AppendLine("      <LabelStyle>");
            sb.AppendLine("        <scale>0.9</scale>");
            sb.AppendLine("      </LabelStyle>");
            sb.AppendLine("    </Style>");

            // 許容 (Fair) - 黄
            sb.AppendLine("    <Style id=\"fair\">");
            sb.AppendLine("      <IconStyle>");
            sb.AppendLine("        <color>ff00ffff</color>");
            sb.AppendLine("        <scale>1.0</scale>");
            sb.AppendLine("        <Icon>");
            sb.AppendLine("          <href>http://maps.google.com/mapfiles/kml/paddle/ylw-circle.png</href>");
            sb.AppendLine("        </Icon>");
            sb.AppendLine("      </IconStyle>");
            sb.AppendLine("      <LabelStyle>");
            sb.AppendLine("        <scale>0.9</scale>");
            sb.AppendLine("      </LabelStyle>");
            sb.AppendLine("    </Style>");

            // 要再観測 (Poor) - 赤
            sb.AppendLine("    <Style id=\"poor\">");
            sb.AppendLine("      <IconStyle>");
            sb.AppendLine("        <color>ff0000ff</color>");
            sb.AppendLine("        <scale>1.3</scale>");
            sb.AppendLine("        <Icon>");
            sb.AppendLine("          <href>http://maps.google.com/mapfiles/kml/paddle/red-circle.png</href>");
            sb.AppendLine("        </Icon>");
            sb.AppendLine("      </IconStyle>");
            sb.AppendLine("      <LabelStyle>");
            sb.AppendLine("        <scale>1.1</scale>");
            sb.AppendLine("      </LabelStyle>");
            sb.AppendLine("    </Style>");
        }

        /// <summary>
        /// 観測点のPlacemarkを追加（標高対応）
        /// </summary>
        private static void AddPlacemark(StringBuilder sb, AverageResult point, bool includeElevation)
        {
            // Grades outside the four named ones get the fair style, so every placemark refers to
            // a style id that AddStyles writes.
            var styleUrl = GetStyleUrl(point.QualityGrade);

            // 標高計算（MSL = Height - GeoidHeight）
            double? altitude = null;
            double? geoidHeight = null;
            
            if (includeElevation)
            {
                // When the geoid lookup returns null, altitude stays null and the geoid and
                // elevation rows are left out of the balloon instead of being shown empty.
                geoidHeight = Services.GeoidCorrection.CalculateGeoidHeight(point.MeanLat, point.MeanLon);
                if (geoidHeight.HasValue)
                {
                    // Elevation is ellipsoidal height minus geoid height: a mean height of 50.000
                    // m with a geoid height of 36.500 m gives 13.500 m.
                    altitude = point.MeanHeight - geoidHeight.Value;
                }
            }

            sb.AppendLine("      <Placemark>");
            sb.AppendLine($"        <name>{EscapeXml(point.PointName)}</name>");
            sb.AppendLine($"        <styleUrl>#{styleUrl}</styleUrl>");
            // The HTML table sits inside CDATA, so its markup needs no XML escaping; the point
            // name is still escaped, which makes & display as &amp; inside the balloon HTML.
            sb.AppendLine("        <description><![CDATA[");
            sb.AppendLine("          <table border='1' cellpadding='5' style='border-collapse:collapse;'>");
            sb.AppendLine("            <tr><th colspan='2'>観測点情報</th></tr>");
            sb.AppendLine($"            <tr><td>観測点名</td><td>{EscapeXml(point.PointName)}</td></tr>");
            sb.AppendLine($"            <tr><td>セッション数</td><td>{point.TotalSessionCount}</td></tr>");
            sb.AppendLine($"            <tr><td>品質等級</td><td><b>{GetQualityGradeString(point.QualityGrade)}</b></td></tr>");
            // Nine decimals of a degree is about 0.1 mm of latitude on the ground.
            sb.AppendLine($"            <tr><td>緯度</td><td>{point.MeanLat:F9}°</td></tr>");
            sb.AppendLine($"            <tr><td>経度</td><td>{point.MeanLon:F9}°</td></tr>");
            sb.AppendLine($"            <tr><td>楕円体高</td><td>{point.MeanHeight:F3} m</td></tr>");
            
            // 標高情報を追加
            if (altitude.HasValue)
            {
                // altitude gets a value only when geoidHeight has one, so the null-forgiving
                // operator cannot meet a null here.
                sb.AppendLine($"            <tr><td>ジオイド高</td><td>{geoidHeight!.Value:F3} m</td></tr>");
                sb.AppendLine($"            <tr><td><b>標高</b></td><td><b>{altitude.Value:F3} m</b></td></tr>");
            }
            
            sb.AppendLine($"            <tr><td>水平精度</td><td>{point.HorizontalPrecision:F2} mm</td></tr>");
            sb.AppendLine($"            <tr><td>垂直精度</td><td>{point.VerticalPrecision:F2} mm</td></tr>");
            sb.AppendLine("          </table>");
            sb.AppendLine("        ]]></description>");
            sb.AppendLine("        <Point>");
            // clampToGround: 地表面に配置
            sb.AppendLine("          <altitudeMode>clampToGround</altitudeMode>");
            // KML coordinate order is longitude then latitude, and no altitude is written because
            // the point is clamped to the ground. KML numbers always use a dot.
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"          <coordinates>{point.MeanLon:F9},{point.MeanLat:F9}</coordinates>"));
            sb.AppendLine("        </Point>");
            sb.AppendLine("      </Placemark>");
        }

        /// <summary>
        /// 統計情報を追加
        /// </summary>
        private static void AddStatistics(StringBuilder sb, MultiPointAverageResult averageResult)
        {
            sb.AppendLine("    <Placemark>");
            sb.AppendLine("      <name>📊 統計情報</name>");
            // visibility 0 hides the summary pin when the file opens; it can still be switched on
            // in the viewer's place list.
            sb.AppendLine("      <visibility>0</visibility>");
            sb.AppendLine("      <description><![CDATA[");
            sb.AppendLine("        <h2>RTK/VRS平均計算 統計サマリー</h2>");
            sb.AppendLine("        <table border='1' cellpadding='5'>");
            sb.AppendLine($"          <tr><td>総観測点数</td><td>{averageResult.TotalPoints}</td></tr>");
            sb.AppendLine($"          <tr><td>平均水平精度</td><td>{averageResult.AverageHorizontalPrecision:F2} mm</td></tr>");
            sb.AppendLine($"          <tr><td>平均垂直精度</td><td>{averageResult.AverageVerticalPrecision:F2} mm</td></tr>");
            sb.AppendLine("        </table>");
            sb.AppendLine("      ]]></description>");

            // 中心座標を計算
            if (averageResult.Points.Any())
            {
                // The centre is the plain mean of latitudes and longitudes, e.g. longitudes 139.0
                // and 140.0 give 139.5; the Any check is needed because Average throws on an empty
                // sequence, and without points the summary has no geometry.
                var centerLat = averageResult.Points.Average(p => p.MeanLat);
                var centerLon = averageResult.Points.Average(p => p.MeanLon);

                sb.AppendLine("      <Point>");
                // clampToGround: 地表面に配置
                sb.AppendLine("        <altitudeMode>clampToGround</altitudeMode>");
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"        <coordinates>{centerLon:F9},{centerLat:F9}</coordinates>"));
                sb.AppendLine("      </Point>");
            }

            sb.AppendLine("    </Placemark>");
        }

        /// <summary>
        /// 品質グレードからスタイルIDを取得
        /// </summary>
        private static string GetStyleUrl(QualityGrade grade)
        {
            // The default arm maps any value outside the four grades to fair, so an unexpected
            // enum value still yields an id that exists in the document.
            return grade switch
            {
                QualityGrade.Excellent => "excellent",
                QualityGrade.Good => "good",
                QualityGrade.Fair => "fair",
                QualityGrade.Poor => "poor",
                _ => "fair"
            };
        }

        /// <summary>
        /// 品質グレードの日本語表現
        /// </summary>
        private static string GetQualityGradeString(QualityGrade grade)
        {
            // Unlike GetStyleUrl, an unknown grade shows as 不明 instead of borrowing the fair
            // label, so for such a value the icon and the text differ.
            return grade switch
            {
                QualityGrade.Excellent => "優秀",
                QualityGrade.Good => "良好",
                QualityGrade.Fair => "許容",
                QualityGrade.Poor => "要再観測",
                _ => "不明"
            };
        }

        /// <summary>
        /// XMLのエスケープ処理
        /// </summary>
        private static string EscapeXml(string text)
        {
            // Null and empty both give an empty string, so a missing name yields an empty element
            // instead of an exception.
            if (string.IsNullOrEmpty(text))
                return "";

            // The ampersand is replaced first; done later, the & inside the &lt; made for < would
            // be escaped again into &amp;lt;. Example: a<b&c becomes a&lt;b&amp;c.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }
    }
}
