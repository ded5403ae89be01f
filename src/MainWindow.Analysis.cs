using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BaselineSolver.Enums;
using BaselineSolver.Models;
using BaselineSolver.Services;

namespace BaselineSolver
{
    /// <summary>
    /// The main window's records and the reading of the solver's output, kept free of WPF types.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// One epoch of an RTKLIB llh .pos file. Q is 1 for fix and 2 for float.
        /// </summary>
        public class PosRecord
        {
            public DateTime Time { get; set; }
            public double Lat { get; set; }
            public double Lon { get; set; }
            public double Hgt { get; set; }
            public int Q { get; set; }
            public double Ratio { get; set; }
        }

        /// <summary>
        /// One rover's result row; FileName is the point name and "-" stands for no coordinate.
        /// </summary>
        public class AnalysisResult
        {
            public string FileName { get; set; }
            public string Lat { get; set; }
            public string Lon { get; set; }
            public string Hgt { get; set; }
            public string FixRate { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Reads an RTKLIB llh .pos file: date, time, lat, lon, height, Q, ns, sdn, sde, sdu, sdne,
        /// sdeu, sdun, age, ratio. Lines starting with % are the header.
        /// </summary>
        public static List<PosRecord> ReadPosFile(string posFilePath)
        {
            var records = new List<PosRecord>();
            foreach (var line in File.ReadLines(posFilePath))
            {
                if (line.StartsWith("%") || string.IsNullOrWhiteSpace(line)) continue;
                var cols = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 6) continue;
                records.Add(new PosRecord
                {
                    Time = DateTime.ParseExact(cols[0] + " " + cols[1], "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    Lat = double.Parse(cols[2], CultureInfo.InvariantCulture),
                    Lon = double.Parse(cols[3], CultureInfo.InvariantCulture),
                    Hgt = double.Parse(cols[4], CultureInfo.InvariantCulture),
                    Q = int.Parse(cols[5], CultureInfo.InvariantCulture),
                    Ratio = cols.Length > 14 ? double.Parse(cols[14], CultureInfo.InvariantCulture) : 0
                });
            }
            return records;
        }

        /// <summary>
        /// The project's sessions: each subfolder holding RAW, in name order, or the project
        /// folder itself when it holds RAW.
        /// </summary>
        public static List<string> FindSessionDirs(string projectDir)
        {
            if (Directory.Exists(Path.Combine(projectDir, "RAW")))
                return new List<string> { projectDir };
            return Directory.GetDirectories(projectDir)
                .Where(d => Directory.Exists(Path.Combine(d, "RAW")))
                .OrderBy(d => d, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Analyses one session folder: writes RESULT/rnx2rtkp.conf, runs rnx2rtkp once per rover
        /// observation file in RAW against the base observations, and reads each .pos back.
        /// </summary>
        public static SessionResult AnalyzeSession(int sessionNo, string sessionDir, Rnx2RtkpSettings settings, Action<string> log = null)
        {
            var session = new SessionResult
            {
                SessionNo = sessionNo,
                SessionName = Path.GetFileName(Path.TrimEndingDirectorySeparator(sessionDir)),
                RawDir = Path.Combine(sessionDir, "RAW"),
                BaseDir = Path.Combine(sessionDir, "BASE"),
                StartTime = DateTime.Now
            };

            try
            {
                var roverFiles = FindFiles(session.RawDir, IsObsFile);
                var navFiles = FindFiles(session.RawDir, IsNavFile).Concat(FindFiles(session.BaseDir, IsNavFile)).ToList();
                string baseObs = settings.BaseStationType == BaseStationType.Fixed
                    ? settings.BaseObsPath
                    : FindFiles(session.BaseDir, IsObsFile).FirstOrDefault();
                if (roverFiles.Count == 0 || string.IsNullOrEmpty(baseObs))
                    throw new InvalidOperationException(roverFiles.Count == 0 ? "ローバー観測ファイルがありません" : "基準局観測ファイルがありません");

                var resultDir = Path.Combine(sessionDir, "RESULT");
                Directory.CreateDirectory(resultDir);
                var confPath = Path.Combine(resultDir, "rnx2rtkp.conf");
                File.WriteAllText(confPath, Rnx2RtkpConfBuilder.Build(settings));

                foreach (var rover in roverFiles)
                {
                    var pointName = Path.GetFileNameWithoutExtension(rover);
                    var posPath = Path.Combine(resultDir, pointName + ".pos");
                    File.Delete(posPath);
                    log?.Invoke($"[{session.SessionName}] rnx2rtkp: {Path.GetFileName(rover)}");
                    RunRnx2Rtkp(confPath, posPath, rover, baseObs, navFiles);

                    var records = new List<PosRecord>();
                    if (File.Exists(posPath))
                    {
                        records = ReadPosFile(posPath);
                        session.PosFilePaths[pointName] = posPath;
                    }
                    var result = CreateAnalysisResult(pointName, records);
                    session.Results.Add(result);
                    log?.Invoke($"[{session.SessionName}] {pointName}: {result.Status} (FIX率 {result.FixRate}%)");
                }

                session.IsSuccess = session.Results.Any(r => r.Status != "失敗");
                session.Status = session.IsSuccess ? "完了" : "失敗";
                if (!session.IsSuccess) session.ErrorMessage = "解が得られませんでした";
            }
            catch (Exception ex)
            {
                session.IsSuccess = false;
                session.Status = "失敗";
                session.ErrorMessage = ex.Message;
                log?.Invoke($"[{session.SessionName}] エラー: {ex.Message}");
            }

            session.EndTime = DateTime.Now;
            session.UpdateStatistics();
            session.Validate();
            return session;
        }

        /// <summary>
        /// One rover's row: the FIX rate over all epochs, and the mean of the FIX epochs that pass
        /// the quality filter, else of the FLOAT epochs.
        /// </summary>
        public static AnalysisResult CreateAnalysisResult(string pointName, List<PosRecord> records)
        {
            var result = new AnalysisResult { FileName = pointName, Lat = "-", Lon = "-", Hgt = "-", Status = "失敗" };
            result.FixRate = (records.Count > 0 ? records.Count(r => r.Q == 1) * 100.0 / records.Count : 0).ToString("F1");

            var points = records.Select((r, i) => new PositionDataPoint
            {
                Index = i, Time = r.Time, Lat = r.Lat, Lon = r.Lon, Height = r.Hgt, Ratio = r.Ratio, Q = r.Q
            }).ToList();
            var fixPoints = new QualityFilter().ApplyFilter(points).FilteredData.Where(p => p.Q == 1).ToList();
            var used = fixPoints.Any() ? fixPoints : points.Where(p => p.Q == 2).ToList();
            if (used.Any())
            {
                result.Lat = used.Average(p => p.Lat).ToString("F9");
                result.Lon = used.Average(p => p.Lon).ToString("F9");
                result.Hgt = used.Average(p => p.Height).ToString("F4");
                result.Status = fixPoints.Any() ? "Fix" : "Float";
            }
            return result;
        }

        /// <summary>
        /// Combines the analysed sessions: consistency findings to the log, per-point statistics,
        /// Grubbs outliers (flagged on the observations, kept by point name) and the average.
        /// </summary>
        public static (MultiSessionResult Combined, Dictionary<string, OutlierReport> Outliers, MultiPointAverageResult Average)
            CombineSessions(List<SessionResult> sessions, Action<string> log = null)
        {
            foreach (var issue in MultiSessionAnalyzer.CheckConsistency(sessions))
                log?.Invoke("⚠ " + issue);
            var combined = MultiSessionAnalyzer.CombineSessions(sessions);
            var outliers = combined.PointStats.ToDictionary(p => p.Key, p => OutlierDetector.DetectOutliers(p.Value));
            var average = StatisticalAverageCalculator.CalculateMultiPoint(combined);
            log?.Invoke(StatisticalAverageCalculator.ExportToText(average));
            return (combined, outliers, average);
        }

        /// <summary>
        /// Writes the five CSV exports of the average into the folder, UTF-8.
        /// </summary>
        public static void WriteCsvFiles(string folder, MultiSessionResult combined, MultiPointAverageResult average, Dictionary<string, OutlierReport> outliers)
        {
            File.WriteAllText(Path.Combine(folder, "平均計算結果.csv"), CsvExportService.ExportAverageResultToCsv(average), Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "セッション詳細.csv"), CsvExportService.ExportSessionDetailToCsv(combined), Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "点別統計.csv"), CsvExportService.ExportPointStatisticsToCsv(combined), Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "外れ値レポート.csv"), CsvExportService.ExportOutlierReportToCsv(outliers), Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "統合結果.csv"), CsvExportService.ExportMasterCsv(combined, average, outliers), Encoding.UTF8);
        }

        /// <summary>
        /// Prepares the network for adjustment (quality, selection, constraints), logs the steps,
        /// warnings and diagnosis, and when it is ready runs the least-squares adjustment and logs
        /// its result. Returns null when the network is not ready.
        /// </summary>
        public static AdjustmentResult AdjustNetwork(NetworkGraph graph, int fixedPointNo, Action<string> log)
        {
            var report = AdjustmentPreparationService.PrepareForAdjustment(graph, fixedPointNo);
            report.PreparationSteps.ForEach(step => log("・" + step));
            report.Warnings.ForEach(warning => log("⚠ " + warning));
            if (report.AdjustedGraph != null)
            {
                var diagnostic = AdjustmentPreparationService.DiagnosePreparation(report);
                diagnostic.Warnings.ForEach(warning => log("診断: " + warning));
                diagnostic.Recommendations.ForEach(recommendation => log("推奨: " + recommendation));
            }
            if (!report.IsReadyForAdjustment)
            {
                log("網平均計算の準備ができていません");
                return null;
            }

            var result = LeastSquaresAdjustment.Compute(report.AdjustedGraph, report.Constraints);
            log($"σ0 = {result.SigmaUnit:F4} m, 自由度 = {result.DegreesOfFreedom}, 反復 = {result.Iterations}, 収束 = {(result.Converged ? "はい" : "いいえ")}");
            foreach (var c in result.AdjustedCoordinates.Values.OrderBy(c => c.PointId))
                log($"{c.PointName}: 緯度 {c.Lat:F9} 経度 {c.Lon:F9} 楕円体高 {c.Height:F4} m (補正 ΔX {c.DX:F4} ΔY {c.DY:F4} ΔZ {c.DZ:F4} m)");
            log($"最大残差 {result.MaxResidual:F4} m, RMS残差 {result.RmsResidual:F4} m");
            return result;
        }

        private static void RunRnx2Rtkp(string confPath, string posPath, string roverObs, string baseObs, List<string> navFiles)
        {
            var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "rnx2rtkp.exe" : "rnx2rtkp")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in new[] { "-k", confPath, "-o", posPath, roverObs, baseObs }.Concat(navFiles))
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            process.WaitForExit();
        }

        private static List<string> FindFiles(string dir, Func<string, bool> match)
            => Directory.Exists(dir)
                ? Directory.GetFiles(dir).Where(f => match(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : new List<string>();

        // RINEX 2 names end in .YYo (observations) and .YYn / .YYg (GPS / GLONASS navigation).
        private static bool IsObsFile(string ext) => ext == ".obs" || (ext.Length == 4 && ext[3] == 'o');

        private static bool IsNavFile(string ext) => ext == ".nav" || (ext.Length == 4 && (ext[3] == 'n' || ext[3] == 'g'));
    }
}
