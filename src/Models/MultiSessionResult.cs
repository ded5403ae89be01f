/*
 * Collects per-session results and per-point statistics from several sessions. The constructor
 * creates empty Sessions and PointStats collections and stamps ProcessedTime with local time. The
 * counts and the average fix rate are plain values that a caller must set.
 */
using System;
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 複数セッションの解析結果を管理するクラス
    /// </summary>
    public class MultiSessionResult
    {
        public List<SessionResult> Sessions { get; set; }
        public int TotalSessions { get; set; }
        public int ValidSessions { get; set; }
        public Dictionary<string, PointStatistics> PointStats { get; set; }
        public double AverageFixRate { get; set; }
        public DateTime ProcessedTime { get; set; }

        public MultiSessionResult()
        {
            Sessions = new List<SessionResult>();
            PointStats = new Dictionary<string, PointStatistics>();
            ProcessedTime = DateTime.Now;
        }
    }
}
