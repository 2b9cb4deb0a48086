/*
 * Tallies the outcomes of API calls. RecordSuccess and RecordFailure each increment the total, the
 * matching outcome counter and the summed duration using Interlocked operations. The read-side
 * properties derive an average and a success percentage from those counters. GetSnapshot copies
 * the current figures, with a UTC timestamp, into a plain object, and Reset sets all four counters
 * to zero.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Api.Resilience
{
    /// <summary>
    /// مقاييس الأداء والموثوقية لاستدعاءات API
    /// </summary>
    public class ApiMetrics
    {
        private long _totalRequests;
        private long _successfulRequests;
        private long _failedRequests;
        private long _totalDurationMs;
        private readonly object _lock = new();

        public long TotalRequests 
        { 
            get { return Interlocked.Read(ref _totalRequests); }
        }

        public long SuccessfulRequests 
        { 
            get { return Interlocked.Read(ref _successfulRequests); }
        }

        public long FailedRequests 
        { 
            get { return Interlocked.Read(ref _failedRequests); }
        }

        /// <summary>
        /// Total duration divided by request count, or 0 with no requests. Three calls totalling
        /// 300 ms give 100.
        /// </summary>
        public double AverageResponseTimeMs => _totalRequests > 0 
            ? (double)_totalDurationMs / _totalRequests 
            : 0;

        /// <summary>
        /// A percentage, not a fraction: 3 successes out of 4 requests gives 75. The zero guard
        /// returns 0 for an empty tally instead of the NaN that 0/0 would produce.
        /// </summary>
        public double SuccessRate => _totalRequests > 0 
            ? (double)_successfulRequests / _totalRequests * 100 
            : 0;

        /// <summary>
        /// The long cast truncates the duration to whole milliseconds, so 12.9 ms adds 12.
        /// </summary>
        public void RecordSuccess(TimeSpan duration)
        {
            Interlocked.Increment(ref _totalRequests);
            Interlocked.Increment(ref _successfulRequests);
            Interlocked.Add(ref _totalDurationMs, (long)duration.TotalMilliseconds);
        }

        public void RecordFailure(TimeSpan duration)
        {
            Interlocked.Increment(ref _totalRequests);
            Interlocked.Increment(ref _failedRequests);
            Interlocked.Add(ref _totalDurationMs, (long)duration.TotalMilliseconds);
        }

        public void Reset()
        {
            lock (_lock)
            {
                _totalRequests = 0;
                _successfulRequests = 0;
                _failedRequests = 0;
                _totalDurationMs = 0;
            }
        }

        public ApiMetricsSnapshot GetSnapshot()
        {
            return new ApiMetricsSnapshot
            {
                TotalRequests = TotalRequests,
                SuccessfulRequests = SuccessfulRequests,
                FailedRequests = FailedRequests,
                AverageResponseTimeMs = AverageResponseTimeMs,
                SuccessRate = SuccessRate,
                Timestamp = DateTime.UtcNow
            };
        }
    }

    public class ApiMetricsSnapshot
    {
        public long TotalRequests { get; set; }
        public long SuccessfulRequests { get; set; }
        public long FailedRequests { get; set; }
        public double AverageResponseTimeMs { get; set; }
        public double SuccessRate { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
