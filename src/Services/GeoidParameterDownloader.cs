/*
 * Keeps the two parameter files in a Parameter folder under the user's Documents directory and
 * fetches them over HTTP on request. The paths are fixed in static fields at type initialization,
 * which also creates the folder, and GeoidCorrection reads the files through GetGeoidFilePath and
 * GetSemidynaFilePath. CheckAndDownloadParametersAsync and ManualDownloadAsync wrap
 * DownloadAllParametersAsync in WPF confirmation and result dialogs. DownloadAllParametersAsync
 * fetches geoid.txt and then semidyna.txt through DownloadFileAsync, and ParameterUrl lets an
 * environment variable redirect both. Downloads overwrite the files on disk but do not reload data
 * that GeoidCorrection already holds.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BaselineSolver.Services
{
    public class GeoidParameterDownloader
    {
        /// <summary>
        /// When ParameterUrl redirects, only the part from the last slash of each constant is
        /// reused.
        /// </summary>
        private const string GEOID_URL = "https://www.clas.jp/params/geoid.txt";
        private const string SEMIDYNA_URL = "https://www.clas.jp/params/semidyna.txt";
        
        // ドキュメント\Parameter を使用
        private static readonly string PARAMETER_DIR = GetParameterDirectory();
        /// <summary>
        /// Relies on PARAMETER_DIR being declared above, because static field initializers run in
        /// textual order and a null directory would make Path.Combine throw. Evaluating
        /// PARAMETER_DIR creates the folder, and if that throws, the class fails with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly string GEOID_FILE_PATH = Path.Combine(PARAMETER_DIR, "geoid.txt");
        private static readonly string SEMIDYNA_FILE_PATH = Path.Combine(PARAMETER_DIR, "semidyna.txt");

        /// <summary>
        /// パラメータ保存先ディレクトリを取得（ドキュメント\Parameter）
        /// </summary>
        private static string GetParameterDirectory()
        {
            // ドキュメントフォルダのパスを取得
            string mydocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            
            // ドキュメント\Parameter を作成
            string parameterDir = Path.Combine(mydocumentsPath, "Parameter");
            
            // ディレクトリが存在しなければ作成
            if (!Directory.Exists(parameterDir))
            {
                // This runs once, during type initialization, so a folder deleted later is not
                // recreated. WriteAllBytesAsync would then throw, and the download reports false.
                Directory.CreateDirectory(parameterDir);
            }

            return parameterDir;
        }

        /// <summary>
        /// パラメータフォルダのパスを取得
        /// </summary>
        /// <returns>パラメータフォルダの絶対パス</returns>
        public static string GetParameterDirectoryPath()
        {
            return PARAMETER_DIR;
        }

        /// <summary>
        /// ジオイド補正パラメータがダウンロード済みかチェック
        /// </summary>
        public static bool ParametersExist()
        {
            // Only existence is checked, not content, so an empty or truncated file counts as
            // present and is left for GeoidCorrection's parser to reject.
            return File.Exists(GEOID_FILE_PATH) && File.Exists(SEMIDYNA_FILE_PATH);
        }

        /// <summary>
        /// ジオイドファイルのパスを取得
        /// </summary>
        public static string GetGeoidFilePath()
        {
            return GEOID_FILE_PATH;
        }

        /// <summary>
        /// 地殻変動ファイルのパスを取得
        /// </summary>
        public static string GetSemidynaFilePath()
        {
            return SEMIDYNA_FILE_PATH;
        }

        /// <summary>
        /// ファイルが存在しない場合にダウンロードを提案して実行
        /// </summary>
        public static async Task<bool> CheckAndDownloadParametersAsync(IProgress<string> progress = null)
        {
            // Returns true if the files already exist or the download succeeds. It returns false
            // if the user declines, the download fails or anything throws. The question dialog
            // appears before any network access.
            try
            {
                // ファイルが既に存在する場合
                if (ParametersExist())
                {
                    progress?.Report("パラメータファイルは既に存在します");
                    return true;
                }

                // ダウンロード確認
                var result = MessageBox.Show(
                    "ジオイド補正に必要なパラメータファイルが見つかりません。\n\n" +
                    "以下のファイルをダウンロードしますか？\n\n" +
                    "• geoid.txt (ジオイド補正パラメータ - 約2.9MB)\n" +
                    "• semidyna.txt (地殻変動パラメータ - 約900KB)\n\n" +
                    $"保存先: {PARAMETER_DIR}\n\n" +
                    "ダウンロードには数秒〜数十秒かかります。",
                    "パラメータダウンロード",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                // Closing the dialog counts the same as answering No.
                if (result != MessageBoxResult.Yes)
                {
                    return false;
                }

                // ダウンロード実行
                progress?.Report("パラメータファイルをダウンロード中...");
                // This returns false without showing a dialog, so a failure is reported here.
                bool success = await DownloadAllParametersAsync(progress);

                if (success)
                {
                    MessageBox.Show(
                        $"パラメータファイルのダウンロードが完了しました。\n\n保存先: {PARAMETER_DIR}",
                        "ダウンロード完了",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
                else
                {
                    MessageBox.Show(
                        "パラメータファイルのダウンロードに失敗しました。",
                        "エラー",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }

                // After a successful download, GeoidCorrection picks up the files on its next lazy
                // load.
                return success;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"パラメータファイルのダウンロード中にエラーが発生しました:\n{ex.Message}",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return false;
            }
        }

        /// <summary>
        /// 全パラメータファイル（geoid.txt, semidyna.txt）をダウンロード
        /// </summary>
        public static async Task<bool> DownloadAllParametersAsync(IProgress<string> progress = null)
        {
            try
            {
                progress?.Report("geoid.txt をダウンロード中...");
                // The files download in sequence. If geoid.txt succeeds and semidyna.txt fails,
                // the new geoid.txt stays on disk, while ParametersExist stays false as long as
                // semidyna.txt is absent.
                if (!await DownloadFileAsync(ParameterUrl(GEOID_URL), GEOID_FILE_PATH, progress))
                {
                    // DownloadFileAsync has already reported its own error, so the catch below
                    // adds a second message. The throw only routes control to that catch, which
                    // returns false.
                    throw new Exception("geoid.txt のダウンロードに失敗しました");
                }

                progress?.Report("semidyna.txt をダウンロード中...");
                if (!await DownloadFileAsync(ParameterUrl(SEMIDYNA_URL), SEMIDYNA_FILE_PATH, progress))
                {
                    throw new Exception("semidyna.txt のダウンロードに失敗しました");
                }

                progress?.Report("ダウンロード完了");
                return true;
            }
            catch (Exception ex)
            {
                progress?.Report($"エラー: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The built-in URL, or the same file name under BASELINESOLVER_PARAMS_URL when that
        /// environment variable is set (for example a local server of stubs/geoid-params).
        /// </summary>
        private static string ParameterUrl(string builtInUrl)
        {
            var baseUrl = Environment.GetEnvironmentVariable("BASELINESOLVER_PARAMS_URL");
            // Example: a base ending in ".../params/" is trimmed to ".../params", and "/geoid.txt"
            // taken from the built-in URL is appended. An empty variable counts as unset.
            return string.IsNullOrEmpty(baseUrl) ? builtInUrl : baseUrl.TrimEnd('/') + builtInUrl.Substring(builtInUrl.LastIndexOf('/'));
        }

        /// <summary>
        /// 指定ファイルをダウンロード
        /// </summary>
        private static async Task<bool> DownloadFileAsync(string url, string targetPath, IProgress<string> progress = null)
        {
            try
            {
                using var client = new HttpClient();
                // A new client is made for each file. A timeout after five minutes surfaces as an
                // exception that the catch below turns into false.
                client.Timeout = TimeSpan.FromMinutes(5);

                // ファイルをダウンロード
                HttpResponseMessage response = await client.GetAsync(url);
                // A non-success status throws HttpRequestException before anything is written. On
                // success the whole body is held in memory, and WriteAllBytesAsync then replaces
                // any existing file.
                response.EnsureSuccessStatusCode();

                // バイナリデータとして取得
                byte[] content = await response.Content.ReadAsByteArrayAsync();

                // ファイルに保存
                await File.WriteAllBytesAsync(targetPath, content);

                // The size is the number of bytes written, formatted with digit grouping in the
                // current culture.
                progress?.Report($"{Path.GetFileName(targetPath)} ダウンロード完了 ({content.Length:N0} bytes)");
                return true;
            }
            catch (Exception ex)
            {
                progress?.Report($"エラー: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// ユーザーが手動でダウンロードを実行する場合（メニューから呼び出し用）
        /// </summary>
        public static async Task ManualDownloadAsync()
        {
            // Unlike CheckAndDownloadParametersAsync, this asks even when the files exist and
            // overwrites them. Download failures come back as false, but exceptions from the
            // dialogs themselves are not caught here.
            var result = MessageBox.Show(
                "パラメータファイルを再ダウンロードします。\n\n" +
                "• geoid.txt\n• semidyna.txt\n\n" +
                "（既存のファイルは上書きされます）\n\n" +
                "ダウンロードしますか？",
                "パラメータ再ダウンロード",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The empty handler discards progress messages, so the user sees only the final
            // dialog.
            bool success = await DownloadAllParametersAsync(new Progress<string>(msg =>
            {
            }));

            // The files on disk change, but data already loaded in GeoidCorrection stays until
            // ReloadParameters is called.
            if (success)
            {
                MessageBox.Show(
                    "パラメータファイルの再ダウンロードが完了しました。",
                    "完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            else
            {
                MessageBox.Show(
                    "パラメータファイルのダウンロードに失敗しました。",
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
    }
}
