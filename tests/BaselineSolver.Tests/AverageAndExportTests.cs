/*
 * Tests the session-combining path without running the solver: the Session helper builds analysed
 * SessionResult rows directly, CombineSessions averages them and detects outliers, and the
 * exports, plane coordinate conversion and survey report are checked against that output. The
 * export test switches to a comma-decimal culture to check that files keep dot decimals.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests
{
    public class AverageAndExportTests
    {
        /// <summary>An analysed session whose points sit at the given coordinates.</summary>
        private static SessionResult Session(int no, params (string Name, double Lat, double Lon, double Hgt)[] points)
        {
            // RawDir is non-empty and every row is a Fix at 100.0, so Validate marks the session
            // valid and UpdateStatistics counts each point as a success.
            var session = new SessionResult { SessionNo = no, SessionName = $"S{no}", RawDir = "RAW", IsSuccess = true };
            foreach (var p in points)
                session.Results.Add(new MainWindow.AnalysisResult
                {
                    FileName = p.Name,
                    Lat = p.Lat.ToString("F9"),
                    Lon = p.Lon.ToString("F9"),
                    Hgt = p.Hgt.ToString("F4"),
                    FixRate = "100.0",
                    Status = "Fix"
                });
            session.UpdateStatistics();
            session.Validate();
            return session;
        }

        /// <summary>
        /// Three sessions of two points whose coordinates differ by about 1e-8 degrees and whose
        /// heights differ by centimetres, so no session should be flagged.
        /// </summary>
        private static List<SessionResult> TwoPointSessions() => new()
        {
            Session(1, ("A", 35.680000000, 139.760000000, 10.00), ("B", 35.690000000, 139.770000000, 20.00)),
            Session(2, ("A", 35.680000010, 139.760000010, 10.01), ("B", 35.690000010, 139.770000000, 20.01)),
            Session(3, ("A", 35.680000020, 139.759999990, 10.03), ("B", 35.690000000, 139.770000010, 20.00)),
        };

        [Fact]
        public void CombineSessions_AveragesEachPointAndKeepsCloseSessions()
        {
            var log = new List<string>();
            var (combined, outliers, average) = MainWindow.CombineSessions(TwoPointSessions(), log.Add);

            var a = combined.PointStats["A"];
            Assert.Equal(3, a.Observations.Count);
            // Latitudes 35.68, 35.68000001 and 35.68000002 average to 35.68000001; heights 10.00,
            // 10.01 and 10.03 average to 30.04 / 3 = 10.013333.
            Assert.Equal(35.68000001, a.MeanLat, 9);
            Assert.Equal(10.013333, a.MeanHeight, 5);
            // Deviations from 10.013333 are -0.013333, -0.003333 and +0.016667; the expected value
            // divides their squared sum by n = 3, not n - 1, giving about 0.0125 m.
            Assert.Equal(Math.Sqrt((0.0133333 * 0.0133333 + 0.0033333 * 0.0033333 + 0.0166667 * 0.0166667) / 3), a.StdDevHeight, 5);

            Assert.Equal(0, outliers["A"].OutlierCount);
            var avgA = average.Points.Single(p => p.PointName == "A");
            Assert.Equal(3, avgA.ValidSessionCount);
            Assert.Equal(QualityGrade.Excellent, avgA.QualityGrade);
            // Only checks that some logged consistency finding or average text mentions point A.
            Assert.Contains(log, l => l.Contains("A"));
        }

        [Fact]
        public void CombineSessions_FlagsOneFarSessionAmongFive()
        {
            // Four heights within 1 cm and a fifth 0.5 m away; session 5 should be the only
            // outlier, typed as a height outlier.
            var heights = new[] { 10.00, 10.01, 10.00, 10.01, 10.50 };
            var sessions = heights.Select((h, i) => Session(i + 1, ("A", 35.68, 139.76, h))).ToList();

            var (_, outliers, average) = MainWindow.CombineSessions(sessions);

            var outlier = Assert.Single(outliers["A"].DetectedOutliers);
            Assert.Equal(5, outlier.SessionNo);
            Assert.Equal(OutlierType.HeightOutlier, outlier.Type);
            var avgA = Assert.Single(average.Points);
            // With session 5 left out the average uses 4 sessions: (10.00 + 10.01 + 10.00 + 10.01)
            // / 4 = 10.005.
            Assert.Equal(4, avgA.ValidSessionCount);
            Assert.Equal(10.005, avgA.MeanHeight, 6);
        }

        [Fact]
        public void Exports_WriteEveryFileWithOneEntryPerPoint()
        {
            var (combined, outliers, average) = MainWindow.CombineSessions(TwoPointSessions());
            var folder = TestHome.NewFolder();

            // The files are written under a locale whose decimal separator is a comma.
            string kml;
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE a default-formatted double prints 10,005; the column-count check below
            // splits on commas, so such output would add columns to a row.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                MainWindow.WriteCsvFiles(folder, combined, average, outliers);
                kml = KmlExportService.GenerateKml(average);
                GeoJsonExportService.SaveGeoJsonWithHtml(average, folder, "test");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            var files = new Dictionary<string, string>
            {
                ["平均計算結果.csv"] = "観測点名,セッション数,有効データ数,",
                ["点別統計.csv"] = "観測点名,総観測数,平均緯度(度),",
                ["外れ値レポート.csv"] = "観測点名,総観測数,外れ値数,",
                ["セッション詳細.csv"] = "セッション番号,観測点名,",
            };
            foreach (var (name, header) in files)
            {
                var lines = File.ReadAllLines(Path.Combine(folder, name));
                Assert.StartsWith(header, lines[0]);
                // セッション詳細 has one row per session and point (3 × 2 = 6); the other files have one
                // row per point, A and B.
                Assert.Equal(name == "セッション詳細.csv" ? 6 : 2, lines.Length - 1);
                // Detail rows begin with the one-digit session number and a comma, so two
                // characters are skipped before the point name.
                Assert.StartsWith("A,", lines[1].Substring(name == "セッション詳細.csv" ? 2 : 0));
                if (name != "セッション詳細.csv")
                    Assert.Equal(lines[0].Split(',').Length, lines[1].Split(',').Length);
            }
            var master = File.ReadAllText(Path.Combine(folder, "統合結果.csv"));
            Assert.Contains("総観測点数,2", master);

            // KML lists longitude before latitude and is expected in invariant digits whatever the
            // current culture.
            Assert.Contains(FormattableString.Invariant($"<coordinates>{average.Points[0].MeanLon:F9},{average.Points[0].MeanLat:F9}"), kml);
            Assert.Contains("<name>B</name>", kml);
            var kmzPath = Path.Combine(folder, "result.kmz");
            KmlExportService.SaveAsKmz(kml, kmzPath);
            using (var zip = ZipFile.OpenRead(kmzPath))
                Assert.Equal("doc.kml", Assert.Single(zip.Entries).FullName);

            // The GeoJSON file is expected to start with the given prefix, and its map page to
            // share its name with _map.html in place of .geojson.
            var geoJsonPath = Assert.Single(Directory.GetFiles(folder, "test_*.geojson"));
            var html = File.ReadAllText(geoJsonPath.Replace(".geojson", "_map.html"));
            // The map is expected to centre on the plain average of the points' mean latitudes and
            // longitudes, written with invariant decimals.
            Assert.Contains(FormattableString.Invariant($"center: [{average.Points.Average(p => p.MeanLat)}, {average.Points.Average(p => p.MeanLon)}]"), html);
            using var doc = JsonDocument.Parse(File.ReadAllText(geoJsonPath));
            var features = doc.RootElement.GetProperty("features").EnumerateArray().ToList();
            Assert.Equal(2, features.Count);
            // The second feature is expected to be B; GeoJSON positions list longitude before
            // latitude.
            var coordinates = features[1].GetProperty("geometry").GetProperty("coordinates");
            var b = average.Points.Single(p => p.PointName == "B");
            Assert.Equal(b.MeanLon, coordinates[0].GetDouble(), 9);
            Assert.Equal(b.MeanLat, coordinates[1].GetDouble(), 9);
        }

        [Theory]
        [InlineData(35.0, 139.0, -110621.373, -76066.793)]
        [InlineData(35.6812, 139.7671, -35367.230, -5995.185)]
        public void PlaneRectangular_MatchesReferenceInZoneIX(double lat, double lon, double x, double y)
        {
            // Zone IX is passed explicitly; both plane coordinates must match the expected values
            // to within 0.001 m.
            var (px, py) = CoordinateConverter.ConvertToPlaneRectangular(lat, lon, 9);
            Assert.Equal(x, px, 0.001);
            Assert.Equal(y, py, 0.001);
        }

        [Fact]
        public void ZoneEstimate_FollowsThePlaneRectangularZones()
        {
            // 函館 (140.73° E) expects zone 11 while 仙台 (140.87° E) expects zone 10, so the estimate
            // must depend on latitude as well as longitude.
            Assert.Equal(9, CoordinateConverter.EstimateZoneNumber(35.68, 139.77));   // 東京
            Assert.Equal(10, CoordinateConverter.EstimateZoneNumber(39.72, 140.10));  // 秋田
            Assert.Equal(10, CoordinateConverter.EstimateZoneNumber(38.27, 140.87));  // 仙台
            Assert.Equal(11, CoordinateConverter.EstimateZoneNumber(41.77, 140.73));  // 函館
            Assert.Equal(3, CoordinateConverter.EstimateZoneNumber(34.39, 132.46));   // 広島
            Assert.Equal(4, CoordinateConverter.EstimateZoneNumber(34.34, 134.05));   // 高松
            Assert.Equal(5, CoordinateConverter.EstimateZoneNumber(34.66, 133.92));   // 岡山
            Assert.Equal(16, CoordinateConverter.EstimateZoneNumber(24.34, 124.16));  // 石垣
            Assert.Equal(1, CoordinateConverter.EstimateZoneNumber(28.38, 129.49));   // 奄美
            Assert.Equal(14, CoordinateConverter.EstimateZoneNumber(27.07, 142.20));  // 父島
            Assert.Equal(18, CoordinateConverter.EstimateZoneNumber(20.42, 136.08));  // 沖ノ鳥島
            Assert.Contains("石垣", CoordinateConverter.GetZoneName(16));
            Assert.Contains("大東", CoordinateConverter.GetZoneName(17));
        }

        [Fact]
        public void SurveyReport_ShowsPlaneCoordinatesAndARowPerPoint()
        {
            // Both sessions hold identical coordinates, and P1 matches the second case of the zone
            // IX test above, so the report should print the same plane coordinates.
            var sessions = new List<SessionResult>
            {
                Session(1, ("P1", 35.6812, 139.7671, 40.0), ("P2", 35.6900, 139.7000, 45.0)),
                Session(2, ("P1", 35.6812, 139.7671, 40.0), ("P2", 35.6900, 139.7000, 45.0)),
            };
            var (combined, _, average) = MainWindow.CombineSessions(sessions);

            var report = SurveyReportGenerator.CreateSurveyReport(combined, average, "事業", "東京都");
            var text = SurveyReportGenerator.ExportToText(report);

            var p1 = report.Points.Single(p => p.PointName == "P1");
            // CreateSurveyReport is expected to choose zone 9 for P1 without being told.
            Assert.Equal(9, p1.CoordinateSystemNo);
            Assert.Contains("-35367.230", text);
            Assert.Contains("-5995.185", text);
            Assert.Contains("■ No.1 P1", text);
            Assert.Contains("■ No.2 P2", text);
            // The x and y must appear on one row that starts with the point name, not merely
            // somewhere in the text, and exactly one such row may exist.
            var planeRow = Assert.Single(text.Split('\n'), l => l.StartsWith("P1") && l.Contains("-35367.230"));
            Assert.Contains("-5995.185", planeRow);
        }
    }
}
