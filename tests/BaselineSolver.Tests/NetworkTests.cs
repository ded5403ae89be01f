/*
 * Tests the network stage. A graph of survey points and baselines is built from per-point analysis
 * results, then loops, independent and redundant baselines and readiness for adjustment are
 * checked. The least-squares adjustment is tested on a hand-made triangle with a known misclosure,
 * and `MainWindow.AdjustNetwork` on the built graph, including its refusal when the fixed point
 * does not exist.
 */
using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Four solved points plus a failed P5 that the builder should leave out; `fixedPointNo` is
        /// the id of the point to be held fixed.
        /// </summary>
        private static NetworkGraph FourPointGraph(int fixedPointNo)
        {
            var results = new List<MainWindow.AnalysisResult>
            {
                new() { FileName = "P1", Lat = "35.680000000", Lon = "139.760000000", Hgt = "50.0000", FixRate = "100.0", Status = "Fix" },
                new() { FileName = "P2", Lat = "35.681000000", Lon = "139.761000000", Hgt = "51.0000", FixRate = "100.0", Status = "Fix" },
                new() { FileName = "P3", Lat = "35.681500000", Lon = "139.759000000", Hgt = "49.0000", FixRate = "98.0", Status = "Fix" },
                new() { FileName = "P4", Lat = "35.679000000", Lon = "139.758500000", Hgt = "52.0000", FixRate = "97.5", Status = "Fix" },
                new() { FileName = "P5", Lat = "-", Lon = "-", Hgt = "-", FixRate = "0.0", Status = "失敗" },
            };
            // Every result gets a `.pos` path keyed by its file name, including the failed P5.
            var posFiles = results.ToDictionary(r => r.FileName, r => $"/result/{r.FileName}.pos");
            return NetworkGraphBuilder.BuildFromAnalysisResults(results, posFiles, fixedPointNo);
        }

        [Fact]
        public void GraphFromResults_HasStarAndChainBaselinesLoopsAndConsistentCounts()
        {
            var graph = FourPointGraph(1);

            Assert.Equal(new[] { "P1", "P2", "P3", "P4" }, graph.Points.Select(p => p.Name));
            Assert.Equal(1, graph.FixedPoints);
            var pairs = graph.Baselines.Select(b => (b.FromPointId, b.ToPointId)).ToList();
            // A star from P1 to every other point, plus the chain baselines P2–P3 and P3–P4; chain
            // links that repeat a star baseline appear only once.
            Assert.Equal(new[] { (1, 2), (1, 3), (1, 4), (2, 3), (3, 4) }, pairs);

            graph.Loops = NetworkAnalyzer.DetectAllLoops(graph);
            NetworkAnalyzer.IdentifyRedundantBaselines(graph);
            int redundant = graph.Baselines.Count(b => b.IsRedundant);

            Assert.Contains(graph.Loops, l => l.PointIds.OrderBy(id => id).SequenceEqual(new[] { 1, 2, 3 }));
            Assert.Contains(graph.Loops, l => l.PointIds.OrderBy(id => id).SequenceEqual(new[] { 1, 3, 4 }));
            // Four points need a spanning tree of three baselines, which leaves two of the five as
            // redundant.
            Assert.Equal(3, graph.IndependentBaselines);
            Assert.Equal(graph.TotalBaselines, graph.IndependentBaselines + redundant);
            Assert.Equal(2, graph.Redundancy);

            var report = AdjustmentPreparationService.PrepareForAdjustment(graph, 1);
            Assert.True(report.IsReadyForAdjustment, string.Join("; ", report.Warnings));
            Assert.Equal(4, report.FinalBaselineCount); // the spanning tree and one redundant baseline

            // The same network numbered from 1001, as in a network of over a thousand points.
            var renumbered = FourPointGraph(1);
            // The ids are shifted by 1000 and the fixed point becomes 1001, checking that
            // preparation does not depend on ids starting at 1.
            renumbered.Points.ForEach(p => p.Id += 1000);
            renumbered.Baselines.ForEach(b => { b.FromPointId += 1000; b.ToPointId += 1000; });
            var renumberedReport = AdjustmentPreparationService.PrepareForAdjustment(renumbered, 1001);
            Assert.True(renumberedReport.IsReadyForAdjustment, string.Join("; ", renumberedReport.Warnings));
            Assert.Equal(4, renumberedReport.FinalBaselineCount);
        }

        [Fact]
        public void AdjustNetwork_SharesAMisclosureEquallyOverATriangle()
        {
            var graph = new NetworkGraph();
            graph.Points.Add(new SurveyPoint { Id = 1, Name = "A", X = -3961900, Y = 3349000, Z = 3698200, IsFixed = true });
            graph.Points.Add(new SurveyPoint { Id = 2, Name = "B", X = -3961800, Y = 3349050, Z = 3698250 });
            graph.Points.Add(new SurveyPoint { Id = 3, Name = "C", X = -3961850, Y = 3349150, Z = 3698150 });
            // A 3 cm misclosure is put into the X component of baseline B→C only, since the other
            // components close exactly around the loop A→B→C.
            const double e = 0.03;
            graph.Baselines.Add(new Baseline { Id = 1, FromPointId = 1, ToPointId = 2, DX = 100, DY = 50, DZ = 50 });
            graph.Baselines.Add(new Baseline { Id = 2, FromPointId = 1, ToPointId = 3, DX = 50, DY = 150, DZ = -50 });
            graph.Baselines.Add(new Baseline { Id = 3, FromPointId = 2, ToPointId = 3, DX = -50 + e, DY = 100, DZ = -100 });

            var result = LeastSquaresAdjustment.Compute(graph, AdjustmentConstraints.FromNetworkGraph(graph, 1));

            // With equal weights the adjustment shares e over the three baselines: B moves −e/3
            // and C moves +e/3 in X, and the fixed point A stays put.
            Assert.Equal(-e / 3, result.AdjustedCoordinates[2].DX, 6);
            Assert.Equal(e / 3, result.AdjustedCoordinates[3].DX, 6);
            Assert.Equal(0, result.AdjustedCoordinates[1].DX);
            Assert.All(result.Residuals.Values, r => Assert.Equal(e / 3, r.Norm, 6));
            // Nine observations (three baselines × three components) minus six unknowns (two free
            // points × three coordinates) leaves three degrees of freedom.
            Assert.Equal(3, result.DegreesOfFreedom);
            // The unit sigma is √(Σv² / dof) = √(3 · (e/3)² / 3) = e/3, which is 0.01 m.
            Assert.Equal(Math.Sqrt(3 * (e / 3) * (e / 3) / 3), result.SigmaUnit, 6);
            Assert.True(result.Converged);

            // With no fixed point the coordinates are undetermined: an error, not NaN coordinates.
            Assert.ThrowsAny<Exception>(() => LeastSquaresAdjustment.Compute(graph, AdjustmentConstraints.FromNetworkGraph(graph, 99)));
        }

        [Fact]
        public void AdjustNetwork_RunsOnTheProgramsOwnGraphAndRefusesAMissingFixedPoint()
        {
            var log = new List<string>();
            var result = MainWindow.AdjustNetwork(FourPointGraph(1), 1, log.Add);
            Assert.NotNull(result);
            // The four baselines kept by preparation give 12 observations, and three free points
            // give 9 unknowns.
            Assert.Equal(12 - 9, result.DegreesOfFreedom);
            // The log passed in receives one line per point with its adjusted latitude.
            Assert.Contains(log, l => l.StartsWith("P4: 緯度 35.679000000"));

            // The graph has no point with id 9, so preparation reports a warning and
            // `AdjustNetwork` returns null instead of a result.
            var notReady = AdjustmentPreparationService.PrepareForAdjustment(FourPointGraph(9), 9);
            Assert.False(notReady.IsReadyForAdjustment);
            Assert.NotEmpty(notReady.Warnings);
            Assert.Null(MainWindow.AdjustNetwork(FourPointGraph(9), 9, log.Add));
        }
    }
}
