/*
 * Tests reading of RTKLIB-style `.pos` files into per-epoch records, and the base-position lines
 * that `Rnx2RtkpConfBuilder` writes for fixed and VRS bases.
 */
using BaselineSolver.Enums;
using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests
{
    public class PosFileAndConfTests
    {
        [Fact]
        public void ReadPosFile_SkipsHeaderAndReadsEachEpoch()
        {
            var path = Path.Combine(TestHome.NewFolder(), "P1.pos");
            // Two "%" header lines are followed by two epochs: the time, latitude, longitude,
            // height, Q and satellite count, then the standard deviations, the age and the ratio
            // in the last column.
            File.WriteAllText(path,
                "% program   : RTKLIB ver.2.4.3 b34\n" +
                "%  GPST                  latitude(deg) longitude(deg)  height(m)   Q  ns   sdn(m)   sde(m)   sdu(m)  sdne(m)  sdeu(m)  sdun(m) age(s)  ratio\n" +
                "2024/01/01 00:00:00.000   35.680900000  139.760100000    50.1234   1   8   0.0030   0.0020   0.0050   0.0010   0.0010   0.0010   0.00  999.9\n" +
                "2024/01/01 00:00:01.000   35.680900010  139.760100020    50.1300   2   7   0.0500   0.0400   0.0900   0.0100   0.0100   0.0100   1.00    1.8\n");

            var records = MainWindow.ReadPosFile(path);

            Assert.Equal(2, records.Count);
            // The time is read from the date and time columns of each line, including the whole
            // seconds.
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 1), records[1].Time);
            Assert.Equal(35.6809, records[0].Lat, 9);
            Assert.Equal(139.76010002, records[1].Lon, 9);
            Assert.Equal(50.1234, records[0].Hgt, 4);
            Assert.Equal(new[] { 1, 2 }, records.Select(r => r.Q));
            // The ratio is taken from the final column, so 999.9 and 1.8 come back unchanged.
            Assert.Equal(new[] { 999.9, 1.8 }, records.Select(r => r.Ratio));
        }

        [Fact]
        public void ConfBuild_WritesBasePositionByStationType()
        {
            var fixedLlh = Rnx2RtkpConfBuilder.Build(new Rnx2RtkpSettings
            {
                BaseStationType = BaseStationType.Fixed,
                BasePosType = BasePosType.LLH,
                BasePos1 = 35.68,
                BasePos2 = 139.76,
                BasePos3 = 50.0
            });
            // Latitude and longitude are written with nine decimals and height with five, each
            // after a fixed-width key.
            Assert.Contains("ant2-postype     =llh", fixedLlh);
            Assert.Contains("ant2-pos1        =35.680000000", fixedLlh);
            Assert.Contains("ant2-pos2        =139.760000000", fixedLlh);
            Assert.Contains("ant2-pos3        =50.00000", fixedLlh);

            // With VRS the base position comes from the RINEX header ("rinexhead"), so no
            // `ant2-pos` lines are written.
            var vrs = Rnx2RtkpConfBuilder.Build(new Rnx2RtkpSettings { BaseStationType = BaseStationType.VRS });
            Assert.Contains("ant2-postype     =rinexhead", vrs);
            Assert.DoesNotContain("ant2-pos1", vrs);
        }
    }
}
