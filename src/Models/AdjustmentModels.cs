/*
 * Builds and checks the per-point constraint set for a network adjustment. A factory walks every
 * point of a NetworkGraph and copies its Cartesian and geodetic coordinates into a
 * CoordinateConstraint. It marks the chosen points Fixed on all three axes and the rest Free, and
 * AddFixedPoint and AddKnownPoint can then retag single points. Each of these paths ends by
 * calling UpdateStatistics, so the counts match the list. CalculateDegreesOfFreedom and Validate
 * read those cached counts rather than the list itself, and Validate reports problems through a
 * ValidationResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 座標拘束条件
    /// </summary>
    public class CoordinateConstraint
    {
        /// <summary>
        /// Matches SurveyPoint.Id; AddFixedPoint and AddKnownPoint look a constraint up by this
        /// value with FirstOrDefault, so if two constraints share an id only the first one is
        /// changed.
        /// </summary>
        public int PointId { get; set; }
        public string PointName { get; set; }
        public ConstraintType Type { get; set; }
        
        // 固定座標値
        public double? FixedX { get; set; }
        public double? FixedY { get; set; }
        public double? FixedZ { get; set; }
        
        // 固定座標値（測地座標）
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public double? Height { get; set; }
        
        // 固定点の精度
        public double? SigmaX { get; set; }
        /// <summary>
        /// Only AddKnownPoint sets these; the two factories leave them null.
        /// </summary>
        public double? SigmaY { get; set; }
        public double? SigmaZ { get; set; }

        /// <summary>
        /// 軸ごとの拘束フラグ
        /// </summary>
        public bool ConstrainX { get; set; }
        public bool ConstrainY { get; set; }
        public bool ConstrainZ { get; set; }

        /// <summary>
        /// 点が完全に固定されているか
        /// </summary>
        public bool IsFullyConstrained => ConstrainX && ConstrainY && ConstrainZ;

        /// <summary>
        /// 点が部分的に固定されているか
        /// </summary>
        public bool IsPartiallyConstrained => ConstrainX || ConstrainY || ConstrainZ;
    }

    /// <summary>
    /// 調整計算の拘束条件設定
    /// </summary>
    public class AdjustmentConstraints
    {
        /// <summary>
        /// When built by a factory the entries follow the order of graph.Points, one per point.
        /// </summary>
        public List<CoordinateConstraint> Constraints { get; set; } = new List<CoordinateConstraint>();
        
        // 調整モード
        public AdjustmentMode Mode { get; set; }
        
        // オプションパラメータ
        public bool EstimateScale { get; set; } = false;
        public bool EstimateRotation { get; set; } = false;
        public bool EstimateDeflection { get; set; } = false;
        
        // 統計情報
        public int TotalPoints { get; set; }
        public int FixedPoints { get; set; }
        public int FreePoints { get; set; }
        public int PartiallyConstrainedPoints { get; set; }
        public int Redundancy { get; set; }

        /// <summary>
        /// 基線解析結果から制約条件を生成（１点固定）
        /// </summary>
        public static AdjustmentConstraints FromNetworkGraph(NetworkGraph graph, int fixedPointId, AdjustmentMode mode = AdjustmentMode.OnePointFixed)
        {
            // If fixedPointId matches no point, every constraint ends up Free, FixedPoints is 0
            // and Validate later reports an error.
            var constraints = new AdjustmentConstraints
            {
                Mode = mode,
                EstimateScale = false,
                EstimateRotation = false,
                EstimateDeflection = false
            };

            foreach (var point in graph.Points)
            {
                var constraint = new CoordinateConstraint
                {
                    PointId = point.Id,
                    PointName = point.Name,
                    FixedX = point.X,
                    FixedY = point.Y,
                    FixedZ = point.Z,
                    Lat = point.Lat,
                    Lon = point.Lon,
                    Height = point.Height
                };

                // Every point whose Id equals fixedPointId is fixed, so duplicate ids in the graph
                // give more than one fixed point.
                if (point.Id == fixedPointId)
                {
                    constraint.Type = ConstraintType.Fixed;
                    constraint.ConstrainX = true;
                    constraint.ConstrainY = true;
                    constraint.ConstrainZ = true;
                }
                else
                {
                    constraint.Type = ConstraintType.Free;
                    constraint.ConstrainX = false;
                    constraint.ConstrainY = false;
                    constraint.ConstrainZ = false;
                }

                constraints.Constraints.Add(constraint);
            }

            constraints.UpdateStatistics();
            return constraints;
        }

        /// <summary>
        /// 基線解析結果から制約条件を生成（複数点固定）
        /// </summary>
        public static AdjustmentConstraints FromMultipleFixedPoints(NetworkGraph graph, List<int> fixedPointIds)
        {
            var constraints = new AdjustmentConstraints
            {
                Mode = AdjustmentMode.MultiPointFixed,
                EstimateScale = false,
                EstimateRotation = false,
                EstimateDeflection = false
            };

            foreach (var point in graph.Points)
            {
                var constraint = new CoordinateConstraint
                {
                    PointId = point.Id,
                    PointName = point.Name,
                    FixedX = point.X,
                    FixedY = point.Y,
                    FixedZ = point.Z,
                    Lat = point.Lat,
                    Lon = point.Lon,
                    Height = point.Height
                };

                // Contains scans the list for each point, and repeated ids in fixedPointIds change
                // nothing; a null list throws here.
                if (fixedPointIds.Contains(point.Id))
                {
                    constraint.Type = ConstraintType.Fixed;
                    constraint.ConstrainX = true;
                    constraint.ConstrainY = true;
                    constraint.ConstrainZ = true;
                }
                else
                {
                    constraint.Type = ConstraintType.Free;
                    constraint.ConstrainX = false;
                    constraint.ConstrainY = false;
                    constraint.ConstrainZ = false;
                }

                constraints.Constraints.Add(constraint);
            }

            constraints.UpdateStatistics();
            return constraints;
        }

        /// <summary>
        /// 統計情報の更新
        /// </summary>
        public void UpdateStatistics()
        {
            // KnownPoint constraints count toward TotalPoints but toward neither FixedPoints nor
            // FreePoints; for example 5 points with one Fixed, one KnownPoint and three Free give
            // 5, 1 and 3.
            TotalPoints = Constraints.Count;
            FixedPoints = Constraints.Count(c => c.Type == ConstraintType.Fixed);
            FreePoints = Constraints.Count(c => c.Type == ConstraintType.Free);
            // The factories and Add methods here always set all three axis flags together, so only
            // direct edits of the flags make this count nonzero.
            PartiallyConstrainedPoints = Constraints.Count(c => c.IsPartiallyConstrained && !c.IsFullyConstrained);
        }

        /// <summary>
        /// 自由度の計算
        /// </summary>
        public int CalculateDegreesOfFreedom(int observationCount)
        {
            // 自由度 = 観測数 - 未知数（自由点の座標）
            int unknowns = FreePoints * 3; // 3次元座標
            
            // Uses the cached FreePoints, so run UpdateStatistics after direct edits; for example
            // 12 observations with 3 free points gives 12 - 9 = 3, and fewer observations than
            // unknowns gives a negative result.
            return observationCount - unknowns;
        }

        /// <summary>
        /// 固定座標の追加
        /// </summary>
        public void AddFixedPoint(int pointId, double x, double y, double z)
        {
            // An unknown pointId leaves every constraint unchanged and raises no error, and any
            // Sigma values set earlier by AddKnownPoint are kept.
            var constraint = Constraints.FirstOrDefault(c => c.PointId == pointId);
            if (constraint != null)
            {
                constraint.Type = ConstraintType.Fixed;
                constraint.FixedX = x;
                constraint.FixedY = y;
                constraint.FixedZ = z;
                constraint.ConstrainX = true;
                constraint.ConstrainY = true;
                constraint.ConstrainZ = true;
            }
            
            // Runs even when nothing changed, which keeps the counts current after any direct
            // edits to the list.
            UpdateStatistics();
        }

        /// <summary>
        /// 準拠点（精度つき既知点）の追加
        /// </summary>
        public void AddKnownPoint(int pointId, double x, double y, double z, 
            double sigmaX, double sigmaY, double sigmaZ)
        {
            var constraint = Constraints.FirstOrDefault(c => c.PointId == pointId);
            if (constraint != null)
            {
                // Retagging a Free point as KnownPoint lowers FreePoints, which cuts three
                // unknowns from CalculateDegreesOfFreedom without raising FixedPoints.
                constraint.Type = ConstraintType.KnownPoint;
                constraint.FixedX = x;
                constraint.FixedY = y;
                constraint.FixedZ = z;
                constraint.SigmaX = sigmaX;
                constraint.SigmaY = sigmaY;
                constraint.SigmaZ = sigmaZ;
                constraint.ConstrainX = true;
                constraint.ConstrainY = true;
                constraint.ConstrainZ = true;
            }
            
            UpdateStatistics();
        }

        /// <summary>
        /// 拘束条件の妥当性チェック
        /// </summary>
        public ValidationResult Validate()
        {
            // IsValid starts true and is only ever cleared, so both errors can be added in one
            // call.
            var result = new ValidationResult();

            // 最低１点の固定点が必要
            if (FixedPoints == 0)
            {
                result.IsValid = false;
                result.Errors.Add("少なくとも1点を固定点として設定する必要があります");
            }

            // 自由点が存在するか
            if (FreePoints == 0)
            {
                result.IsValid = false;
                result.Errors.Add("全ての点が固定されています。調整対象の自由点が必要です");
            }

            // 各固定点の座標が設定されているか
            foreach (var constraint in Constraints)
            {
                if (constraint.Type == ConstraintType.Fixed || constraint.Type == ConstraintType.KnownPoint)
                {
                    // Coordinates copied from a graph point always have values, so this warning
                    // only appears for constraints edited or built directly; warnings leave
                    // IsValid unchanged.
                    if (!constraint.FixedX.HasValue || !constraint.FixedY.HasValue || !constraint.FixedZ.HasValue)
                    {
                        result.Warnings.Add($"点 {constraint.PointName} の固定座標が未設定です");
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// 検証結果
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// IsValid is set by the caller and not derived from Errors, unlike HasWarnings, which
        /// reads the Warnings list.
        /// </summary>
        public bool IsValid { get; set; } = true;
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public bool HasWarnings => Warnings.Count > 0;
    }
}
