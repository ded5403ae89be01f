/*
 * Computes an elevation from latitude, longitude, ellipsoidal height and antenna height, and can
 * be opened prefilled from an analysis result. The calculate click parses the four boxes and loads
 * geoid parameters through GeoidCorrection if none are loaded yet. It then asks GeoidCorrection
 * for the geoid height and the elevation and shows both along with the formula. The results and
 * the input text are kept in fields so that the copy button reproduces exactly that calculation.
 * Each failure path shows a message box and returns before the displayed results change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BaselineSolver.Services;

namespace BaselineSolver.Views
{
    /// <summary>
    /// 標高計算ダイアログ
    /// </summary>
    /// <remarks>
    /// <para>標高 = 楕円体高 - ジオイド高 - アンテナ高</para>
    /// <para>シンプルな標高計算機能を提供します。</para>
    /// </remarks>
    public partial class ElevationCalculatorDialog : Window
    {
        /// <summary>
        /// Null until a calculation reaches this step. Each calculate click reassigns both heights,
        /// so the copy handler checks them itself instead of trusting the button state.
        /// </summary>
        private double? calculatedElevation;
        private double? calculatedGeoidHeight;
        /// <summary>
        /// Raw text of the four input boxes from the last successful calculation. It already ends
        /// in a newline, so the separator line can follow directly.
        /// </summary>
        private string calculatedInputs;

        public ElevationCalculatorDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 解析結果から緯度・経度を自動入力するコンストラクタ
        /// </summary>
        public ElevationCalculatorDialog(double latitude, double longitude, double ellipsoidHeight, double antennaHeight = 0.0) : this()
        {
            TxtLatitude.Text = latitude.ToString("F9");
            TxtLongitude.Text = longitude.ToString("F9");
            TxtEllipsoidHeight.Text = ellipsoidHeight.ToString("F4");
            TxtAntennaHeight.Text = antennaHeight.ToString("F3");
        }

        private void BtnCalculate_Click(object sender, RoutedEventArgs e)
        {
            // Fields are checked in screen order, and only the first bad one is reported and
            // focused. Parsing uses the current culture's number format.
            try
            {
                // 入力値を検証
                if (!double.TryParse(TxtLatitude.Text, out double latitude))
                {
                    MessageBox.Show("緯度が正しく入力されていません", "入力エラー",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtLatitude.Focus();
                    return;
                }

                if (!double.TryParse(TxtLongitude.Text, out double longitude))
                {
                    MessageBox.Show("経度が正しく入力されていません", "入力エラー",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtLongitude.Focus();
                    return;
                }

                if (!double.TryParse(TxtEllipsoidHeight.Text, out double ellipsoidHeight))
                {
                    MessageBox.Show("楕円体高が正しく入力されていません", "入力エラー",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtEllipsoidHeight.Focus();
                    return;
                }

                if (!double.TryParse(TxtAntennaHeight.Text, out double antennaHeight))
                {
                    MessageBox.Show("アンテナ高が正しく入力されていません", "入力エラー",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtAntennaHeight.Focus();
                    return;
                }

                // パラメータファイル確認・ロード
                if (!GeoidCorrection.IsParametersLoaded())
                {
                    // On a load failure, the message names the folder where both parameter files
                    // are expected, and nothing is calculated.
                    if (!GeoidCorrection.LoadParameters())
                    {
                        MessageBox.Show(
                            "パラメータファイルの読み込みに失敗しました。\n\n" +
                            "geoid.txt と semidyna.txt が以下のフォルダに存在することを確認してください：\n" +
                            $"{GeoidParameterDownloader.GetParameterDirectoryPath()}",
                            "エラー",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                        return;
                    }
                }
                
                // ジオイド高を計算
                calculatedGeoidHeight = GeoidCorrection.CalculateGeoidHeight(latitude, longitude);
                
                // A null geoid height stops here, before the elevation call, with a warning that
                // the position may lie outside the parameter coverage.
                if (!calculatedGeoidHeight.HasValue)
                {
                    MessageBox.Show(
                        "ジオイド高の計算ができませんでした。\n\n" +
                        "指定された緯度・経度がパラメータファイルの範囲外の可能性があります。",
                        "計算エラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                // 標高 = 楕円体高 - ジオイド高 - アンテナ高
                calculatedElevation = GeoidCorrection.CalculateElevation(latitude, longitude, ellipsoidHeight, antennaHeight);
                
                // The elevation is requested separately with the same coordinates rather than
                // derived from the geoid height just fetched, so it can be null on its own.
                if (!calculatedElevation.HasValue)
                {
                    MessageBox.Show(
                        "標高の計算に失敗しました",
                        "計算エラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                // 結果を表示
                TxtGeoidHeight.Text = $"{calculatedGeoidHeight.Value:F3} m";
                TxtElevation.Text = $"{calculatedElevation.Value:F3} m";
                // Rebuilds the subtraction from the shown values, with each term rounded
                // separately to three decimals. For example, 50.000 - 36.700 - 1.500 = 11.800 m.
                TxtFormula.Text = $"{ellipsoidHeight:F3} - {calculatedGeoidHeight.Value:F3} - {antennaHeight:F3} = {calculatedElevation.Value:F3} m";
                // コピー用に計算に使った入力値を保持（計算後に入力欄を編集しても結果と食い違わない）
                calculatedInputs = $"緯度：{TxtLatitude.Text}°\n" +
                                   $"経度：{TxtLongitude.Text}°\n" +
                                   $"楕円体高：{TxtEllipsoidHeight.Text} m\n" +
                                   $"アンテナ高：{TxtAntennaHeight.Text} m\n";
                
                // コピーボタンを有効化
                BtnCopyResult.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, loading or calculating land here. Fields already
                // assigned during this click keep their new values.
                MessageBox.Show(
                    $"計算エラー:\n{ex.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnCopyResult_Click(object sender, RoutedEventArgs e)
        {
            // Also catches a copy attempted after a later click stopped at the geoid step and
            // stored null there.
            if (!calculatedElevation.HasValue || !calculatedGeoidHeight.HasValue)
            {
                MessageBox.Show("計算結果がありません", "情報", 
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The inputs are copied as they were at the last successful calculation, so they
                // match the stored heights even if the boxes have been edited since.
                string result = calculatedInputs +
                               $"───────────────\n" +
                               $"ジオイド高：{calculatedGeoidHeight.Value:F3} m\n" +
                               $"標高：{calculatedElevation.Value:F3} m";

                // Clipboard.SetText can throw when another process holds the clipboard; the catch
                // below reports that.
                Clipboard.SetText(result);
                MessageBox.Show("計算結果をクリップボードにコピーしました", "完了", 
                              MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"コピーエラー:\n{ex.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
    }
}
