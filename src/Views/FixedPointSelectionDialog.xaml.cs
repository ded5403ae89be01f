/*
 * Lets the user pick one analysed point as the fixed point and enter a project name. Each analysis
 * result becomes a numbered grid row, and the row with the highest parsed FIX rate is preselected.
 * OK stores the chosen row number and trimmed name and returns true. Cancel returns false after
 * setting fallback values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BaselineSolver.Views
{
    /// <summary>
    /// 固定点選択ダイアログ
    /// </summary>
    public partial class FixedPointSelectionDialog : Window
    {
        /// <summary>
        /// This is the 1-based position of the chosen result in the constructor's list, not an
        /// identifier read from the result. It stays 0 if the window is closed without using either
        /// button.
        /// </summary>
        public int SelectedPointNo { get; private set; }
        public string ProjectName { get; private set; }

        /// <param name="results">全ての解析結果</param>
        public FixedPointSelectionDialog(List<MainWindow.AnalysisResult> results)
        {
            InitializeComponent();

            // プロジェクト名初期値
            TxtProjectName.Text = $"測量プロジェクト {DateTime.Now:yyyy/MM/dd}";

            // 表示用データ作成
            var displayItems = new List<PointDisplayItem>();
            // Numbering follows list order, so row 3 means results[2].
            int pointNo = 1;

            foreach (var result in results)
            {
                displayItems.Add(new PointDisplayItem
                {
                    PointNo = pointNo,
                    PointName = result.FileName,
                    FixRate = result.FixRate,
                    Status = result.Status
                });
                pointNo++;
            }
            
            PointGrid.ItemsSource = displayItems;
            
            // FIX率が最も高い点を自動選択
            if (displayItems.Count > 0)
            {
                // A FixRate that fails to parse sorts as 0, and ties keep list order. With rates
                // "95.2", "n/a" and "98.1", the third row is chosen; with equal rates, the
                // earliest row is chosen.
                var bestPoint = displayItems
                    .OrderByDescending(p => 
                    {
                        double.TryParse(p.FixRate, out var rate);
                        return rate;
                    })
                    .FirstOrDefault();
                
                if (bestPoint != null)
                {
                    PointGrid.SelectedItem = bestPoint;
                }
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (PointGrid.SelectedItem == null)
            {
                MessageBox.Show("固定点を選択してください。", "警告", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtProjectName.Text))
            {
                MessageBox.Show("プロジェクト名を入力してください。", "警告", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedItem = (PointDisplayItem)PointGrid.SelectedItem;
            SelectedPointNo = selectedItem.PointNo;
            ProjectName = TxtProjectName.Text.Trim();
            
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel still sets point 1 and the current name, so callers need to check
            // DialogResult rather than these properties.
            SelectedPointNo = 1;
            ProjectName = TxtProjectName.Text.Trim();
            DialogResult = false;
            Close();
        }

        // 固定点選択用DataGrid表示モデル
        public class PointDisplayItem
        {
            public int PointNo { get; set; }
            public string PointName { get; set; }
            public string FixRate { get; set; }
            public string Status { get; set; }
        }
    }
}
