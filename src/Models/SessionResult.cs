/*
 * Holds one session's outcome and its per-point counts; AnalyzeSession fills Results and
 * PosFilePaths, sets Status and the times, then calls UpdateStatistics and Validate. The counts
 * are derived only from each row's Status and FixRate strings, so they go stale if Results changes
 * without UpdateStatistics being called again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 1セッションの処理結果を保持するクラス
    /// </summary>
    public class SessionResult
    {
        /// <summary>セッション番号</summary>
        public int SessionNo { get; set; }
        
        /// <summary>ローバー局観測データのディレクトリパス</summary>
        public string RawDir { get; set; }
        
        /// <summary>基地局観測データのディレクトリパス</summary>
        public string BaseDir { get; set; }
        
        /// <summary>セッション名</summary>
        public string SessionName { get; set; }
        
        /// <summary>処理結果のリスト</summary>
        public List<MainWindow.AnalysisResult> Results { get; set; }
        
        /// <summary>解析済みPOSファイルのパス辞書</summary>
        public Dictionary<string, string> PosFilePaths { get; set; }
        
        /// <summary>処理開始時刻</summary>
        public DateTime StartTime { get; set; }
        
        /// <summary>処理終了時刻</summary>
        public DateTime EndTime { get; set; }
        
        /// <summary>処理が成功したかどうか</summary>
        public bool IsSuccess { get; set; }
        
        /// <summary>セッション結果が有効かどうか</summary>
        public bool IsValid { get; set; }
        
        /// <summary>エラーメッセージ（失敗時）</summary>
        public string ErrorMessage { get; set; }
        
        /// <summary>処理状態（初期値 "準備中"）</summary>
        public string Status { get; set; }
        
        /// <summary>総処理点数（Resultsの件数）</summary>
        public int TotalPoints { get; set; }
        
        /// <summary>有効点数（Fix または Float 状態の点数）</summary>
        public int ValidPoints { get; set; }
        
        /// <summary>成功点数（Fix 状態の点数）</summary>
        public int SuccessPoints { get; set; }
        
        /// <summary>失敗点数（Fix でも Float でもない状態の点数）</summary>
        public int FailedPoints { get; set; }
        
        /// <summary>処理点数（TotalPointsのエイリアス）</summary>
        public int ProcessedPoints 
        { 
            // ProcessedPoints has no storage of its own: reading or writing it reads or writes
            // TotalPoints.
            get => TotalPoints; 
            set => TotalPoints = value; 
        }
        
        /// <summary>平均Fix率（%）</summary>
        public double AverageFixRate { get; set; }

        /// <summary>
        /// コンストラクタ
        /// 各プロパティを初期値に設定
        /// </summary>
        public SessionResult()
        {
            // The collections start empty rather than null, so rows and paths can be added at
            // once.
            Results = new List<MainWindow.AnalysisResult>();
            PosFilePaths = new Dictionary<string, string>();
            StartTime = DateTime.Now;
            EndTime = DateTime.Now;
            IsSuccess = false;
            // IsValid starts true, so a session counts as valid until Validate is called.
            IsValid = true;
            ErrorMessage = string.Empty;
            RawDir = string.Empty;
            BaseDir = string.Empty;
            SessionName = string.Empty;
            Status = "準備中";
            TotalPoints = 0;
            ValidPoints = 0;
            SuccessPoints = 0;
            FailedPoints = 0;
            AverageFixRate = 0.0;
        }

        /// <summary>
        /// セッション結果の有効性を検証
        /// RawDirが空でなく、かつResultsが1件以上の場合に有効と判定
        /// </summary>
        public void Validate()
        {
            // A session whose rows are all 失敗 is still valid; only an empty RawDir or an empty or
            // null Results list makes it invalid.
            IsValid = !string.IsNullOrEmpty(RawDir) && Results != null && Results.Count > 0;
        }

        /// <summary>
        /// 統計情報を更新
        /// TotalPoints、ValidPoints、SuccessPoints、FailedPoints、AverageFixRateを計算
        /// </summary>
        public void UpdateStatistics()
        {
            // Results set to null and Results emptied both reset every count and the average to
            // zero.
            if (Results == null || Results.Count == 0)
            {
                TotalPoints = 0;
                ValidPoints = 0;
                SuccessPoints = 0;
                FailedPoints = 0;
                AverageFixRate = 0.0;
                return;
            }

            TotalPoints = Results.Count;
            // Status is compared exactly and case-sensitively, so ValidPoints + FailedPoints
            // equals TotalPoints; rows Fix, Float and 失敗 give 3 total, 2 valid, 1 success and 1
            // failed.
            ValidPoints = Results.Count(r => r.Status == "Fix" || r.Status == "Float");
            SuccessPoints = Results.Count(r => r.Status == "Fix");
            FailedPoints = Results.Count(r => r.Status != "Fix" && r.Status != "Float");

            // 平均Fix率を計算
            var fixRates = Results
                .Where(r => !string.IsNullOrEmpty(r.FixRate))
                .Select(r => 
                {
                    double rate;
                    // A % sign is removed before parsing; text that still fails to parse counts as
                    // 0 and is averaged in, so 100.0, 50.0 and abc average to 50.
                    return double.TryParse(r.FixRate.Replace("%", "").Trim(), out rate) ? rate : 0.0;
                })
                .ToList();
            
            AverageFixRate = fixRates.Any() ? fixRates.Average() : 0.0;
        }
    }
}
