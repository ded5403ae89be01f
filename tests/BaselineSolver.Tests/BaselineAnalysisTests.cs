/*
 * Tests single-session baseline analysis from start to finish. A session folder is built from
 * synthetic RINEX files for one base and several rovers, `MainWindow.AnalyzeSession` runs on it,
 * and the test checks each rover's status, fix rate, coordinates and `.pos` output. Two further
 * tests check how `CreateAnalysisResult` chooses and averages epochs, and which base station type
 * and position type pairs `ValidateForExecution` accepts.
 */
using BaselineSolver.Enums;
using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests
{
    public class BaselineAnalysisTests
    {
        /// <summary>
        /// The same base position goes into the base observation file and into the settings, so the
        /// base coordinates the solver is given match the simulated receiver.
        /// </summary>
        private const double BaseLat = 35.68, BaseLon = 139.76, BaseHgt = 50.0;

        /// <summary>A session folder with the base in BASE and the given rovers in RAW.</summary>
        private static (string SessionDir, Rnx2RtkpSettings Settings) CreateSession(params (string Name, double Lat, double Lon, double Hgt)[] rovers)
        {
            // The folder is named S1, and the analysis reports that folder name as the session
            // name.
            var sessionDir = Path.Combine(TestHome.NewFolder(), "S1");
            var raw = Directory.CreateDirectory(Path.Combine(sessionDir, "RAW")).FullName;
            var baseDir = Directory.CreateDirectory(Path.Combine(sessionDir, "BASE")).FullName;
            // The navigation file sits in RAW next to the rover files, while the base observations
            // go to BASE.
            SyntheticRinex.WriteNav(Path.Combine(raw, "brdc0010.24n"));
            // Seed 99 gives the base ambiguities that differ from those of the rovers, whose seeds
            // count up from 1.
            SyntheticRinex.WriteObs(Path.Combine(baseDir, "BASE0010.24o"), BaseLat, BaseLon, BaseHgt, 99);
            int seed = 1;
            foreach (var rover in rovers)
                SyntheticRinex.WriteObs(Path.Combine(raw, rover.Name + ".24o"), rover.Lat, rover.Lon, rover.Hgt, seed++);

            // The base is fixed at known LLH coordinates, and `BaseObsPath` must name the base
            // file written above.
            var settings = new Rnx2RtkpSettings
            {
                BaseStationType = BaseStationType.Fixed,
                BasePosType = BasePosType.LLH,
                BasePos1 = BaseLat,
                BasePos2 = BaseLon,
                BasePos3 = BaseHgt,
                BaseObsPath = Path.Combine(baseDir, "BASE0010.24o")
            };
            return (sessionDir, settings);
        }

        [Fact]
        public void AnalyzeSession_FixesEachRoverAtItsSimulatedPosition()
        {
            // The rovers are within about 70 m of the base in each direction, so they give short
            // baselines.
            var rovers = new[] { ("P1", 35.6806, 139.7608, 52.5), ("P2", 35.6794, 139.7595, 48.0) };
            var (sessionDir, settings) = CreateSession(rovers);

            var session = MainWindow.AnalyzeSession(1, sessionDir, settings);

            Assert.True(session.IsSuccess, session.ErrorMessage);
            Assert.Equal("S1", session.SessionName);
            Assert.Equal(new[] { "P1", "P2" }, session.Results.Select(r => r.FileName));
            foreach (var (name, lat, lon, hgt) in rovers)
            {
                var result = session.Results.Single(r => r.FileName == name);
                Assert.Equal("Fix", result.Status);
                // The synthetic data has no errors, so every epoch is expected to fix, and the fix
                // rate is formatted to one decimal.
                Assert.Equal("100.0", result.FixRate);
                // A tolerance of 1e-7 degrees is about one centimetre on the ground, and height is
                // allowed 2 cm.
                Assert.InRange(double.Parse(result.Lat) - lat, -1e-7, 1e-7);
                Assert.InRange(double.Parse(result.Lon) - lon, -1e-7, 1e-7);
                Assert.InRange(double.Parse(result.Hgt) - hgt, -0.02, 0.02);
                // Each `.pos` file goes into RESULT under the session folder, keyed by the rover's
                // name.
                Assert.Equal(Path.Combine(sessionDir, "RESULT", name + ".pos"), session.PosFilePaths[name]);
                Assert.True(File.Exists(session.PosFilePaths[name]));
            }
            Assert.Equal(2, session.SuccessPoints);
            Assert.True(session.IsValid);
        }

        [Fact]
        public void AnalyzeSession_MissingBaseObservationsGivesNoSolution()
        {
            var (sessionDir, settings) = CreateSession(("P1", 35.6806, 139.7608, 52.5));
            // The base file path is pointed at a file that does not exist, so no baseline can be
            // solved.
            settings.BaseObsPath = Path.Combine(sessionDir, "BASE", "missing.24o");

            var session = MainWindow.AnalyzeSession(1, sessionDir, settings);

            var result = Assert.Single(session.Results);
            // A failed rover still appears in the results, with the status "失敗" and "-" in place
            // of coordinates, and it counts as a failed point.
            Assert.Equal("失敗", result.Status);
            Assert.Equal("-", result.Lat);
            Assert.False(session.IsSuccess);
            Assert.Equal(1, session.FailedPoints);
        }

        [Fact]
        public void AnalysisResult_AveragesFilteredFixEpochsElseFloatEpochs()
        {
            var start = new DateTime(2024, 1, 1);
            // Ten one-second Fix epochs share the same height except epoch 5, which jumps by 1 m.
            var fixWithJump = Enumerable.Range(0, 10).Select(i => new MainWindow.PosRecord
            {
                Time = start.AddSeconds(i), Lat = 35.68, Lon = 139.76, Hgt = i == 5 ? 51.0 : 50.0, Q = 1, Ratio = 999.9
            }).ToList();
            var jumped = MainWindow.CreateAnalysisResult("P1", fixWithJump);
            Assert.Equal("Fix", jumped.Status);
            // A mean of 50.0 shows that the jump epoch was left out; with it included the mean
            // would be 50.1.
            Assert.Equal(50.0, double.Parse(jumped.Hgt), 4);

            // A 3 cm spike, below the jump threshold, is left out by the 3σ filter.
            var fixWithSpike = Enumerable.Range(0, 10).Select(i => new MainWindow.PosRecord
            {
                Time = start.AddSeconds(i), Lat = 35.68, Lon = 139.76, Hgt = i == 5 ? 50.03 : i % 2 == 0 ? 50.0 : 50.002, Q = 1, Ratio = 999.9
            }).ToList();
            // Worked example: after the epoch 5 spike is dropped, nine epochs remain, five even
            // ones at 50.0 and epochs 1, 3, 7 and 9 at 50.002, so the mean is 50 + 4 × 0.002 / 9.
            Assert.Equal(50.0 + 4 * 0.002 / 9, double.Parse(MainWindow.CreateAnalysisResult("P1", fixWithSpike).Hgt), 4);

            // Three Q=1 epochs at 50 m and two Q=2 epochs at 52 m, all with a ratio of 2.0.
            var lowRatioFix = Enumerable.Range(0, 5).Select(i => new MainWindow.PosRecord
            {
                Time = start.AddSeconds(i), Lat = 35.68, Lon = 139.76, Hgt = i < 3 ? 50.0 : 52.0, Q = i < 3 ? 1 : 2, Ratio = 2.0
            }).ToList();
            var floating = MainWindow.CreateAnalysisResult("P2", lowRatioFix);
            Assert.Equal("Float", floating.Status);
            // The fix rate still counts the three Q=1 epochs out of five (60.0), yet the status is
            // Float and the height of 52.0 is the mean of the Q=2 epochs only.
            Assert.Equal("60.0", floating.FixRate);
            Assert.Equal(52.0, double.Parse(floating.Hgt), 4);
        }

        [Fact]
        public void ValidateForExecution_RequiresAutoExactlyForRtcmAndVrs()
        {
            // VRS with Auto passes, while Auto with a fixed base and LLH with VRS both throw.
            Rnx2RtkpSettingsService.ValidateForExecution(new Rnx2RtkpSettings { BaseStationType = BaseStationType.VRS, BasePosType = BasePosType.Auto });
            Assert.Throws<InvalidOperationException>(() =>
                Rnx2RtkpSettingsService.ValidateForExecution(new Rnx2RtkpSettings { BaseStationType = BaseStationType.Fixed, BasePosType = BasePosType.Auto }));
            Assert.Throws<InvalidOperationException>(() =>
                Rnx2RtkpSettingsService.ValidateForExecution(new Rnx2RtkpSettings { BaseStationType = BaseStationType.VRS, BasePosType = BasePosType.LLH }));
        }
    }
}
