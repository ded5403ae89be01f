using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BaselineSolver
{
    /// <summary>
    /// The main window's records and the reading of the solver's output, kept free of WPF types.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// One epoch of an RTKLIB llh .pos file. Q is 1 for fix and 2 for float.
        /// </summary>
        public class PosRecord
        {
            public DateTime Time { get; set; }
            public double Lat { get; set; }
            public double Lon { get; set; }
            public double Hgt { get; set; }
            public int Q { get; set; }
            public double Ratio { get; set; }
        }

        /// <summary>
        /// One rover's result row; FileName is the point name and "-" stands for no coordinate.
        /// </summary>
        public class AnalysisResult
        {
            public string FileName { get; set; }
            public string Lat { get; set; }
            public string Lon { get; set; }
            public string Hgt { get; set; }
            public string FixRate { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Reads an RTKLIB llh .pos file: date, time, lat, lon, height, Q, ns, sdn, sde, sdu, sdne,
        /// sdeu, sdun, age, ratio. Lines starting with % are the header.
        /// </summary>
        public static List<PosRecord> ReadPosFile(string posFilePath)
        {
            var records = new List<PosRecord>();
            foreach (var line in File.ReadLines(posFilePath))
            {
                if (line.StartsWith("%") || string.IsNullOrWhiteSpace(line)) continue;
                var cols = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (cols.Length < 6) continue;
                records.Add(new PosRecord
                {
                    Time = DateTime.ParseExact(cols[0] + " " + cols[1], "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    Lat = double.Parse(cols[2], CultureInfo.InvariantCulture),
                    Lon = double.Parse(cols[3], CultureInfo.InvariantCulture),
                    Hgt = double.Parse(cols[4], CultureInfo.InvariantCulture),
                    Q = int.Parse(cols[5], CultureInfo.InvariantCulture),
                    Ratio = cols.Length > 14 ? double.Parse(cols[14], CultureInfo.InvariantCulture) : 0
                });
            }
            return records;
        }
    }
}
