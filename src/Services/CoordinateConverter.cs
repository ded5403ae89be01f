/*
 * Converts GRS80 latitude and longitude into northing X and easting Y for one of nineteen numbered
 * zones, each with its own origin and a shared 0.9999 scale factor. ConvertToPlaneRectangular gets
 * the origin from GetZoneOrigin and rejects zone numbers it does not know. EstimateZoneNumber
 * suggests a zone from rough latitude and longitude bands, and GetZoneName turns a number into a
 * label. Two further helpers give a clamped linear geoid-height guess and subtract a geoid height
 * from an ellipsoidal height. Only constants are shared, so the methods can be called in any
 * order.
 */
using System;

namespace BaselineSolver.Services
{
/// <summary>
/// 座標変換サービスクラス
/// </summary>
public static class CoordinateConverter
{
    // GRS80楕円体パラメータ
    private const double A = 6378137.0;           // 長半径 (m)
    private const double F = 1.0 / 298.257222101; // 扁平率
    
    // 平面直角座標系の縮尺係数
    private const double M0 = 0.9999;

    /// <summary>
    /// 経緯度座標を平面直角座標（X, Y）に変換します
    /// </summary>
    /// <param name="latitude">緯度（度）</param>
    /// <param name="longitude">経度（度）</param>
    /// <param name="zoneNumber">座標系番号（1-19）</param>
    /// <returns>平面直角座標（X座標（北向き）, Y座標（東向き）） (m)</returns>
    public static (double X, double Y) ConvertToPlaneRectangular(double latitude, double longitude, int zoneNumber)
    {
        // 座標系原点の取得
        var origin = GetZoneOrigin(zoneNumber);
        // Any zone outside 1–19 makes GetZoneOrigin return null, so the conversion fails with
        // ArgumentException instead of falling back to a default origin.
        if (origin == null)
        {
            throw new ArgumentException($"無効な座標系番号: {zoneNumber}");
        }

        // 座標値をラジアンに変換
        var lat0 = origin.Value.Latitude * Math.PI / 180.0;
        var lon0 = origin.Value.Longitude * Math.PI / 180.0;
        var lat = latitude * Math.PI / 180.0;
        var lon = longitude * Math.PI / 180.0;

        // 離心率の計算
        var e2 = 2 * F - F * F;
        // e2 is the first eccentricity squared and n the third flattening; both are derived from
        // the flattening F rather than stored.
        var n = F / (2 - F);

        // 子午線弧長の係数
        var a0 = 1 + n * n / 4 + n * n * n * n / 64;
        // The meridian-arc coefficients are series in powers of n, and terms beyond n^4 are
        // dropped.
        var a2 = -1.5 * (n - n * n * n / 8);
        var a4 = 15.0 / 16.0 * (n * n - n * n * n * n / 4);
        var a6 = -35.0 / 48.0 * n * n * n;
        var a8 = 315.0 / 512.0 * n * n * n * n;

        // 赤道からの子午線弧長（対象点・原点）
        var s = A / (1 + n) * (a0 * lat + a2 * Math.Sin(2 * lat) + a4 * Math.Sin(4 * lat) + a6 * Math.Sin(6 * lat) + a8 * Math.Sin(8 * lat));
        // Both arcs are measured from the equator. Only their difference s - s0 enters X, so X is
        // zero on the origin's parallel at the central meridian.
        var s0 = A / (1 + n) * (a0 * lat0 + a2 * Math.Sin(2 * lat0) + a4 * Math.Sin(4 * lat0) + a6 * Math.Sin(6 * lat0) + a8 * Math.Sin(8 * lat0));

        var t = Math.Tan(lat);
        var eta2 = e2 / (1 - e2) * Math.Cos(lat) * Math.Cos(lat);

        // 卯酉線曲率半径
        var N = A / Math.Sqrt(1 - e2 * Math.Sin(lat) * Math.Sin(lat));

        // 経度差
        var l = lon - lon0;

        // 座標変換
        var x = M0 * (
            s - s0 +
            N / 2 * Math.Sin(lat) * Math.Cos(lat) * l * l +
            N / 24 * Math.Sin(lat) * Math.Pow(Math.Cos(lat), 3) * (5 - t * t + 9 * eta2 + 4 * eta2 * eta2) * Math.Pow(l, 4)
        );

        // Y keeps only odd powers of l and X only even powers, so Y changes sign across the
        // central meridian and is zero on it. At the zone origin, lat equals lat0 and l is 0, so
        // both X and Y come out 0.
        var y = M0 * (
            N * Math.Cos(lat) * l +
            N / 6 * Math.Pow(Math.Cos(lat), 3) * (1 - t * t + eta2) * Math.Pow(l, 3)
        );

        // A negative Y means the point lies west of the zone's central meridian, because l = lon -
        // lon0 enters Y through odd powers.
        return (x, y);
    }

    /// <summary>
    /// ジオイド高を推定します
    /// </summary>
    /// <param name="latitude">緯度（度）</param>
    /// <param name="longitude">経度（度）</param>
    /// <returns>ジオイド高（m）</returns>
    public static double EstimateGeoidHeight(double latitude, double longitude)
    {
        // 簡易的な日本付近のジオイド高モデル
        // 実際の実装では、より高精度なモデルを使用すべき
        
        // 日本付近の平均的なジオイド高を基準として、緯度経度に応じて調整
        double baseGeoidHeight = 38.0;
        
        // 緯度による補正（南に行くほど高く）
        baseGeoidHeight += (35.0 - latitude) * 0.35;
        
        // 経度による補正
        baseGeoidHeight += (longitude - 138.0) * 0.15;
        
        // 極端に大きすぎる・小さすぎる値を制限
        return Math.Max(28.0, Math.Min(45.0, baseGeoidHeight));
    }
    
    /// <summary>
    /// 楕円体高から標高を計算します
    /// </summary>
    /// <param name="ellipsoidHeight">楕円体高（m）</param>
    /// <param name="geoidHeight">ジオイド高（m）</param>
    /// <returns>標高（m）</returns>
    public static double ConvertToElevation(double ellipsoidHeight, double geoidHeight)
    {
        // Neither input is checked. For example, 100.0 m ellipsoidal height with a 38.0 m geoid
        // height gives 62.0 m.
        return ellipsoidHeight - geoidHeight;
    }

    /// <summary>
    /// 座標から適切な平面直角座標系番号を推定します
    /// </summary>
    public static int EstimateZoneNumber(double latitude, double longitude)
    {
        // 簡易判定（実際の実装ではより精密な判定が必要）
        if (latitude < 28)
        {
            // Checks run from west to east and the first bound not reached wins. For example,
            // 127.0°E south of 28°N returns 15.
            if (longitude < 126) return 16;         // ⅩⅥ系
            if (longitude < 128.3) return 15;       // ⅩⅤ系
            if (longitude < 130.3) return 1;        // Ⅰ系（奄美群島）
            if (longitude < 134) return 17;         // ⅩⅦ系
            if (longitude < 140.5) return 18;       // ⅩⅧ系
            if (longitude < 143) return 14;         // ⅩⅣ系
            return 19; // ⅩⅨ系
        }

        if (latitude < 30)
        {
            if (longitude > 150) return 19;         // ⅩⅨ系
            if (longitude > 140) return 9;          // Ⅸ系（伊豆諸島）
            return 1; // Ⅰ系（奄美群島・トカラ列島）
        }

        // From 30°N northward the zone depends mainly on longitude. West of 132°E the split is at
        // 130.5°E, so 33.5°N, 131.0°E gives 2.
        if (longitude < 132)
        {
            if (longitude < 130.5) return 1;        // Ⅰ系
            return 2; // Ⅱ系
        }

        if (longitude < 135)
        {
            // The southern cut-off moves with longitude: it is 34.1°N west of 133°E and 34.4°N
            // from 133°E to 135°E. For example, 34.2°N, 132.5°E gives 3, while 34.2°N, 134.0°E
            // gives 4.
            if (latitude < (longitude < 133 ? 34.1 : 34.4)) return 4;   // Ⅳ系
            if (longitude < 133) return 3;          // Ⅲ系
            return 5; // Ⅴ系
        }

        // East of 135°E, longitude bands decide 6, 7 and 8; for example, 35.0°N, 135.5°E gives 6.
        if (longitude < 137) return 6;              // Ⅵ系
        if (longitude < 138.5) return 7;            // Ⅶ系
        if (longitude < 139.5) return 8;            // Ⅷ系
        // From 139.5°E eastward, points south of 37.9°N are zone 9 and points south of 41.6°N
        // (Tohoku) zone 10. Only points at 41.6°N or higher fall through to the Hokkaido zones 11–13.
        if (latitude < 37.9) return 9;              // Ⅸ系
        if (latitude < 41.6) return 10;             // Ⅹ系
        // Here 43.0°N, 141.0°E gives 11, and anything from 143.5°E eastward falls through to 13.
        if (longitude < 141.5) return 11;           // ⅩⅠ系
        if (longitude < 143.5) return 12;           // ⅩⅡ系

        return 13; // ⅩⅢ系
    }

    /// <summary>
    /// 座標系番号から座標系名を取得します
    /// </summary>
    public static string GetZoneName(int zoneNumber)
    {
        // Numbers outside 1–19 do not fail here; they yield the number followed by 系, unlike
        // GetZoneOrigin, which returns null.
        return zoneNumber switch
        {
            1 => "Ⅰ系（長崎県）",
            2 => "Ⅱ系（福岡・大分・佐賀・熊本・宮崎・鹿児島）",
            3 => "Ⅲ系（山口・島根・広島）",
            4 => "Ⅳ系（香川・愛媛・徳島・高知）",
            5 => "Ⅴ系（兵庫・岡山・鳥取）",
            6 => "Ⅵ系（京都・大阪・福井・滋賀・三重・奈良・和歌山）",
            7 => "Ⅶ系（石川・富山・岐阜・愛知）",
            8 => "Ⅷ系（新潟・長野・山梨・静岡）",
            9 => "Ⅸ系（東京・福島・栃木・茨城・埼玉・千葉・群馬・神奈川）",
            10 => "Ⅹ系（青森・秋田・山形・岩手・宮城）",
            11 => "ⅩⅠ系（北海道 道南）",
            12 => "ⅩⅡ系（北海道 道央・道北）",
            13 => "ⅩⅢ系（北海道 道東）",
            14 => "ⅩⅣ系（小笠原諸島）",
            15 => "ⅩⅤ系（沖縄本島）",
            16 => "ⅩⅥ系（石垣島・西表島）",
            17 => "ⅩⅦ系（大東島）",
            18 => "ⅩⅧ系（沖ノ鳥島）",
            19 => "ⅩⅨ系（南鳥島）",
            _ => $"{zoneNumber}系"
        };
    }

    /// <summary>
    /// 座標系番号から原点座標を取得
    /// </summary>
    private static (double Latitude, double Longitude)? GetZoneOrigin(int zoneNumber)
    {
        // Origins are decimal degrees whose fractional parts stand for whole minutes; for example,
        // 132.1666… is 132°10′. A null result is what makes ConvertToPlaneRectangular throw.
        return zoneNumber switch
        {
            1 => (33.0, 129.5),
            2 => (33.0, 131.0),
            3 => (36.0, 132.16666666666666),
            4 => (33.0, 133.5),
            5 => (36.0, 134.33333333333334),
            6 => (36.0, 136.0),
            7 => (36.0, 137.16666666666666),
            8 => (36.0, 138.5),
            9 => (36.0, 139.83333333333334),
            10 => (40.0, 140.83333333333334),
            11 => (44.0, 140.25),
            12 => (44.0, 142.25),
            13 => (44.0, 144.25),
            14 => (26.0, 142.0),
            15 => (26.0, 127.5),
            16 => (26.0, 124.0),
            17 => (26.0, 131.0),
            18 => (20.0, 136.0),
            19 => (26.0, 154.0),
            _ => null
        };
    }

}
}
