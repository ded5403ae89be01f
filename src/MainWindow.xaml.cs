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

namespace BaselineSolver
{
    /// <summary>
    /// Inside namespace BaselineSolver, this type takes precedence over the imported
    /// BaselineSolver.Enums.AppState.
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
        private AppState _state = AppState.NotConfigured;

        public MainWindow()
        {
            InitializeComponent();
            SetState(AppState.NotConfigured);
        }

        private void SetState(AppState state)
        {
            _state = state;
            TxtStatus.Text = $"状態: {state}";
        }

        private void Log(string message)
        {
            TxtLog.AppendText(message + Environment.NewLine);
            TxtLog.ScrollToEnd();
        }
    }
}
