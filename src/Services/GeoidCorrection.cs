/*
 * Turns a latitude and longitude into a geoid height and a crust-deformation offset, using two
 * whitespace-separated parameter files read into static arrays. LoadParameters gets both paths
 * from GeoidParameterDownloader. It parses geoid.txt into parallel mesh-code and height arrays and
 * semidyna.txt into parallel mesh-code, B, L and H arrays, and sets the loaded flag only after
 * both succeed. CalculateGeoidHeight and GetCrustDeformation load lazily on first use, find mesh
 * codes from MeshcodeCalculator by linear scans, and return null instead of throwing when a file,
 * code or value is missing. CalculateElevation builds on the geoid height, and ReloadParameters
 * clears the flag so that changed files are read again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BaselineSolver.Services
{
    public class GeoidCorrection
    {
        // ジオイド補正パラメータ
        private static string[] geoidMeshcodes;
        private static double[] geoidHeights;
        
        // 地殻変動パラメータ
        private static string[] semiMeshcodes;
        /// <summary>
        /// Same parallel layout for the semidyna data: index i of semiMeshcodes selects semiB[i],
        /// semiL[i] and semiH[i].
        /// </summary>
        private static double[] semiB, semiL, semiH;
        
        // パラメータ読み込み済みフラグ
        private static bool parametersLoaded = false;

        /// <summary>
        /// A FormatException from a non-numeric value, or a missing file, makes this return false
        /// with the flag still false, so the next lookup tries again. If geoid.txt parses but
        /// semidyna.txt then fails, the geoid arrays have already been replaced.
        /// </summary>
        public static bool LoadParameters()
        {
            // 既に読み込み済みなら何もしない
            if (parametersLoaded)
                return true;

            try
            {
                // パラメータフォルダのパスを取得（ドキュメント\Parameter）
                string geoidPath = GeoidParameterDownloader.GetGeoidFilePath();
                string semiPath = GeoidParameterDownloader.GetSemidynaFilePath();

                // ファイルの存在確認
                if (!File.Exists(geoidPath))
                {
                    throw new FileNotFoundException($"geoid.txt が見つかりません: {geoidPath}");
                }
                if (!File.Exists(semiPath))
                {
                    throw new FileNotFoundException($"semidyna.txt が見つかりません: {semiPath}");
                }

                // ジオイド補正パラメータを読み込み
                LoadGeoidFile(geoidPath);
                
                // 地殻変動パラメータを読み込み
                LoadSemidynaFile(semiPath);

                // Set only after both files have parsed, so a failure part-way leaves the flag
                // false.
                parametersLoaded = true;
                return true;
            }
            catch (Exception)
            {
                // エラー時は false を返す（パラメータ未設定として扱われる）
                return false;
            }
        }

        private static void LoadGeoidFile(string filePath)
        {
            var meshcodesList = new System.Collections.Generic.List<string>();
            var heightsList = new System.Collections.Generic.List<double>();

            using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Splitting on runs of spaces and tabs accepts columns aligned with any
                        // mix of the two.
                        string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // Lines with fewer than two tokens are skipped without error, and columns
                        // after the second are ignored.
                        if (parts.Length >= 2)
                        {
                            meshcodesList.Add(parts[0]);
                            // The files use a dot as the decimal separator whatever the user's locale.
                            heightsList.Add(double.Parse(parts[1], CultureInfo.InvariantCulture));
                        }
                    }
                }
            }

            // The fields are assigned only after the whole file has been read, so a parse error
            // partway through leaves the previous arrays in place.
            geoidMeshcodes = meshcodesList.ToArray();
            geoidHeights = heightsList.ToArray();
        }

        private static void LoadSemidynaFile(string filePath)
        {
            var meshcodesList = new System.Collections.Generic.List<string>();
            var bList = new System.Collections.Generic.List<double>();
            var lList = new System.Collections.Generic.List<double>();
            var hList = new System.Collections.Generic.List<double>();

            using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // A row needs a mesh code plus three values; shorter lines are skipped.
                        if (parts.Length >= 4)
                        {
                            meshcodesList.Add(parts[0]);
                            bList.Add(double.Parse(parts[1], CultureInfo.InvariantCulture));
                            lList.Add(double.Parse(parts[2], CultureInfo.InvariantCulture));
                            hList.Add(double.Parse(parts[3], CultureInfo.InvariantCulture));
                        }
                    }
                }
            }

            semiMeshcodes = meshcodesList.ToArray();
            semiB = bList.ToArray();
            semiL = lList.ToArray();
            semiH = hList.ToArray();
        }

        /// <summary>
        /// 世界測地系の緯度経度からジオイド高を求める
        /// </summary>
        /// <param name="latitude">緯度（10進度）</param>
        /// <param name="longitude">経度（10進度）</param>
        /// <returns>ジオイド高[m]</returns>
        public static double? CalculateGeoidHeight(double latitude, double longitude)
        {
            // パラメータが未設定の場合、遅延読み込みを試みる
            if (!parametersLoaded)
            {
                if (!LoadParameters())
                {
                    // 読み込めなければ null を返す
                    return null;
                }
            }

            try
            {
                // 世界測地系の緯度経度を秒単位に変換
                double lat_sec = latitude * 3600.0;
                // Degrees times 3600 gives arc-seconds, the unit in which the grid spacing below
                // is expressed.
                double lon_sec = longitude * 3600.0;

                // 周囲の4点を取得
                double[] x = new double[4];
                double[] y = new double[4];
                string[] code = new string[4];

                // 四隅の座標を計算
                x[0] = Math.Floor(lat_sec / 60.0) * 60.0;
                // Cells are 60 seconds of latitude by 90 seconds of longitude, and flooring to a
                // multiple of each gives the south-west corner. Example: 35.51° is 127836 s,
                // floored to 127800; 139.76° is 503136 s, floored to 503100. Math.Floor rounds
                // negative values downward as well, so the corner stays south-west.
                y[0] = Math.Floor(lon_sec / 90.0) * 90.0;
                code[0] = MeshcodeCalculator.CalculateGeoidMeshcode(x[0], y[0]);

                // Corners run counter-clockwise from the south-west: 1 is east of 0, 2 is
                // north-east, and 3 is north of 0. The interpolation weights below depend on this
                // order.
                x[1] = x[0];
                y[1] = y[0] + 90.0;
                code[1] = MeshcodeCalculator.CalculateGeoidMeshcode(x[1], y[1]);

                x[2] = x[0] + 60.0;
                y[2] = y[1];
                code[2] = MeshcodeCalculator.CalculateGeoidMeshcode(x[2], y[2]);

                x[3] = x[2];
                y[3] = y[0];
                code[3] = MeshcodeCalculator.CalculateGeoidMeshcode(x[3], y[3]);

                // 各メッシュコードのインデックスを検索
                int[] index = new int[4];
                // Each corner takes the first matching entry. foundCount counts matched corners,
                // so a missing code leaves it below 4 even though index keeps its default of 0.
                int foundCount = 0;
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < geoidMeshcodes.Length; j++)
                    {
                        if (geoidMeshcodes[j] == code[i])
                        {
                            index[i] = j;
                            foundCount++;
                            break;
                        }
                    }
                }

                // A corner outside the loaded grid makes the whole result null instead of being
                // extrapolated.
                if (foundCount != 4)
                {
                    // いずれかのメッシュコードが見つからない
                    return null;
                }

                // ジオイド高を取得
                double h0 = geoidHeights[index[0]];
                double h1 = geoidHeights[index[1]];
                double h2 = geoidHeights[index[2]];
                double h3 = geoidHeights[index[3]];

                // 双線形補間
                double dlat = (lat_sec - x[0]) / (x[3] - x[0]);
                // dlat and dlon are fractions of the cell, from 0 at the south-west corner towards
                // 1. The denominators always work out to 60 and 90.
                double dlon = (lon_sec - y[0]) / (y[1] - y[0]);

                // Continuing the example: dlat = 36/60 = 0.6 and dlon = 36/90 = 0.4, so the
                // weights are 0.24 for h0, 0.16 for h1, 0.24 for h2 and 0.36 for h3, summing to 1.
                double geoidHeight = (1.0 - dlon) * (1.0 - dlat) * h0 +
                                    dlon * (1.0 - dlat) * h1 +
                                    dlon * dlat * h2 +
                                    (1.0 - dlon) * dlat * h3;

                return geoidHeight;
            }
            catch (Exception)
            {
                // Any exception from mesh-code calculation or lookup becomes null instead of
                // reaching the caller.
                return null;
            }
        }

        /// <summary>
        /// 楕円体高から標高を計算
        /// </summary>
        /// <param name="latitude">緯度（10進度）</param>
        /// <param name="longitude">経度（10進度）</param>
        /// <param name="ellipsoidHeight">楕円体高[m]</param>
        /// <param name="antennaHeight">アンテナ高[m]（観測時に使用した高さ、デフォルト=0）</param>
        /// <returns>標高[m] = 楕円体高 - ジオイド高 - アンテナ高</returns>
        public static double? CalculateElevation(double latitude, double longitude, double ellipsoidHeight, double antennaHeight = 0.0)
        {
            double? geoidHeight = CalculateGeoidHeight(latitude, longitude);
            
            if (!geoidHeight.HasValue)
            {
                return null;
            }

            // A null geoid height comes back as null. Example: ellipsoid height 50.0, geoid height
            // 36.7 and antenna height 1.5 give 11.8 m.
            return ellipsoidHeight - geoidHeight.Value - antennaHeight;
        }
        
        /// <summary>
        /// 地殻変動補正量を取得
        /// </summary>
        /// <param name="latitude">緯度（10進度）</param>
        /// <param name="longitude">経度（10進度）</param>
        /// <returns>地殻変動量[m]（B:緯度方向, L:経度方向, H:高さ方向）</returns>
        public static (double? B, double? L, double? H) GetCrustDeformation(double latitude, double longitude)
        {
            // パラメータが未設定の場合、遅延読み込みを試みる
            if (!parametersLoaded)
            {
                if (!LoadParameters())
                {
                    return (null, null, null);
                }
            }

            try
            {
                // メッシュコードを計算
                string meshcode = MeshcodeCalculator.CalculateMeshcode(latitude, longitude);
                
                // semidyna配列から検索
                for (int i = 0; i < semiMeshcodes.Length; i++)
                {
                    // This is an exact string match on one mesh code with no interpolation. The
                    // first matching row wins, and all three components come from that row.
                    if (semiMeshcodes[i] == meshcode)
                    {
                        return (semiB[i], semiL[i], semiH[i]);
                    }
                }
                
                // A code absent from the file gives all three components as null together.
                return (null, null, null);
            }
            catch (Exception)
            {
                return (null, null, null);
            }
        }

        /// <summary>
        /// パラメータが読み込み済みかチェック
        /// </summary>
        /// <returns>パラメータが読み込み済みの場合true</returns>
        public static bool IsParametersLoaded()
        {
            return parametersLoaded;
        }

        /// <summary>
        /// パラメータを再読み込み（ファイル更新後などに使用）
        /// </summary>
        public static bool ReloadParameters()
        {
            // Clearing the flag forces LoadParameters to read both files again. If that fails, the
            // flag stays false and later lookups retry, while the arrays may still hold old or
            // partly replaced data.
            parametersLoaded = false;
            return LoadParameters();
        }
    }
}
