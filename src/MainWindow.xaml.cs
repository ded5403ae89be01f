/*
 * Drives the workflow through button handlers that share the session directory list, the
 * per-session results and the combined, outlier and average results. Selecting a project finds the
 * session folders. Running loads and validates the settings, analyzes each folder on a background
 * task and fills the session list and grid. Combining produces the combined result, outlier
 * reports and average. CSV, KML/KMZ, GeoJSON and survey-report exports all require that average. A
 * new run clears it, so the order is project, run, combine, then export. Network views and
 * adjustment are built from the currently selected session's results.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Timers;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using BaselineSolver.Builders;
using BaselineSolver.Models;
using BaselineSolver.Enums;
using BaselineSolver.Services;
using BaselineSolver.Validation;

namespace BaselineSolver
{
    /// <summary>
    /// Code in the BaselineSolver namespace finds this declaration before the one imported from
    /// BaselineSolver.Enums, so SetState here uses this enum.
    /// </summary>
    public enum AppState
    {
        NotConfigured,   // ① プロジェクト未データ設定
        Ready,           // ② プロジェクトフォルダあり・ファイル入力
        Running,         // ③ 解析実行中
        Completed,       // ④ 解析終了（Resultまである）
        Error            // ⑤ エラー（途中終了、ファイル不足など）
    }
}

namespace BaselineSolver
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled by project selection; an empty list means no usable project, and the Run button
        /// refuses to start.
        /// </summary>
        private List<string> _sessionDirs = new List<string>();
        /// <summary>
        /// Replaced as a whole by each run; it feeds the session combo box, the FIX/FLOAT lookup
        /// and combining.
        /// </summary>
        private List<SessionResult> _sessions = new List<SessionResult>();
        /// <summary>
        /// These three are assigned together by the combine step. The average is cleared at the
        /// start of each run, so exports demand a fresh combine.
        /// </summary>
        private MultiSessionResult _combined;
        private Dictionary<string, OutlierReport> _outliers;
        private MultiPointAverageResult _average;

        public MainWindow()
        {
            InitializeComponent();
            SetState(AppState.NotConfigured);
        }

        private void SetState(AppState state)
        {
            // Shows the enum member name as the status text.
            TxtStatus.Text = $"状態: {state}";
        }

        private void Log(string message)
        {
            TxtLog.AppendText(message + Environment.NewLine);
            // Keeps the newest line visible as the log grows.
            TxtLog.ScrollToEnd();
        }

        /// <summary>
        /// Null when nothing is selected or the item is not a SessionResult.
        /// </summary>
        private SessionResult SelectedSession => CmbSession.SelectedItem as SessionResult;

        private void BtnSelectProject_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "プロジェクトフォルダを選択" };
            // Cancelling leaves the previous project and its results untouched.
            if (dialog.ShowDialog(this) != true) return;

            _sessionDirs = FindSessionDirs(dialog.FolderName);
            // The directory list is now empty, so Run is blocked, although results from an earlier
            // project remain loaded.
            if (_sessionDirs.Count == 0)
            {
                MessageBox.Show("RAW フォルダを含むセッションがありません", "プロジェクト", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetState(AppState.NotConfigured);
                return;
            }
            // Clears the previous project's sessions and unbinds both controls so stale rows are
            // not shown against the new folder.
            _sessions = new List<SessionResult>();
            CmbSession.ItemsSource = null;
            ResultGrid.ItemsSource = null;
            Log($"プロジェクト: {dialog.FolderName} ({_sessionDirs.Count} セッション)");
            SetState(AppState.Ready);
        }

        private async void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            if (_sessionDirs.Count == 0)
            {
                MessageBox.Show("プロジェクトフォルダを選択してください", "解析実行", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A missing settings file falls back to defaults, which still go through both checks
            // below.
            var settings = Rnx2RtkpSettingsService.Load() ?? new Rnx2RtkpSettings();
            var validation = Rnx2RtkpValidator.Validate(settings);
            if (!validation.IsValid)
            {
                MessageBox.Show(string.Join("\n", validation.Errors), "設定エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // This second check reports through InvalidOperationException; only that type is
                // caught, and other exceptions propagate.
                Rnx2RtkpSettingsService.ValidateForExecution(settings);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "設定エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            SetState(AppState.Running);
            // Disabled while the await is pending so a second click cannot start an overlapping
            // run.
            BtnRun.IsEnabled = false;
            // Analysis runs on a pool thread, so log lines are marshalled to the UI thread; Invoke
            // blocks the worker until each line is appended.
            Action<string> log = message => Dispatcher.Invoke(() => Log(message));
            // Captures the current list so the background work is unaffected if the field is
            // reassigned.
            var dirs = _sessionDirs;
            _average = null;
            // Sessions are numbered from 1 in directory order and analyzed one after another
            // inside a single task.
            _sessions = await Task.Run(() => dirs.Select((dir, i) => AnalyzeSession(i + 1, dir, settings, log)).ToList());
            foreach (var session in _sessions)
            {
                // Runs on the UI thread for each session before its status line is logged.
                MultiSessionAnalyzer.ValidateSession(session);
                Log($"セッション{session.SessionNo} {session.SessionName}: {session.Status} " +
                    $"(Fix {session.SuccessPoints}/{session.TotalPoints}点, 平均FIX率 {session.AverageFixRate:F1}%) {session.ErrorMessage}");
            }
            BtnRun.IsEnabled = true;
            CmbSession.ItemsSource = _sessions;
            // Selecting index 0 raises SelectionChanged, which binds the first session's results
            // to the grid.
            CmbSession.SelectedIndex = 0;
            // Completed only when every session succeeded; any failure leaves the window in the
            // Error state.
            SetState(_sessions.All(s => s.IsSuccess) ? AppState.Completed : AppState.Error);
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Modal; settings are reloaded at the next run, so changes made here apply then.
            new Views.Rnx2RtkpConfigView { Owner = this }.ShowDialog();
        }

        private void BtnFixFloat_Click(object sender, RoutedEventArgs e)
        {
            if (ResultGrid.SelectedItem is not AnalysisResult row)
            {
                MessageBox.Show("点を選択してください", "FIX/FLOAT", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Finds the sessions whose .pos files include this point. Exactly one opens a single
            // time series from its path. Zero or several go to the multi-session window, with an
            // empty list when none match.
            var withPoint = _sessions.Where(s => s.PosFilePaths.ContainsKey(row.FileName)).ToList();
            if (withPoint.Count == 1)
            {
                new FixFloatVisualizer().ShowTimeSeries(withPoint[0].PosFilePaths[row.FileName]);
                return;
            }
            var sessionData = withPoint.Select(s => new Views.SessionDataForVisualization
            {
                SessionNo = s.SessionNo,
                PointName = row.FileName,
                Records = ReadPosFile(s.PosFilePaths[row.FileName])
            }).ToList();
            new Views.FixFloatVisualizerWindow(sessionData, row.FileName) { Owner = this }.Show();
        }

        private void BtnCombine_Click(object sender, RoutedEventArgs e)
        {
            if (_sessions.Count == 0)
            {
                MessageBox.Show("先に解析を実行してください", "統合解析", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            (_combined, _outliers, _average) = CombineSessions(_sessions, Log);
        }

        /// <summary>The exports and the report need the average; says so when there is none yet.</summary>
        private bool HasAverage()
        {
            if (_average != null) return true;
            MessageBox.Show("先に統合解析を実行してください", "出力", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        private void BtnCsv_Click(object sender, RoutedEventArgs e)
        {
            if (!HasAverage()) return;
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "CSV の出力先フォルダ" };
            if (dialog.ShowDialog(this) != true) return;
            WriteCsvFiles(dialog.FolderName, _combined, _average, _outliers);
            Log($"CSV 出力: {dialog.FolderName}");
        }

        private void BtnKml_Click(object sender, RoutedEventArgs e)
        {
            if (!HasAverage()) return;
            // The chosen extension decides the format, case-insensitively, so "a.KMZ" is saved as
            // KMZ; the default name is .kml.
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "KML (*.kml)|*.kml|KMZ (*.kmz)|*.kmz", FileName = "result.kml" };
            if (dialog.ShowDialog(this) != true) return;
            var kml = KmlExportService.GenerateKml(_average);
            if (dialog.FileName.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
                KmlExportService.SaveAsKmz(kml, dialog.FileName);
            else
                System.IO.File.WriteAllText(dialog.FileName, kml, System.Text.Encoding.UTF8);
            Log($"KML 出力: {dialog.FileName}");
        }

        private void BtnGeoJson_Click(object sender, RoutedEventArgs e)
        {
            if (!HasAverage()) return;
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "GeoJSON の出力先フォルダ" };
            if (dialog.ShowDialog(this) != true) return;
            GeoJsonExportService.SaveGeoJsonWithHtml(_average, dialog.FolderName);
            Log($"GeoJSON/HTML 出力: {dialog.FolderName}");
        }

        private void BtnSurveyReport_Click(object sender, RoutedEventArgs e)
        {
            if (!HasAverage()) return;
            var input = new Views.SurveyReportDialog { Owner = this };
            if (input.ShowDialog() != true) return;

            // The generator sees only project name and area; the remaining dialog fields are
            // copied onto the report afterwards.
            var report = SurveyReportGenerator.CreateSurveyReport(_combined, _average, input.ProjectName, input.SurveyArea);
            report.Contractor = input.Contractor;
            report.Surveyor = input.Surveyor;
            report.GnssReceiver = input.GnssReceiver;
            report.ReceiverSerialNo = input.ReceiverSerialNo;
            report.Antenna = input.Antenna;
            report.AntennaSerialNo = input.AntennaSerialNo;
            report.ReferencePointName = input.ReferencePointName;
            // User notes are appended after a blank line when the report already has notes, e.g.
            // "A" plus "B" gives "A\n\nB".
            if (!string.IsNullOrEmpty(input.Notes))
                report.Notes = string.IsNullOrEmpty(report.Notes) ? input.Notes : report.Notes + "\n\n" + input.Notes;

            var save = new Microsoft.Win32.SaveFileDialog { Filter = "テキスト (*.txt)|*.txt", FileName = $"{input.ProjectName}_成果簿.txt" };
            if (save.ShowDialog(this) != true) return;
            System.IO.File.WriteAllText(save.FileName, SurveyReportGenerator.ExportToText(report), System.Text.Encoding.UTF8);
            Log($"成果簿出力: {save.FileName}");
        }

        /// <summary>
        /// Asks for the fixed point among the selected session's results that have coordinates
        /// (the builder numbers only those) and builds the network graph.
        /// </summary>
        private NetworkGraph BuildNetworkGraph()
        {
            var session = SelectedSession;
            // "-" marks a point without coordinates; those are excluded. The result is null when
            // no session is selected.
            var results = session?.Results.Where(r => r.Lat != "-" && r.Lon != "-").ToList();
            if (results == null || results.Count < 2)
            {
                MessageBox.Show("座標のある点が2点以上必要です", "網図", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            var dialog = new Views.FixedPointSelectionDialog(results) { Owner = this };
            if (dialog.ShowDialog() != true) return null;
            // The point number chosen in the dialog marks the fixed point among the filtered
            // results.
            return NetworkGraphBuilder.BuildFromAnalysisResults(results, session.PosFilePaths, dialog.SelectedPointNo);
        }

        private void BtnNetwork_Click(object sender, RoutedEventArgs e)
        {
            var graph = BuildNetworkGraph();
            if (graph != null)
                new Views.NetworkAnalysisWindow(graph) { Owner = this }.Show();
        }

        private void BtnAdjustment_Click(object sender, RoutedEventArgs e)
        {
            var graph = BuildNetworkGraph();
            if (graph == null) return;
            // When no point is flagged fixed, the log shows an empty name and Id 0 is passed to
            // the adjustment.
            var fixedPoint = graph.Points.FirstOrDefault(p => p.IsFixed);
            Log($"=== 網平均計算 (固定点: {fixedPoint?.Name}) ===");
            try
            {
                AdjustNetwork(graph, fixedPoint?.Id ?? 0, Log);
            }
            catch (Exception ex)
            {
                // Failures of the adjustment are shown in a message box after the header has
                // already been logged.
                MessageBox.Show(ex.Message, "網平均計算", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Progress<string> created on the UI thread posts its messages back to it; parameters
            // are reloaded only when the call returns true.
            if (await GeoidParameterDownloader.CheckAndDownloadParametersAsync(new Progress<string>(Log)))
                GeoidCorrection.ReloadParameters();
        }

        private async void BtnDownloadParameters_Click(object sender, RoutedEventArgs e)
        {
            // Parameters are reloaded after every manual download, whatever its outcome.
            await GeoidParameterDownloader.ManualDownloadAsync();
            GeoidCorrection.ReloadParameters();
        }

        private void BtnElevation_Click(object sender, RoutedEventArgs e)
        {
            var row = ResultGrid.SelectedItem as AnalysisResult;
            // Prefills the dialog only when latitude, longitude and height all parse with the
            // current culture; a "-" value opens it empty.
            var dialog = row != null && double.TryParse(row.Lat, out var lat) && double.TryParse(row.Lon, out var lon) && double.TryParse(row.Hgt, out var hgt)
                ? new Views.ElevationCalculatorDialog(lat, lon, hgt)
                : new Views.ElevationCalculatorDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void CmbSession_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection clears the grid.
            ResultGrid.ItemsSource = SelectedSession?.Results;
        }
    }
}
