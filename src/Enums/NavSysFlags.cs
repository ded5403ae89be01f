/*
 * Bit flags selecting satellite systems; each system owns one bit, so values combine.
 */
using System;

namespace BaselineSolver.Enums
{
    [Flags]
    public enum NavSysFlags
    {
        None = 0,
        GPS = 1 << 0,
        SBAS = 1 << 1,
        GLO = 1 << 2,
        GAL = 1 << 3,
        QZS = 1 << 4,
        BDS = 1 << 5,
    }
}
