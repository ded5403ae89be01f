/*
 * Tests the download of geoid parameters and the lookups that use them. A local `HttpListener`
 * serves the files in stubs/geoid-params, and an environment variable points the downloader at it
 * for one call. The files are then reloaded, and the interpolated geoid heights, elevations and
 * crustal deformation are checked against values read straight from the same stub files.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests
{
    public class GeoidTests
    {
        private static readonly string StubDir = FindStubDir();

        private static string FindStubDir()
        {
            // Walks up from the test binary folder until a stubs/geoid-params folder exists, and
            // throws once the root is passed without finding one.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "stubs", "geoid-params");
                if (Directory.Exists(candidate)) return candidate;
            }
            throw new DirectoryNotFoundException("stubs/geoid-params");
        }

        /// <summary>
        /// Serves stubs/geoid-params on 127.0.0.1, points the download at it and runs it.
        /// </summary>
        private static async Task<bool> DownloadFromStandIn()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read and
            // released so the `HttpListener` can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // `GetContextAsync` throws once the listener is stopped, and the catch turns that into
            // the end of the serving loop.
            var serving = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Only the last path segment is used, so every request maps to a file name in
                    // `StubDir`, and any unknown name gets a 404.
                    var file = Path.Combine(StubDir, Path.GetFileName(context.Request.Url!.AbsolutePath));
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file))
                        await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                    context.Response.Close();
                }
            });

            // The variable is set only for this one download and cleared in the finally block; the
            // listener is then stopped and the serving task awaited before the listener is
            // disposed.
            Environment.SetEnvironmentVariable("BASELINESOLVER_PARAMS_URL", $"http://127.0.0.1:{port}/");
            try
            {
                return await GeoidParameterDownloader.DownloadAllParametersAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable("BASELINESOLVER_PARAMS_URL", null);
                listener.Stop();
                await serving;
            }
        }

        /// <summary>
        /// Lines in geoid.txt hold a meshcode, a space and the height, so field 1 of the line that
        /// starts with the meshcode is that node's height.
        /// </summary>
        private static double NodeHeight(string meshcode) =>
            double.Parse(File.ReadLines(Path.Combine(StubDir, "geoid.txt")).Single(l => l.StartsWith(meshcode + " ")).Split(' ')[1], CultureInfo.InvariantCulture);

        [Fact]
        public async Task Download_WritesBothFilesIntoTheParameterFolder()
        {
            Assert.True(await DownloadFromStandIn());

            var dir = GeoidParameterDownloader.GetParameterDirectoryPath();
            Assert.StartsWith(TestHome.Root, dir);
            Assert.Equal(File.ReadAllText(Path.Combine(StubDir, "geoid.txt")), File.ReadAllText(GeoidParameterDownloader.GetGeoidFilePath()));
            Assert.Equal(File.ReadAllText(Path.Combine(StubDir, "semidyna.txt")), File.ReadAllText(GeoidParameterDownloader.GetSemidynaFilePath()));
            Assert.True(GeoidParameterDownloader.ParametersExist());
            Assert.True(GeoidCorrection.ReloadParameters());
        }

        [Fact]
        public async Task GeoidHeight_IsBilinearInsideTheGridAndNullOutside()
        {
            Assert.True(await DownloadFromStandIn());
            // The files use a dot whatever the locale, so they are read under a decimal-comma one.
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a decimal comma, so a successful reload under it shows that the files are
            // parsed independently of the current culture.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try { Assert.True(GeoidCorrection.ReloadParameters()); }
            finally { CultureInfo.CurrentCulture = culture; }

            // 35°41′20″ N, 139°46′50″ E: one third up and two ninths across its cell.
            double lat = 35 + 41 / 60.0 + 20 / 3600.0, lon = 139 + 46 / 60.0 + 50 / 3600.0;
            double sw = NodeHeight("53394622"), se = NodeHeight("53394624"), ne = NodeHeight("53394644"), nw = NodeHeight("53394642");
            double u = 2 / 9.0, v = 1 / 3.0;
            // Bilinear weights, with u measured eastward and v northward from the SW node.
            double expected = (1 - u) * (1 - v) * sw + u * (1 - v) * se + u * v * ne + (1 - u) * v * nw;

            Assert.Equal(expected, GeoidCorrection.CalculateGeoidHeight(lat, lon)!.Value, 9);
            // The elevation is the ellipsoid height minus the geoid height, with the fourth
            // argument subtracted as well.
            Assert.Equal(50.0 - expected - 1.5, GeoidCorrection.CalculateElevation(lat, lon, 50.0, 1.5)!.Value, 9);
            // 35° N, 139° E lies outside the stub grid, so no geoid height is returned.
            Assert.Null(GeoidCorrection.CalculateGeoidHeight(35.0, 139.0));

            // For a point inside the cell whose SW node is 53394622, the test expects exactly the
            // three values on that node's line of semidyna.txt.
            var (b, l, h) = GeoidCorrection.GetCrustDeformation(35 + 41 / 60.0 + 10 / 3600.0, 139 + 46 / 60.0 + 40 / 3600.0);
            var semidyna = File.ReadLines(Path.Combine(StubDir, "semidyna.txt")).Single(line => line.StartsWith("53394622 ")).Split(' ');
            Assert.Equal(double.Parse(semidyna[1], CultureInfo.InvariantCulture), b);
            Assert.Equal(double.Parse(semidyna[2], CultureInfo.InvariantCulture), l);
            Assert.Equal(double.Parse(semidyna[3], CultureInfo.InvariantCulture), h);
        }

        [Fact]
        public void Meshcode_OfAnExactGridNodeIsItsOwnCell()
        {
            // The arguments are in arc-seconds: 128460″ is 35°41′ and 503190″ is 139°46′30″. A
            // point lying exactly on a node gets that node's own code, not the code of the cell
            // below it.
            Assert.Equal("53394622", MeshcodeCalculator.CalculateGeoidMeshcode(128460, 503190));
            Assert.Equal("53394644", MeshcodeCalculator.CalculateGeoidMeshcode(128520, 503280));
            // `CalculateMeshcode` takes degrees, not arc-seconds.
            Assert.Equal("53394611", MeshcodeCalculator.CalculateMeshcode(35.6812, 139.7671));
        }
    }
}
