/*
 * Names how a base position is given: automatically, as latitude/longitude/height, or as ECEF XYZ.
 */
namespace BaselineSolver.Enums
{
    public enum BasePosType
    {
        Auto,
        LLH,
        XYZ,
    }
}
