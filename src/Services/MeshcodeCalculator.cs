using System;

namespace BaselineSolver.Services
{
    /// <summary>
    /// メッシュコード計算サービス
    /// </summary>
    public static class MeshcodeCalculator
    {
        /// <summary>
        /// 緯度・経度から3次メッシュコード（8桁10進）を計算
        /// </summary>
        /// <param name="latitude">緯度（度単位）</param>
        /// <param name="longitude">経度（度単位）</param>
        /// <returns>3次メッシュコード（8桁10進形式）</returns>
        public static string CalculateMeshcode(double latitude, double longitude)
        {
            // 1次メッシュの緯度・経度を計算
            double alat = FloorAtEdge(latitude * 60.0 / 40.0);
            // A first-level cell spans 40′ of latitude; alatrem holds the remaining minutes within
            // it. For 35.7°: 35.7*1.5 = 53.55, alat = 53, rem = 22′.
            double alatrem = (latitude * 60.0 / 40.0 - alat) * 40.0;
            // The first-level longitude code is the integer degrees minus 100, e.g. 139.7° gives
            // 39 with 0.7° left over.
            double alon = FloorAtEdge(longitude - 100.0);
            double alonrem = longitude - alon - 100.0;

            // 2次メッシュの緯度・経度を計算
            double blat = FloorAtEdge(alatrem / 5.0);
            // Second-level cells are 5′ × 7.5′, giving digits 0–7. In the example, 22′/5 gives 4
            // with 2′ left; 42′/7.5 gives 5 with 4.5′ left.
            double blatrem = (alatrem / 5.0 - blat) * 5.0;
            double blon = FloorAtEdge(alonrem * 60.0 / 7.5);
            double blonrem = (alonrem * 60.0 / 7.5 - blon) * 7.5;

            // 3次メッシュ（1km）の緯度・経度を計算
            double clat = FloorAtEdge(blatrem * 60.0 / 30.0);
            // Third-level cells are 30″ × 45″. Digits concatenate without padding, so the code has
            // 8 digits only when alat and alon are two-digit values.
            double clon = FloorAtEdge(blonrem * 60.0 / 45.0);

            // メッシュコードを10進数として結合（8桁）
            return ((int)alat).ToString() +
                   ((int)alon).ToString() +
                   ((int)blat).ToString() +
                   ((int)blon).ToString() +
                   ((int)clat).ToString() +
                   ((int)clon).ToString();
        }

        /// <summary>
        /// Floors a cell index, taking a value a rounding error below a cell edge as on the edge,
        /// so an exact grid node gets the code of the cell it starts.
        /// </summary>
        private static double FloorAtEdge(double value) => Math.Floor(value + 1e-9);

        /// <summary>
        /// ジオイドモデルの緯度・経度秒から3次メッシュコード（8桁10進）を計算
        /// 注意：入力が秒単位の場合に使用
        /// </summary>
        /// <param name="latitudeSeconds">緯度（秒単位）</param>
        /// <param name="longitudeSeconds">経度（秒単位）</param>
        /// <returns>3次メッシュコード（8桁10進形式）</returns>
        public static string CalculateGeoidMeshcode(double latitudeSeconds, double longitudeSeconds)
        {
            // 秒を度に変換
            double latitude = latitudeSeconds / 3600.0;
            double longitude = longitudeSeconds / 3600.0;

            // For example, 128520″ divided by 3600 gives 35.7°.
            return CalculateMeshcode(latitude, longitude);
        }
    }
}
