/*
 * `Orbit` gives each PRN its node and mean anomaly. `WriteNav` stores those elements in a
 * navigation file, and `SatPos` uses the same elements to compute the positions behind the
 * observations, so the file and the ranges describe the same orbits. For every epoch `WriteObs`
 * keeps the satellites above 20°, solves the signal travel time, and writes code equal to the
 * geometric range and carrier equal to range over wavelength plus a per-satellite ambiguity.
 */
using System.Globalization;
using System.Text;

namespace BaselineSolver.Tests
{
    /// <summary>
    /// Writes RINEX 2.11 GPS files of a synthetic sky for the rnx2rtkp tests: 30 satellites on
    /// Kepler orbits (IS-GPS-200), error-free code and carrier ranges with one integer ambiguity
    /// per receiver and satellite, 120 epochs at 1 s from 2024-01-01 00:00:00 GPST.
    /// </summary>
    internal static class SyntheticRinex
    {
        private const double Mu = 3.986005e14, OmegaE = 7.2921151467e-5, C = 299792458.0;
        /// <summary>
        /// Every satellite shares the semi-major axis (SqrtA², about 26,560 km), the eccentricity,
        /// the argument of perigee and the inclination; only the node and the mean anomaly differ.
        /// </summary>
        private const double SqrtA = 5153.7, Ecc = 0.005, Omega = 0.3;
        private static readonly double I0 = 55 * Math.PI / 180;
        private static readonly DateTime Start = new DateTime(2024, 1, 1);
        private const double Toe = 86400; // time of week of Start (GPS week 2295)
        private const int Epochs = 120;

        /// <summary>
        /// Six planes of five satellites each: p is the plane and k the slot. For example PRN 7 has
        /// p=1 and k=1, giving a node of 50° and a mean anomaly of 87°.
        /// </summary>
        private static (double Raan, double M0) Orbit(int prn)
        {
            int p = (prn - 1) / 5, k = (prn - 1) % 5;
            return ((p * 60 - 10) * Math.PI / 180, (k * 72 + p * 15) * Math.PI / 180);
        }

        /// <summary>Satellite position (ECEF) at GPS time of week t.</summary>
        private static double[] SatPos(int prn, double t)
        {
            var (raan, m0) = Orbit(prn);
            double a = SqrtA * SqrtA, tk = t - Toe;
            // Kepler's equation is solved by fixed-point iteration, which with an eccentricity of
            // 0.005 settles well within the 30 passes.
            double m = m0 + Math.Sqrt(Mu / (a * a * a)) * tk, e = m;
            for (int i = 0; i < 30; i++) e = m + Ecc * Math.Sin(e);
            double v = Math.Atan2(Math.Sqrt(1 - Ecc * Ecc) * Math.Sin(e), Math.Cos(e) - Ecc);
            double u = v + Omega, r = a * (1 - Ecc * Math.Cos(e));
            double xp = r * Math.Cos(u), yp = r * Math.Sin(u);
            // There is no node rate, so the node's longitude in the Earth-fixed frame falls only
            // with Earth rotation over time t (tk + Toe).
            double om = raan - OmegaE * (tk + Toe);
            return new[]
            {
                xp * Math.Cos(om) - yp * Math.Cos(I0) * Math.Sin(om),
                xp * Math.Sin(om) + yp * Math.Cos(I0) * Math.Cos(om),
                yp * Math.Sin(I0)
            };
        }

        /// <summary>Geodetic (WGS84) latitude, longitude in degrees and height to ECEF.</summary>
        public static double[] LlhToXyz(double lat, double lon, double h)
        {
            const double a = 6378137.0, f = 1 / 298.257223563;
            double e2 = f * (2 - f), phi = lat * Math.PI / 180, lam = lon * Math.PI / 180;
            double n = a / Math.Sqrt(1 - e2 * Math.Sin(phi) * Math.Sin(phi));
            return new[]
            {
                (n + h) * Math.Cos(phi) * Math.Cos(lam),
                (n + h) * Math.Cos(phi) * Math.Sin(lam),
                (n * (1 - e2) + h) * Math.Sin(phi)
            };
        }

        public static void WriteNav(string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("     2.11           N: GPS NAV DATA".PadRight(60) + "RINEX VERSION / TYPE");
            sb.AppendLine("".PadRight(60) + "END OF HEADER");
            for (int prn = 1; prn <= 30; prn++)
            {
                var (raan, m0) = Orbit(prn);
                // PRN and time of clock, which is the start epoch, followed by zero clock bias,
                // drift and drift rate; each field is 19 characters wide.
                sb.AppendLine($"{prn,2} 24  1  1  0  0  0.0" + D(0) + D(0) + D(0));
                // IODE, Crs, delta n and the mean anomaly M0; the harmonic corrections are zero
                // here and on the following lines.
                sb.AppendLine("   " + D(0) + D(0) + D(0) + D(m0));
                // Cuc, the eccentricity, Cus and the square root of the semi-major axis.
                sb.AppendLine("   " + D(0) + D(Ecc) + D(0) + D(SqrtA));
                // Toe, Cic, the node (OMEGA0) and Cis.
                sb.AppendLine("   " + D(Toe) + D(0) + D(raan) + D(0));
                // Inclination, Crc, argument of perigee and a zero node rate.
                sb.AppendLine("   " + D(I0) + D(0) + D(Omega) + D(0));
                // IDOT, L2 codes, the GPS week matching Toe, and the L2 P flag.
                sb.AppendLine("   " + D(0) + D(0) + D(2295) + D(0));
                // Accuracy of 2.0 m, health 0, TGD and IODC.
                sb.AppendLine("   " + D(2.0) + D(0) + D(0) + D(0));
                // Transmission time and a fit interval of 4.
                sb.AppendLine("   " + D(Toe) + D(4));
            }
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>Observation file of a receiver at the given geodetic position.</summary>
        public static void WriteObs(string path, double lat, double lon, double h, int seed)
        {
            var rcv = LlhToXyz(lat, lon, h);
            double lam1 = C / 1575.42e6, lam2 = C / 1227.60e6;
            var rnd = new Random(seed);
            // 31 entries so the array can be indexed directly by PRN 1 to 30, leaving entry 0
            // unused; the fixed seed makes every file repeatable.
            var ambiguity = Enumerable.Range(0, 31).Select(_ => (double)rnd.Next(-100000, 100000)).ToArray();

            var sb = new StringBuilder();
            sb.AppendLine("     2.11           OBSERVATION DATA    G (GPS)".PadRight(60) + "RINEX VERSION / TYPE");
            sb.AppendLine(Path.GetFileNameWithoutExtension(path).PadRight(60) + "MARKER NAME");
            sb.AppendLine(string.Concat(rcv.Select(v => F(v, 14, 4))).PadRight(60) + "APPROX POSITION XYZ");
            sb.AppendLine((F(0, 14, 4) + F(0, 14, 4) + F(0, 14, 4)).PadRight(60) + "ANTENNA: DELTA H/E/N");
            sb.AppendLine("     1     1".PadRight(60) + "WAVELENGTH FACT L1/2");
            // The four observation types, in the order in which each satellite's line writes them
            // below.
            sb.AppendLine("     4    C1    L1    P2    L2".PadRight(60) + "# / TYPES OF OBSERV");
            sb.AppendLine("     1.000".PadRight(60) + "INTERVAL");
            sb.AppendLine("  2024     1     1     0     0    0.0000000     GPS".PadRight(60) + "TIME OF FIRST OBS");
            sb.AppendLine("".PadRight(60) + "END OF HEADER");

            for (int epoch = 0; epoch < Epochs; epoch++)
            {
                double t = Toe + epoch;
                var ranges = new SortedDictionary<int, double>();
                for (int prn = 1; prn <= 30; prn++)
                {
                    // The 20° cut is tested with the satellite's position at the time of
                    // reception.
                    if (Elevation(rcv, SatPos(prn, t)) < 20) continue;
                    // Light-time iteration: the satellite is placed at t − tau and rotated by the
                    // Earth's turn during tau into the frame of the receive time, and tau is
                    // updated from the new range. It starts from 0.07 s.
                    double tau = 0.07, range = 0;
                    for (int i = 0; i < 10; i++)
                    {
                        var s = SatPos(prn, t - tau);
                        double rot = OmegaE * tau;
                        double sx = s[0] * Math.Cos(rot) + s[1] * Math.Sin(rot);
                        double sy = -s[0] * Math.Sin(rot) + s[1] * Math.Cos(rot);
                        range = Math.Sqrt(Math.Pow(sx - rcv[0], 2) + Math.Pow(sy - rcv[1], 2) + Math.Pow(s[2] - rcv[2], 2));
                        tau = range / C;
                    }
                    ranges[prn] = range;
                }

                var time = Start.AddSeconds(epoch);
                // Two-digit year, month, day, hour, minute, seconds with seven decimals, epoch
                // flag 0 and the satellite count.
                var header = new StringBuilder($" {time:yy} {time.Month,2} {time.Day,2} {time.Hour,2} {time.Minute,2}{F(time.Second, 11, 7)}  0{ranges.Count,3}");
                int n = 0;
                foreach (var prn in ranges.Keys)
                {
                    // A list of more than 12 satellites continues on a line indented by 32 spaces.
                    if (n > 0 && n % 12 == 0) header.Append('\n').Append(' ', 32);
                    header.Append($"G{prn:00}");
                    n++;
                }
                sb.AppendLine(header.ToString());
                // Both codes equal the range, L1 adds the ambiguity N and L2 adds 2N + 7, so both
                // carrier ambiguities are integers. Each value is 14 wide with three decimals,
                // followed by two blanks.
                foreach (var (prn, range) in ranges)
                    sb.AppendLine(F(range, 14, 3) + "  " + F(range / lam1 + ambiguity[prn], 14, 3) + "  " +
                                  F(range, 14, 3) + "  " + F(range / lam2 + ambiguity[prn] * 2 + 7, 14, 3) + "  ");
            }
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// Elevation from the line of sight projected on the geocentric radial direction of the
        /// receiver, not on the ellipsoid normal.
        /// </summary>
        private static double Elevation(double[] rcv, double[] sat)
        {
            double[] d = { sat[0] - rcv[0], sat[1] - rcv[1], sat[2] - rcv[2] };
            double r = Math.Sqrt(rcv[0] * rcv[0] + rcv[1] * rcv[1] + rcv[2] * rcv[2]);
            double up = (d[0] * rcv[0] + d[1] * rcv[1] + d[2] * rcv[2]) / r;
            return Math.Asin(up / Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2])) * 180 / Math.PI;
        }

        /// <summary>
        /// Scientific notation with 12 decimals, right-aligned to the 19-character fields of the
        /// navigation lines.
        /// </summary>
        private static string D(double v) => v.ToString("0.000000000000E+00", CultureInfo.InvariantCulture).PadLeft(19);

        /// <summary>
        /// Fixed-point text with the given number of decimals, right-aligned to the given width in
        /// the invariant culture.
        /// </summary>
        private static string F(double v, int width, int decimals) => v.ToString("F" + decimals, CultureInfo.InvariantCulture).PadLeft(width);
    }
}
