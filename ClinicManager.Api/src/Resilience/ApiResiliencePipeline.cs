/*
 * Runs one HTTP call through a Polly pipeline of retry, circuit breaker and per-attempt timeout,
 * tuned from ApiResilienceOptions with floors on some values. One transient test decides both what
 * is retried and what counts as a breaker failure. Each strategy callback logs only when
 * EnableLogging is set, then raises the matching event, so listeners see retries, breaker state
 * changes and timeouts as they happen. GetStatus reads the breaker's live state through the state
 * provider the breaker was built with.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;
using Polly.Timeout;

namespace ClinicManager.Api.Resilience
{
    /// <summary>
    /// Retry, circuit breaker and per-attempt timeout around one HTTP call, built on Polly from
    /// <see cref="ApiResilienceOptions"/>. A non-success status that is not transient is returned
    /// to the caller as it is.
    /// </summary>
    public class ApiResiliencePipeline
    {
        private readonly ApiResilienceOptions _options;
        private readonly ILogger? _logger;
        private readonly ResiliencePipeline<HttpResponseMessage> _pipeline;
        /// <summary>
        /// Handed to the circuit breaker below so GetStatus can read the breaker's current state.
        /// </summary>
        private readonly CircuitBreakerStateProvider _circuitState = new();

        public event EventHandler<RetryEventArgs>? OnRetry;
        public event EventHandler<CircuitBreakerEventArgs>? OnCircuitStateChanged;
        public event EventHandler<TimeoutEventArgs>? OnTimeout;

        public ApiResiliencePipeline(ApiResilienceOptions? options = null, ILogger? logger = null)
        {
            _options = options ?? new ApiResilienceOptions();
            _logger = logger;

            // Exceptions from a failed send and from the timeout strategy count as transient,
            // along with the statuses IsTransient accepts; an open-circuit rejection is not
            // listed, so it passes straight through the retry instead of being retried.
            var transient = new PredicateBuilder<HttpResponseMessage>()
                .Handle<HttpRequestException>()
                .Handle<TimeoutRejectedException>()
                .HandleResult(IsTransient);

            // Strategies run in the order added, the first outermost, so each retry goes through
            // the breaker and gets its own timeout. The breaker needs at least two calls in its
            // sampling window before it can open, and window and break times are at least half a
            // second. A RetryCount of 0 still gives one retry. Delay example with base 1s,
            // multiplier 2 and cap 10s: Polly's attempt numbers start at 0, so the waits are 1, 2,
            // 4, 8, then 10 seconds.
            _pipeline = new ResiliencePipelineBuilder<HttpResponseMessage>()
                .AddRetry(new RetryStrategyOptions<HttpResponseMessage>
                {
                    ShouldHandle = transient,
                    MaxRetryAttempts = Math.Max(1, _options.RetryCount),
                    // Base delay times the multiplier per attempt, capped at the maximum delay.
                    DelayGenerator = args => ValueTask.FromResult<TimeSpan?>(TimeSpan.FromSeconds(Math.Min(
                        _options.RetryBaseDelaySeconds * Math.Pow(_options.RetryBackoffMultiplier, args.AttemptNumber),
                        _options.RetryMaxDelaySeconds))),
                    OnRetry = args =>
                    {
                        // Polly counts attempts from 0, so 1 is added to report the first retry as
                        // 1; StatusCode is null when the attempt threw.
                        var e = new RetryEventArgs(args.AttemptNumber + 1, args.RetryDelay,
                            args.Outcome.Exception, args.Outcome.Result?.StatusCode);
                        if (_options.EnableLogging)
                            _logger?.LogWarning(args.Outcome.Exception,
                                "API retry {Attempt} after {Delay}ms (status {Status})",
                                e.AttemptNumber, e.Delay.TotalMilliseconds, e.StatusCode);
                        OnRetry?.Invoke(this, e);
                        return default;
                    }
                })
                .AddCircuitBreaker(new CircuitBreakerStrategyOptions<HttpResponseMessage>
                {
                    ShouldHandle = transient,
                    FailureRatio = _options.CircuitBreakerFailureRatio,
                    MinimumThroughput = Math.Max(2, _options.CircuitBreakerFailureThreshold),
                    SamplingDuration = TimeSpan.FromSeconds(Math.Max(0.5, _options.CircuitBreakerSamplingDurationSeconds)),
                    BreakDuration = TimeSpan.FromSeconds(Math.Max(0.5, _options.CircuitBreakerBreakDurationSeconds)),
                    StateProvider = _circuitState,
                    OnOpened = args => CircuitChanged(CircuitState.Open, args.BreakDuration),
                    OnClosed = _ => CircuitChanged(CircuitState.Closed, null),
                    OnHalfOpened = _ => CircuitChanged(CircuitState.HalfOpen, null)
                })
                .AddTimeout(new TimeoutStrategyOptions
                {
                    Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds),
                    OnTimeout = args =>
                    {
                        // The attempt then fails with TimeoutRejectedException, which the retry
                        // treats as transient.
                        if (_options.EnableLogging)
                            _logger?.LogWarning("API call timed out after {Timeout}s", args.Timeout.TotalSeconds);
                        OnTimeout?.Invoke(this, new TimeoutEventArgs(args.Timeout));
                        return default;
                    }
                })
                .Build();
        }

        /// <summary>
        /// Server errors, 408 and 429 are retried; every other status is an answer.
        /// </summary>
        private static bool IsTransient(HttpResponseMessage response) =>
            (int)response.StatusCode >= 500
            || response.StatusCode == HttpStatusCode.RequestTimeout
            || response.StatusCode == HttpStatusCode.TooManyRequests;

        /// <summary>
        /// Shared by the three breaker callbacks; only the opening passes a break duration.
        /// </summary>
        private ValueTask CircuitChanged(CircuitState state, TimeSpan? breakDuration)
        {
            if (_options.EnableLogging)
                _logger?.LogWarning("API circuit breaker is now {State}", state);
            OnCircuitStateChanged?.Invoke(this, new CircuitBreakerEventArgs(state, breakDuration));
            return default;
        }

        /// <summary>
        /// Runs the action through the pipeline; it is called again for each retry, so it must
        /// build a fresh request each time. While the circuit is open it throws
        /// <see cref="BrokenCircuitException"/> without calling the action.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteAsync(
            Func<CancellationToken, Task<HttpResponseMessage>> action,
            CancellationToken cancellationToken = default)
        {
            // The action goes in as state for a static lambda, so no closure is built per call.
            // The token the action receives comes from the pipeline, and the timeout strategy
            // cancels it once an attempt runs too long. When retries run out on a transient
            // status, that last response is returned rather than thrown.
            return await _pipeline.ExecuteAsync(
                static async (act, ct) => await act(ct).ConfigureAwait(false),
                action, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Polly's Isolated state is folded into Open, so callers see three states instead of four.
        /// </summary>
        public ResilienceStatus GetStatus() => new()
        {
            CircuitState = _circuitState.CircuitState switch
            {
                Polly.CircuitBreaker.CircuitState.Open or Polly.CircuitBreaker.CircuitState.Isolated => CircuitState.Open,
                Polly.CircuitBreaker.CircuitState.HalfOpen => CircuitState.HalfOpen,
                _ => CircuitState.Closed
            }
        };
    }

    /// <summary>Read-only snapshot of the pipeline's state.</summary>
    public class ResilienceStatus
    {
        public CircuitState CircuitState { get; init; }
    }

    public class RetryEventArgs : EventArgs
    {
        public RetryEventArgs(int attemptNumber, TimeSpan delay, Exception? exception, HttpStatusCode? statusCode)
        {
            AttemptNumber = attemptNumber;
            Delay = delay;
            Exception = exception;
            StatusCode = statusCode;
        }

        /// <summary>1 for the first retry.</summary>
        public int AttemptNumber { get; }
        /// <summary>
        /// The wait before this retry, as the delay generator computed it.
        /// </summary>
        public TimeSpan Delay { get; }
        public Exception? Exception { get; }
        public HttpStatusCode? StatusCode { get; }
    }

    public class CircuitBreakerEventArgs : EventArgs
    {
        public CircuitBreakerEventArgs(CircuitState state, TimeSpan? breakDuration)
        {
            State = state;
            BreakDuration = breakDuration;
        }

        /// <summary>
        /// The state just entered.
        /// </summary>
        public CircuitState State { get; }
        /// <summary>Set only when the circuit opens.</summary>
        public TimeSpan? BreakDuration { get; }
    }

    public class TimeoutEventArgs : EventArgs
    {
        public TimeoutEventArgs(TimeSpan timeout) => Timeout = timeout;

        /// <summary>
        /// The per-attempt limit that was exceeded, from TimeoutSeconds.
        /// </summary>
        public TimeSpan Timeout { get; }
    }
}
