/*
 * Displays position records from one or more sessions as three time-series scatter plots
 * (latitude, longitude, height) with summary statistics beside them. Either constructor fills the
 * header texts and then passes a list of sessions to LoadAndVisualize. That method flattens every
 * record into a session-tagged entry, sorts the entries by time and measures elapsed seconds from
 * the earliest one. Each plot groups the entries by session number and draws Q == 1 records as FIX
 * and Q == 2 records as FLOAT in that session's colour pair. Statistics then run over the sorted
 * records, and a per-session breakdown goes into a tooltip when more than one session was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ScottPlot;

namespace BaselineSolver.Views
{
    public partial class FixFloatVisualizerWindow : Window
    {
        /// <summary>
        /// 複数セッションデータを受け取るコンストラクタ（統合FIXFLOAT可視化用）
        /// </summary>
        public FixFloatVisualizerWindow(List<SessionDataForVisualization> sessionDataList, string pointName)
        {
            InitializeComponent();

            TxtPointName.Text = pointName;

            // セッション情報を表示
            if (sessionDataList.Count == 1)
            {
                TxtFilePath.Text = $"セッション{sessionDataList[0].SessionNo}";
                this.Title = $"FIX/FLOAT 時系列可視化 - {pointName} (セッション{sessionDataList[0].SessionNo})";
            }
            else
            {
                // Session numbers keep the list's order, so sessions 2, 1 and 3 show as "2, 1, 3"
                // even though the plots order their legend entries by number.
                var sessionNos = string.Join(", ", sessionDataList.Select(s => s.SessionNo));
                TxtFilePath.Text = $"セッション {sessionNos} (統合)";
                this.Title = $"FIX/FLOAT 時系列可視化 - {pointName} (統合グラフ)";
            }

            // Runs last because it writes to the text blocks and plots that InitializeComponent
            // created.
            LoadAndVisualize(sessionDataList);
        }

        /// <summary>
        /// 単一ファイルを受け取るコンストラクタ（後方互換性用、latest_pos のグラフ化など）
        /// </summary>
        public FixFloatVisualizerWindow(string posFilePath, string pointName)
        {
            InitializeComponent();

            TxtPointName.Text = pointName;
            TxtFilePath.Text = posFilePath;
            this.Title = $"FIX/FLOAT 時系列可視化 - {pointName}";

            // 単一ファイルをセッション形式に変換
            var sessionData = new SessionDataForVisualization
            {
                SessionNo = 1,
                Records = MainWindow.ReadPosFile(posFilePath)
            };

            // Wrapping the file as session 1 gives it the blue colour pair, and because the list
            // has one item the plots use plain "FIX"/"FLOAT" legend labels.
            LoadAndVisualize(new List<SessionDataForVisualization> { sessionData });
        }

        private void LoadAndVisualize(List<SessionDataForVisualization> sessionDataList)
        {
            try
            {
                // すべてのセッションデータを統合
                var allRecordsWithSession = new List<RecordWithSession>();
                foreach (var session in sessionDataList)
                {
                    foreach (var record in session.Records)
                    {
                        allRecordsWithSession.Add(new RecordWithSession
                        {
                            Record = record,
                            SessionNo = session.SessionNo
                        });
                    }
                }

                // On empty input the method returns before any plot or statistic is set, so the
                // plots stay blank and the statistic texts keep whatever InitializeComponent gave
                // them.
                if (allRecordsWithSession.Count == 0)
                {
                    MessageBox.Show("データがありません");
                    return;
                }

                // 時間でソート
                allRecordsWithSession = allRecordsWithSession.OrderBy(r => r.Record.Time).ToList();

                // 開始時刻を起点にした経過時間(秒)に変換
                DateTime startTime = allRecordsWithSession.First().Record.Time;

                // 緯度・経度・高さの3つのグラフを作成
                PlotWithSessions(WpfPlot1, allRecordsWithSession, startTime,
                    r => r.Record.Lat, "緯度", sessionDataList.Count > 1);
                // All three plots share the same startTime, so their x axes line up; for example,
                // a record 90 s after the earliest one sits at x = 90 in each plot.
                PlotWithSessions(WpfPlot2, allRecordsWithSession, startTime,
                    r => r.Record.Lon, "経度", sessionDataList.Count > 1);
                PlotWithSessions(WpfPlot3, allRecordsWithSession, startTime,
                    r => r.Record.Hgt, "高さ", sessionDataList.Count > 1);

                // 統計情報を更新
                DisplayStatistics(allRecordsWithSession.Select(r => r.Record).ToList(), sessionDataList);
            }
            catch (Exception ex)
            {
                // Any exception raised while building the plots or statistics is shown with its
                // stack trace instead of closing the window.
                MessageBox.Show($"エラー:\n{ex.Message}\n\n{ex.StackTrace}");
            }
        }

        private void PlotWithSessions(WpfPlot wpfPlot, List<RecordWithSession> records, DateTime startTime, Func<RecordWithSession, double> valueSelector, string label, bool isMultiSession)
        {
            try
            {
                // Clears the plot first so that only the series added below are shown.
                wpfPlot.Reset();

                // セッションごとにグループ化
                var sessionGroups = records.GroupBy(r => r.SessionNo).OrderBy(g => g.Key);

                // Sessions that share a number fall into one group, so their records are drawn as
                // a single series.
                foreach (var group in sessionGroups)
                {
                    int sessionNo = group.Key;
                    var sessionRecords = group.ToList();

                    var colorPair = GetSessionColors(sessionNo);

                    // FIXレコード
                    var fixRecords = sessionRecords.Where(r => r.Record.Q == 1).ToList();
                    if (fixRecords.Any())
                    {
                        // Records whose Q is neither 1 nor 2 are never plotted, but they still
                        // count toward the totals in DisplayStatistics.
                        double[] xFix = fixRecords.Select(r => (r.Record.Time - startTime).TotalSeconds).ToArray();
                        double[] yFix = fixRecords.Select(valueSelector).ToArray();

                        string legendLabel = isMultiSession ? $"セッション{sessionNo} - FIX" : "FIX";
                        // A line width of 0 draws markers only. FIX uses the first colour of the
                        // pair at size 5, and FLOAT uses the second at size 6.
                        wpfPlot.Plot.AddScatter(xFix, yFix, colorPair.Item1, lineWidth: 0, markerSize: 5,
                            markerShape: MarkerShape.filledCircle, lineStyle: LineStyle.Solid, label: legendLabel);
                    }

                    // FLOATレコード
                    var floatRecords = sessionRecords.Where(r => r.Record.Q == 2).ToList();
                    if (floatRecords.Any())
                    {
                        double[] xFloat = floatRecords.Select(r => (r.Record.Time - startTime).TotalSeconds).ToArray();
                        double[] yFloat = floatRecords.Select(valueSelector).ToArray();

                        string legendLabel = isMultiSession ? $"セッション{sessionNo} - FLOAT" : "FLOAT";
                        wpfPlot.Plot.AddScatter(xFloat, yFloat, colorPair.Item2, lineWidth: 0, markerSize: 6,
                            markerShape: MarkerShape.filledCircle, lineStyle: LineStyle.Solid, label: legendLabel);
                    }
                }

                // 凡例を表示
                wpfPlot.Plot.Legend(true, ScottPlot.Alignment.UpperCenter);

                wpfPlot.Plot.XLabel("経過時間 (秒)");
                wpfPlot.Plot.YLabel(label);
                wpfPlot.Plot.AxisAuto();
                // The control redraws only on Refresh, after the axes have been fitted to the new
                // data.
                wpfPlot.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"プロットエラー:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Returns a (FIX, FLOAT) colour pair. Sessions 1 to 3 get blue, red and green pairs, and
        /// every other number shares Green/Orange.
        /// </summary>
        private (System.Drawing.Color, System.Drawing.Color) GetSessionColors(int sessionNo)
        {
            return sessionNo switch
            {
                1 => (System.Drawing.Color.FromArgb(33, 150, 243), System.Drawing.Color.FromArgb(100, 181, 246)), // 青
                2 => (System.Drawing.Color.FromArgb(244, 67, 54), System.Drawing.Color.FromArgb(239, 154, 154)),  // 赤
                3 => (System.Drawing.Color.FromArgb(76, 175, 80), System.Drawing.Color.FromArgb(129, 199, 132)),  // 緑
                _ => (System.Drawing.Color.Green, System.Drawing.Color.Orange)
            };
        }

        /// <summary>
        /// Expects records already sorted by time, as LoadAndVisualize provides, so First and Last
        /// are the earliest and latest epochs.
        /// </summary>
        private void DisplayStatistics(List<MainWindow.PosRecord> records, List<SessionDataForVisualization> sessionDataList)
        {
            var fixRecords = records.Where(r => r.Q == 1).ToList();
            var floatRecords = records.Where(r => r.Q == 2).ToList();

            int totalCount = records.Count;
            int fixCount = fixRecords.Count;
            int floatCount = floatRecords.Count;
            // The rate divides by all records, including those with Q other than 1 or 2; for
            // example, 80 FIX out of 100 records gives 80.0%.
            double fixRate = totalCount > 0 ? (double)fixCount / totalCount * 100 : 0;

            TxtTotalCount.Text = totalCount.ToString();
            TxtFixCount.Text = $"{fixCount} ({fixRate:F1}%)";
            TxtFloatCount.Text = floatCount.ToString();
            TxtFixRate.Text = $"{fixRate:F1}%";

            // セッション別の内訳を表示
            if (sessionDataList.Count > 1)
            {
                DisplaySessionBreakdown(sessionDataList);
            }

            // FIX平均座標と標準偏差
            if (fixRecords.Any())
            {
                double avgLat = fixRecords.Average(r => r.Lat);
                double avgLon = fixRecords.Average(r => r.Lon);
                double avgHgt = fixRecords.Average(r => r.Hgt);

                TxtFixLat.Text = $"{avgLat:F9}°";
                TxtFixLon.Text = $"{avgLon:F9}°";
                TxtFixHgt.Text = $"{avgHgt:F4} m";

                // A spread needs at least two FIX points, so a single point shows "N/A (n=1)".
                if (fixRecords.Count > 1)
                {
                    double stdDevLat = CalculateStdDev(fixRecords.Select(r => r.Lat), avgLat);
                    double stdDevLon = CalculateStdDev(fixRecords.Select(r => r.Lon), avgLon);

                    double METERS_PER_DEG_LAT = 111194.92664455873;
                    // A degree of longitude is shorter by cos(latitude); at a mean latitude of 60°
                    // it is half the latitude figure.
                    double METERS_PER_DEG_LON = METERS_PER_DEG_LAT * Math.Cos(avgLat * Math.PI / 180.0);

                    double errY_m = stdDevLat * METERS_PER_DEG_LAT;
                    double errX_m = stdDevLon * METERS_PER_DEG_LON;

                    // Combines the east and north spreads into one horizontal value, leaving
                    // height out. For example, a latitude spread of 1e-8° alone gives about 1.11
                    // mm.
                    double combinedStdDev = Math.Sqrt(errX_m * errX_m + errY_m * errY_m);
                    TxtFixStdDev.Text = $"{combinedStdDev * 1000:F2} mm";
                }
                else
                {
                    TxtFixStdDev.Text = "N/A (n=1)";
                }
            }
            else
            {
                TxtFixLat.Text = "-";
                TxtFixLon.Text = "-";
                TxtFixHgt.Text = "-";
                TxtFixStdDev.Text = "-";
            }

            // 時間情報
            if (records.Any())
            {
                var firstRecord = records.First();
                var lastRecord = records.Last();
                var duration = lastRecord.Time - firstRecord.Time;

                TxtStartTime.Text = firstRecord.Time.ToString("yyyy-MM-dd HH:mm:ss");
                TxtEndTime.Text = lastRecord.Time.ToString("yyyy-MM-dd HH:mm:ss");
                TxtDuration.Text = $"{duration.TotalMinutes:F1} 分";

                if (records.Count > 1)
                {
                    // The span is divided by the gaps between epochs, not by the record count; for
                    // example, 600 s across 121 records gives 5.0 s.
                    double avgInterval = duration.TotalSeconds / (records.Count - 1);
                    TxtEpochInterval.Text = $"{avgInterval:F1} 秒";
                }
                else
                {
                    TxtEpochInterval.Text = "-";
                }
            }
        }

        /// <summary>
        /// Works from each session's own record list, so the counts are per session even when
        /// session numbers repeat.
        /// </summary>
        private void DisplaySessionBreakdown(List<SessionDataForVisualization> sessionDataList)
        {
            // TextBlockのTooltipにセッション情報を追加する
            var breakdown = new System.Text.StringBuilder();
            breakdown.AppendLine("【セッション別内訳】");

            foreach (var session in sessionDataList)
            {
                int sessionTotal = session.Records.Count;
                int sessionFix = session.Records.Count(r => r.Q == 1);
                int sessionFloat = session.Records.Count(r => r.Q == 2);
                double sessionFixRate = sessionTotal > 0 ? (double)sessionFix / sessionTotal * 100 : 0;

                breakdown.AppendLine($"セッション{session.SessionNo}: " +
                    $"総データ{sessionTotal}点, Fix {sessionFix}点 ({sessionFixRate:F1}%), " +
                    $"Float {sessionFloat}点");
            }

            // TxtFilePathのToolTipに詳細を表示
            TxtFilePath.ToolTip = breakdown.ToString();
        }

        /// <summary>
        /// Computes the sample standard deviation, dividing by n − 1. It returns 0 for zero or one
        /// value so that the division never uses 0, although DisplayStatistics only calls it with
        /// at least two values.
        /// </summary>
        private double CalculateStdDev(IEnumerable<double> values, double mean)
        {
            int n = values.Count();
            if (n <= 1) return 0;
            return Math.Sqrt(values.Sum(v => Math.Pow(v - mean, 2)) / (n - 1));
        }
    }

    // 複数セッション対応: セッション情報を含むデータ構造
    public class SessionDataForVisualization
    {
        public int SessionNo { get; set; }
        public string PointName { get; set; }
        public List<MainWindow.PosRecord> Records { get; set; }
        public DateTime SessionTime { get; set; }

        public SessionDataForVisualization()
        {
            // Starting with an empty list lets LoadAndVisualize loop over Records even when a
            // caller never sets it.
            Records = new List<MainWindow.PosRecord>();
            PointName = string.Empty;
            SessionTime = DateTime.Now;
        }
    }

    // レコードにセッション情報を付加する補助クラス
    internal class RecordWithSession
    {
        /// <summary>
        /// Pairs each record with the session it came from, so that the merged, time-sorted list
        /// can still be split by session for colouring.
        /// </summary>
        public MainWindow.PosRecord Record { get; set; }
        public int SessionNo { get; set; }
    }
}
