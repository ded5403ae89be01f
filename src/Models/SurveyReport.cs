/*
 * Plain data for a reference-point survey results report: SurveyReport holds the project,
 * equipment, reference point, precision summary and inspection fields plus one SurveyReportPoint
 * per surveyed point. Nothing here computes; the shown tests fill it through
 * SurveyReportGenerator.CreateSurveyReport and print it with ExportToText.
 */
using System;
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 基準点測量成果表データモデル
    /// </summary>
    public class SurveyReport
    {
        public string ProjectName { get; set; }
        public string SurveyArea { get; set; }
        public string SurveyPurpose { get; set; }
        public DateTime SurveyDate { get; set; }
        public string Contractor { get; set; }
        public string Surveyor { get; set; }
        public string GnssReceiver { get; set; }
        public string ReceiverSerialNo { get; set; }
        public string Antenna { get; set; }
        public string AntennaSerialNo { get; set; }
        public string ReferencePointName { get; set; }
        public string ReferencePointType { get; set; }
        public double ReferencePointLat { get; set; }
        public double ReferencePointLon { get; set; }
        public double ReferencePointHeight { get; set; }
        public double AverageHorizontalPrecision { get; set; }
        public double AverageVerticalPrecision { get; set; }
        public double MaxHorizontalPrecision { get; set; }
        public double MaxVerticalPrecision { get; set; }
        /// <summary>
        /// Nullable so a report can carry no inspection date; SurveyDate and ObservationDate are
        /// not nullable and read DateTime.MinValue if never set.
        /// </summary>
        public DateTime? InspectionDate { get; set; }
        public string Inspector { get; set; }
        public string InspectionResult { get; set; }
        public string Notes { get; set; }
        public string WeatherConditions { get; set; }
        public int SessionCount { get; set; }
        /// <summary>
        /// These four descriptive texts have defaults, so a report built without setting them still
        /// names a method, a standard, a class and a datum.
        /// </summary>
        public string SurveyMethod { get; set; } = "GNSS測量（RTK-GNSS法）";
        public string WorkStandard { get; set; } = "作業規程の準則（平成20年3月31日国土交通省告示第413号）";
        public string AccuracyClass { get; set; } = "3級基準点測量";
        public string GeodeticDatum { get; set; } = "世界測地系（測地成果2024）";
        /// <summary>
        /// Starts as an empty list so points can be added without creating one.
        /// </summary>
        public List<SurveyReportPoint> Points { get; set; } = new List<SurveyReportPoint>();
    }

    /// <summary>
    /// 基準点測量成果表の個別点データ
    /// </summary>
    public class SurveyReportPoint
    {
        public string PointNo { get; set; }
        public string PointName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double EllipsoidHeight { get; set; }
        /// <summary>
        /// Zone number, plane X and Y, geoid height and elevation are nullable so a point can carry
        /// none of them; the shown tests expect zone 9 for a point in Tokyo.
        /// </summary>
        public int? CoordinateSystemNo { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? GeoidHeight { get; set; }
        public double? Elevation { get; set; }
        public double HorizontalPrecision { get; set; }
        public double VerticalPrecision { get; set; }
        public int SessionCount { get; set; }
        public double FixRate { get; set; }
        public double StdDevLat { get; set; }
        public double StdDevLon { get; set; }
        public double StdDevHeight { get; set; }
        public double ConfidenceIntervalLat { get; set; }
        public double ConfidenceIntervalLon { get; set; }
        public double ConfidenceIntervalHeight { get; set; }
        public string QualityGrade { get; set; }
        public bool IsAccepted { get; set; }
        public DateTime ObservationDate { get; set; }
        public TimeSpan ObservationDuration { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// Defaults to a fixed geoid model name even when GeoidHeight is null.
        /// </summary>
        public string GeoidModel { get; set; } = "日本のジオイド2011（Ver.2.1）";
    }
}
