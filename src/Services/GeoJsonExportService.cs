/*
 * Turns averaged multi-point survey results into a GeoJSON FeatureCollection and into standalone
 * Leaflet map pages over GSI tiles. GenerateGeoJson builds one Point feature per averaged point,
 * with geoid-based elevation, precision and quality fields, and an HTML popup string built by
 * GeneratePopupHtml. The map pages can receive that JSON text in two ways: inlined into the page,
 * or fetched at runtime from a file beside it by name. SaveGeoJsonWithHtml chains the steps,
 * writing the GeoJSON file first and then a page that fetches it. The class holds no state; every
 * output is built from the arguments and the clock.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// Stateless helper; the three grade switches below must stay consistent with the hard-coded
    /// legend colours and labels in both HTML templates.
    /// </summary>
    public static class GeoJsonExportService
    {
        /// <summary>
        /// GeoJSONを生成
        /// </summary>
        public static string GenerateGeoJson(MultiPointAverageResult averageResult, string projectName = "RTK/VRS観測結果")
        {
            // Declared as object so that features of an anonymous type can be collected;
            // System.Text.Json serializes object-typed elements using their runtime type, so every
            // property is still written.
            var features = new List<object>();

            // Features come out in point-name order using the default string comparer, so the
            // output does not depend on the order of the input list.
            foreach (var point in averageResult.Points.OrderBy(p => p.PointName))
            {
                // The geoid height is nullable, so elevation is set only when it has a value. It
                // is the ellipsoidal height minus the geoid height: for example, 50.000 m - 36.500
                // m gives 13.500 m. When there is no geoid height, both properties serialize as
                // JSON null.
                var geoidHeight = GeoidCorrection.CalculateGeoidHeight(point.MeanLat, point.MeanLon);
                double? elevation = geoidHeight.HasValue ? point.MeanHeight - geoidHeight.Value : null;

                // Colour and symbol are taken from the same grade as quality_grade, so a point's
                // marker, label and popup always agree.
                var markerColor = GetMarkerColor(point.QualityGrade);
                var markerSymbol = GetMarkerSymbol(point.QualityGrade);

                // Anonymous property names become the JSON keys exactly as written, because no
                // naming policy is set. GeoJSON positions are longitude first, and Leaflet's
                // L.geoJSON flips them into latlng when it reads them.
                var feature = new
                {
                    type = "Feature",
                    geometry = new
                    {
                        type = "Point",
                        coordinates = new double[] { point.MeanLon, point.MeanLat }  // [経度, 緯度]
                    },
                    properties = new
                    {
                        name = point.PointName,
                        description = $"観測点: {point.PointName}",
                        // 座標
                        lat = point.MeanLat,
                        lon = point.MeanLon,
                        height = point.MeanHeight,
                        geoid_height = geoidHeight,
                        elevation = elevation,
                        // 精度
                        horizontal_precision_mm = point.HorizontalPrecision,
                        vertical_precision_mm = point.VerticalPrecision,
                        std_dev_lat_mm = point.StdDevLat,
                        std_dev_lon_mm = point.StdDevLon,
                        std_dev_height_mm = point.StdDevHeight,
                        // 品質
                        quality_grade = GetQualityGradeString(point.QualityGrade),
                        quality_grade_num = (int)point.QualityGrade,
                        session_count = point.TotalSessionCount,
                        // 視覚表現
                        marker_color = markerColor,
                        marker_symbol = markerSymbol,
                        marker_size = "medium",
                        // ポップアップ表示用
                        _html = GeneratePopupHtml(point, geoidHeight, elevation)
                    }
                };

                // Each feature carries its own popup HTML string, so a map can show the popup from
                // the GeoJSON alone, with no other data.
                features.Add(feature);
            }

            // The crs member names EPSG:4326 explicitly. The generate_time value uses the local
            // clock, not UTC.
            var geojson = new
            {
                type = "FeatureCollection",
                name = projectName,
                crs = new
                {
                    type = "name",
                    properties = new { name = "urn:ogc:def:crs:EPSG::4326" }
                },
                properties = new
                {
                    project_name = projectName,
                    result_type = "RTK/VRS平均計算結果",
                    generate_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    coordinate_system = "WGS84 (EPSG:4326)",
                    total_points = averageResult.TotalPoints,
                    avg_horizontal_precision_mm = averageResult.AverageHorizontalPrecision,
                    avg_vertical_precision_mm = averageResult.AverageVerticalPrecision
                },
                features = features
            };

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            // Returns indented JSON text; nothing is written to disk here.
            return JsonSerializer.Serialize(geojson, options);
        }

        /// <summary>
        /// ポップアップHTML生成（GeoJSONのプロパティに含める）
        /// </summary>
        private static string GeneratePopupHtml(AverageResult point, double? geoidHeight, double? elevation)
        {
            // Builds a small inline-styled table that Leaflet shows as the feature popup. Only the
            // point name is HTML-encoded; every other value is a number or a fixed label.
            var sb = new StringBuilder();
            sb.Append("<div style='font-family: sans-serif; min-width: 250px;'>");
            // The name is encoded because it is user data inserted into markup. For example, a
            // name of A<1> is shown as text and not read as a tag.
            sb.Append($"<h3 style='margin: 0 0 10px 0; color: #333;'>{WebUtility.HtmlEncode(point.PointName)}</h3>");
            sb.Append("<table style='width: 100%; border-collapse: collapse;'>");

            // 座標情報
            sb.Append("<tr style='background-color: #e3f2fd;'><td colspan='2' style='padding: 5px; font-weight: bold;'>座標情報</td></tr>");
            // Interpolation uses the current culture, so the decimal separator here follows the
            // machine's settings. This differs from the map centre, which is forced to the
            // invariant culture. F9 gives nine decimal places of degrees.
            sb.Append($"<tr><td style='padding: 3px;'>緯度</td><td style='padding: 3px;'>{point.MeanLat:F9}°</td></tr>");
            sb.Append($"<tr><td style='padding: 3px;'>経度</td><td style='padding: 3px;'>{point.MeanLon:F9}°</td></tr>");
            // Heights are shown to the millimetre (F3, in metres), while the precision values
            // below are already in millimetres and use F2.
            sb.Append($"<tr><td style='padding: 3px;'>楕円体高</td><td style='padding: 3px;'>{point.MeanHeight:F3} m</td></tr>");

            // The caller derives elevation from geoidHeight, so the two are both present or both
            // null; when they are null, the geoid and elevation rows are left out.
            if (geoidHeight.HasValue && elevation.HasValue)
            {
                sb.Append($"<tr><td style='padding: 3px;'>ジオイド高</td><td style='padding: 3px;'>{geoidHeight.Value:F3} m</td></tr>");
                sb.Append($"<tr><td style='padding: 3px;'><b>標高</b></td><td style='padding: 3px;'><b>{elevation.Value:F3} m</b></td></tr>");
            }

            // 精度情報
            sb.Append("<tr style='background-color: #fff3e0;'><td colspan='2' style='padding: 5px; font-weight: bold;'>精度</td></tr>");
            // The horizontal value is the same one that decides the grade colour bands shown in
            // the legend (5, 10 and 20 mm).
            sb.Append($"<tr><td style='padding: 3px;'>水平精度</td><td style='padding: 3px;'>{point.HorizontalPrecision:F2} mm</td></tr>");
            sb.Append($"<tr><td style='padding: 3px;'>垂直精度</td><td style='padding: 3px;'>{point.VerticalPrecision:F2} mm</td></tr>");

            // 品質情報
            sb.Append("<tr style='background-color: #e8f5e9;'><td colspan='2' style='padding: 5px; font-weight: bold;'>品質</td></tr>");
            // Uses the same label function as the quality_grade property, so the popup and the
            // JSON attribute show the same text.
            sb.Append($"<tr><td style='padding: 3px;'>品質等級</td><td style='padding: 3px;'><b>{GetQualityGradeString(point.QualityGrade)}</b></td></tr>");
            sb.Append($"<tr><td style='padding: 3px;'>セッション数</td><td style='padding: 3px;'>{point.TotalSessionCount}</td></tr>");

            sb.Append("</table>");
            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// マーカー色を取得
        /// </summary>
        private static string GetMarkerColor(QualityGrade grade)
        {
            // The hex values match the legend swatches in both HTML templates, and the pages use
            // them as the circle fill colour. Any grade not listed gets grey, which is also the
            // fallback the page script uses when marker_color is missing.
            return grade switch
            {
                QualityGrade.Excellent => "#00ff00",  // 緑（精度5mm以下）
                QualityGrade.Good => "#0000ff",       // 青（精度10mm以下）
                QualityGrade.Fair => "#ffff00",       // 黄（精度20mm以下）
                QualityGrade.Poor => "#ff0000",       // 赤（精度20mm超）
                _ => "#808080"
            };
        }

        /// <summary>
        /// マーカーシンボルを取得
        /// </summary>
        private static string GetMarkerSymbol(QualityGrade grade)
        {
            // Fair and Poor get a different symbol from the circle grades. Unlisted grades fall
            // back to circle.
            return grade switch
            {
                QualityGrade.Excellent => "circle",
                QualityGrade.Good => "circle",
                QualityGrade.Fair => "triangle",
                QualityGrade.Poor => "square",
                _ => "circle"
            };
        }

        /// <summary>
        /// 品質等級の文字列を取得
        /// </summary>
        private static string GetQualityGradeString(QualityGrade grade)
        {
            // Unlisted grades are labelled 不明, so a new enum value still produces a string and
            // does not throw.
            return grade switch
            {
                QualityGrade.Excellent => "優秀",
                QualityGrade.Good => "良好",
                QualityGrade.Fair => "許容",
                QualityGrade.Poor => "要再観測",
                _ => "不明"
            };
        }

        /// <summary>
        /// HTMLファイルを生成（データを直接埋め込み）
        /// </summary>
        public static string GenerateGsiMapHtmlWithEmbeddedJson(string geoJsonContent, MultiPointAverageResult averageResult, string projectName)
        {
            // The initial map centre is the plain mean of all point coordinates; for example,
            // latitudes 35.0 and 35.2 give 35.1. Enumerable.Average throws
            // InvalidOperationException when Points is empty, so at least one point is required.
            var centerLat = averageResult.Points.Average(p => p.MeanLat);
            var centerLon = averageResult.Points.Average(p => p.MeanLon);
            // The project name appears in the title and in the info panel, so it is HTML-encoded
            // once and reused in both places.
            var htmlProjectName = WebUtility.HtmlEncode(projectName);
            // The JSON is inserted as a JavaScript object literal inside a script element. An HTML
            // parser would end that element at any literal "</script>" in the popup HTML. Turning
            // every "</" into "<\/" prevents this, and JavaScript reads "\/" inside a string as
            // "/", so the data is unchanged.
            var embeddedJson = geoJsonContent.Replace("</", "<\\/");

            // In this verbatim interpolated string, {{ }} produce literal braces for the CSS, the
            // JavaScript and the {z}/{x}/{y} tile templates, and "" produces one quote. The page
            // first opens at zoom 16 on the mean centre. fitBounds then moves the view to cover
            // every point whenever the layer bounds are valid. Any error while building the layer
            // is caught and shown in an alert.
            return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>{htmlProjectName} - 地理院地図</title>
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <link rel=""stylesheet"" href=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.css"" />
    <script src=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.js""></script>
    <style>
        body {{
            margin: 0;
            padding: 0;
            font-family: sans-serif;
        }}
        #map {{
            width: 100vw;
            height: 100vh;
        }}
        .info-panel {{
            position: absolute;
            top: 10px;
            right: 10px;
            background: white;
            padding: 15px;
            border-radius: 5px;
            box-shadow: 0 2px 10px rgba(0,0,0,0.2);
            z-index: 1000;
            max-width: 300px;
        }}
        .legend {{
            position: absolute;
            bottom: 30px;
            right: 10px;
            background: white;
            padding: 10px;
            border-radius: 5px;
            box-shadow: 0 2px 10px rgba(0,0,0,0.2);
            z-index: 1000;
        }}
        .legend-item {{
            margin: 5px 0;
            display: flex;
            align-items: center;
        }}
        .legend-color {{
            width: 20px;
            height: 20px;
            margin-right: 10px;
            border-radius: 50%;
            border: 1px solid #333;
        }}
    </style>
</head>
<body>
    <div id=""map""></div>
    
    <div class=""info-panel"">
        <h3 style=""margin: 0 0 10px 0;"">{htmlProjectName}</h3>
        <p style=""margin: 5px 0;"">観測点数: {averageResult.TotalPoints}</p>
        <p style=""margin: 5px 0;"">平均水平精度: {averageResult.AverageHorizontalPrecision:F2} mm</p>
    </div>
    
    <div class=""legend"">
        <div style=""font-weight: bold; margin-bottom: 5px;"">品質等級</div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #00ff00;""></div>
            <span>優秀 (≤5mm)</span>
        </div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #0000ff;""></div>
            <span>良好 (≤10mm)</span>
        </div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #ffff00;""></div>
            <span>許容 (≤20mm)</span>
        </div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #ff0000;""></div>
            <span>要再観測 (>20mm)</span>
        </div>
    </div>

    <script>
        // ★★★ GeoJSONデータを直接埋め込み ★★★
        const geojsonData = {embeddedJson};

        // 地理院地図のタイルレイヤー
        var gsiStdMap = L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/std/{{z}}/{{x}}/{{y}}.png', {{
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"">地理院タイル</a>',
            maxZoom: 18
        }});

        var gsiPhotoMap = L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/seamlessphoto/{{z}}/{{x}}/{{y}}.jpg', {{
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"">地理院タイル（写真）</a>',
            maxZoom: 18
        }});

        // 地図を初期化
        var map = L.map('map', {{
            center: [{centerLat.ToString(CultureInfo.InvariantCulture)}, {centerLon.ToString(CultureInfo.InvariantCulture)}],
            zoom: 16,
            layers: [gsiStdMap]
        }});

        // レイヤー切替
        var baseMaps = {{
            ""地理院地図（標準）"": gsiStdMap,
            ""地理院地図（写真）"": gsiPhotoMap
        }};

        L.control.layers(baseMaps).addTo(map);

        // ★★★ 埋め込んだGeoJSONデータを直接使用（fetchなし）★★★
        try {{
            var geojsonLayer = L.geoJSON(geojsonData, {{
                pointToLayer: function(feature, latlng) {{
                    var color = feature.properties.marker_color || '#808080';
                    return L.circleMarker(latlng, {{
                        radius: 8,
                        fillColor: color,
                        color: '#000',
                        weight: 1,
                        opacity: 1,
                        fillOpacity: 0.8
                    }});
                }},
                onEachFeature: function(feature, layer) {{
                    if (feature.properties && feature.properties._html) {{
                        layer.bindPopup(feature.properties._html);
                    }}
                    
                    // ラベル表示
                    if (feature.properties && feature.properties.name) {{
                        var label = document.createElement('span');
                        label.textContent = feature.properties.name;
                        layer.bindTooltip(label, {{
                            permanent: false,
                            direction: 'top',
                            offset: [0, -10]
                        }});
                    }}
                }}
            }});
            
            geojsonLayer.addTo(map);
            
            // 全点が見えるように調整
            if (geojsonLayer.getBounds().isValid()) {{
                map.fitBounds(geojsonLayer.getBounds(), {{padding: [50, 50]}});
            }}

            console.log('GeoJSONデータ読み込み成功');
            console.log('観測点数:', geojsonData.features.length);
        }} catch (error) {{
            console.error('GeoJSONデータの処理エラー:', error);
            alert('地図データの読み込みに失敗しました。\nエラー: ' + error.message);
        }}

        // スケールバーを追加
        L.control.scale({{imperial: false, position: 'bottomleft'}}).addTo(map);
    </script>
</body>
</html>";
        }

        /// <summary>
        /// HTMLファイルを生成（GeoJSONを外部ファイルから読み込み）
        /// </summary>
        public static string GenerateGsiMapHtml(string geoJsonFilePath, MultiPointAverageResult averageResult, string projectName)
        {
            // Only the file name is kept, so the page fetches it by a URL relative to its own
            // location, and the GeoJSON must sit in the same folder. JavaScriptEncoder escapes the
            // name so it can go inside the single-quoted script strings below.
            var geoJsonFileName = JavaScriptEncoder.Default.Encode(Path.GetFileName(geoJsonFilePath));
            // Same mean-centre calculation and empty-list precondition as the embedded variant.
            var centerLat = averageResult.Points.Average(p => p.MeanLat);
            var centerLon = averageResult.Points.Average(p => p.MeanLon);
            var htmlProjectName = WebUtility.HtmlEncode(projectName);

            // Same page as the embedded variant, except the data arrives through an asynchronous
            // fetch. The scale control is added before the data loads. A non-OK response is turned
            // into an error, so a missing file reaches the same catch and alert as a parse
            // failure. Browsers may block fetch for pages opened from the local file system.
            return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>{htmlProjectName} - 地理院地図</title>
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <link rel=""stylesheet"" href=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.css"" />
    <script src=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.js""></script>
    <style>
        body {{
            margin: 0;
            padding: 0;
            font-family: sans-serif;
        }}
        #map {{
            width: 100vw;
            height: 100vh;
        }}
        .info-panel {{
            position: absolute;
            top: 10px;
            right: 10px;
            background: white;
            padding: 15px;
            border-radius: 5px;
            box-shadow: 0 2px 10px rgba(0,0,0,0.2);
            z-index: 1000;
            max-width: 300px;
        }}
        .legend {{
            position: absolute;
            bottom: 30px;
            right: 10px;
            background: white;
            padding: 10px;
            border-radius: 5px;
            box-shadow: 0 2px 10px rgba(0,0,0,0.2);
            z-index: 1000;
        }}
        .legend-item {{
            margin: 5px 0;
            display: flex;
            align-items: center;
        }}
        .legend-color {{
            width: 20px;
            height: 20px;
            margin-right: 10px;
            border-radius: 50%;
            border: 1px solid #333;
        }}
    </style>
</head>
<body>
    <div id=""map""></div>
    
    <div class=""info-panel"">
        <h3 style=""margin: 0 0 10px 0;"">{htmlProjectName}</h3>
        <p style=""margin: 5px 0;"">観測点数: {averageResult.TotalPoints}</p>
        <p style=""margin: 5px 0;"">平均水平精度: {averageResult.AverageHorizontalPrecision:F2} mm</p>
        <p style=""margin: 5px 0; font-size: 0.9em; color: #666;"">
            ※GeoJSONファイルをドラッグ＆ドロップで読み込み可能
        </p>
    </div>
    
    <div class=""legend"">
        <div style=""font-weight: bold; margin-bottom: 5px;"">品質等級</div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #00ff00;""></div>
            <span>優秀 (≤5mm)</span>
        </div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #0000ff;""></div>
            <span>良好 (≤10mm)</span>
        </div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #ffff00;""></div>
            <span>許容 (≤20mm)</span>
        </div>
        <div class=""legend-item"">
            <div class=""legend-color"" style=""background-color: #ff0000;""></div>
            <span>要再観測 (>20mm)</span>
        </div>
    </div>

    <script>
        // 地理院地図のタイルレイヤー
        var gsiStdMap = L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/std/{{z}}/{{x}}/{{y}}.png', {{
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"">地理院タイル</a>',
            maxZoom: 18
        }});

        var gsiPhotoMap = L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/seamlessphoto/{{z}}/{{x}}/{{y}}.jpg', {{
            attribution: '<a href=""https://maps.gsi.go.jp/development/ichiran.html"">地理院タイル（写真）</a>',
            maxZoom: 18
        }});

        // 地図を初期化
        var map = L.map('map', {{
            center: [{centerLat.ToString(CultureInfo.InvariantCulture)}, {centerLon.ToString(CultureInfo.InvariantCulture)}],
            zoom: 16,
            layers: [gsiStdMap]
        }});

        // レイヤー切替
        var baseMaps = {{
            ""地理院地図（標準）"": gsiStdMap,
            ""地理院地図（写真）"": gsiPhotoMap
        }};

        L.control.layers(baseMaps).addTo(map);

        // 相対パスでGeoJSONを読み込み
        fetch('{geoJsonFileName}')
            .then(response => {{
                if (!response.ok) {{
                    throw new Error('GeoJSONファイルが見つかりません: {geoJsonFileName}');
                }}
                return response.json();
            }})
            .then(data => {{
                var geojsonLayer = L.geoJSON(data, {{
                    pointToLayer: function(feature, latlng) {{
                        var color = feature.properties.marker_color || '#808080';
                        return L.circleMarker(latlng, {{
                            radius: 8,
                            fillColor: color,
                            color: '#000',
                            weight: 1,
                            opacity: 1,
                            fillOpacity: 0.8
                        }});
                    }},
                    onEachFeature: function(feature, layer) {{
                        if (feature.properties && feature.properties._html) {{
                            layer.bindPopup(feature.properties._html);
                        }}
                        
                        // ラベル表示
                        if (feature.properties && feature.properties.name) {{
                            var label = document.createElement('span');
                            label.textContent = feature.properties.name;
                            layer.bindTooltip(label, {{
                                permanent: false,
                                direction: 'top',
                                offset: [0, -10]
                            }});
                        }}
                    }}
                }});
                
                geojsonLayer.addTo(map);
                
                // 全点が見えるように調整
                if (geojsonLayer.getBounds().isValid()) {{
                    map.fitBounds(geojsonLayer.getBounds(), {{padding: [50, 50]}});
                }}
            }})
            .catch(error => {{
                console.error('GeoJSON読み込みエラー:', error);
                alert('GeoJSONファイルの読み込みに失敗しました。\n\n' +
                      'エラー: ' + error.message + '\n\n' +
                      '以下を確認してください：\n' +
                      '1. GeoJSONファイル「{geoJsonFileName}」が同じフォルダにあるか\n' +
                      '2. ファイル名が正しいか\n' +
                      '3. インターネット接続があるか');
            }});

        // スケールバーを追加
        L.control.scale({{imperial: false, position: 'bottomleft'}}).addTo(map);
    </script>
</body>
</html>";
        }

        /// <summary>
        /// GeoJSONファイルとHTMLファイルを両方保存
        /// </summary>
        public static void SaveGeoJsonWithHtml(MultiPointAverageResult averageResult, string outputDirectory, string projectName = "RTK_VRS観測結果")
        {
            // The timestamp has one-second resolution, so two saves with the same project name in
            // the same second produce the same paths. File.WriteAllText then replaces the earlier
            // files.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // This default project name is passed to GenerateGeoJson as the collection name, so
            // that method's own default is never used from here.
            var baseFileName = $"{projectName}_{timestamp}";

            // 出力ファイルパス
            var geoJsonPath = Path.Combine(outputDirectory, $"{baseFileName}.geojson");
            // Both files go into the same directory and share a base name, which is what lets the
            // relative fetch in the generated page find the GeoJSON.
            var htmlPath = Path.Combine(outputDirectory, $"{baseFileName}_map.html");

            // GeoJSON生成
            var geoJson = GenerateGeoJson(averageResult, projectName);

            // After parsing, "<\/script>" inside a JSON string reads back as "</script>", so this
            // leaves the parsed data unchanged while keeping the raw text free of a literal
            // closing script tag.
            geoJson = geoJson.Replace("</script>", "<\\/script>");
            // Encoding.UTF8 writes a byte-order mark before the UTF-8 text. Japanese names and
            // labels are stored as plain characters, because the serializer was set to the relaxed
            // encoder.
            File.WriteAllText(geoJsonPath, geoJson, Encoding.UTF8);

            // HTMLマップ生成（ファイルから読み込む形式）
            var htmlContent = GenerateGsiMapHtml(geoJsonPath, averageResult, projectName);

            // The HTML is written after the GeoJSON, so if the first write throws, no page is left
            // behind that points at a missing file.
            File.WriteAllText(htmlPath, htmlContent, Encoding.UTF8);
        }
    }
}
