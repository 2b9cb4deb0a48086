/*
 * Wraps one HttpClient so every GET, POST, PUT and DELETE runs through an ApiResiliencePipeline,
 * is timed into ApiMetrics, and maps JSON bodies with snake_case names. The plain methods return
 * default or false on a non-success status and let exceptions escape. The WithResult variants turn
 * both error statuses and exceptions into an ApiResult carrying a status code and message.
 * Pipeline retry, circuit and timeout events are re-raised with this client as the sender, and the
 * bearer token set here is shared by all later requests until cleared.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace ClinicManager.Api.Resilience
{
    public class ResilientHttpClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly ApiResiliencePipeline _resiliencePipeline;
        private readonly ApiRequestLogger _requestLogger;
        private readonly ApiMetrics _metrics;
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly ILogger? _logger;
        private bool _disposed;

        public event EventHandler<RetryEventArgs>? OnRetry;
        public event EventHandler<CircuitBreakerEventArgs>? OnCircuitStateChanged;
        public event EventHandler<TimeoutEventArgs>? OnTimeout;

        public ApiMetrics Metrics => _metrics;
        /// <summary>
        /// Fetched from the pipeline anew on each read.
        /// </summary>
        public ResilienceStatus ResilienceStatus => _resiliencePipeline.GetStatus();

        /// <summary>
        /// The HttpClient timeout is twice the configured TimeoutSeconds, using default options
        /// when none are given; TimeoutSeconds 15 gives a 30-second limit. The options value
        /// itself, null or not, goes unchanged to the pipeline, and trailing slashes are trimmed
        /// from baseUrl.
        /// </summary>
        public ResilientHttpClient(string baseUrl, ApiResilienceOptions? options = null, ILogger? logger = null)
        {
            _logger = logger;
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.TrimEnd('/')),
                Timeout = TimeSpan.FromSeconds((options ?? new ApiResilienceOptions()).TimeoutSeconds * 2d)
            };

            _resiliencePipeline = new ApiResiliencePipeline(options, logger);
            _requestLogger = new ApiRequestLogger(logger, false, false, 1000);
            _metrics = new ApiMetrics();
            // Reads match property names regardless of case and writes use lower snake_case, so a
            // property ConversationRef is sent as conversation_ref.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };

            // Each pipeline event is re-raised with this client as sender, so subscribers never
            // see the pipeline object.
            _resiliencePipeline.OnRetry += (s, e) => OnRetry?.Invoke(this, e);
            _resiliencePipeline.OnCircuitStateChanged += (s, e) => OnCircuitStateChanged?.Invoke(this, e);
            _resiliencePipeline.OnTimeout += (s, e) => OnTimeout?.Invoke(this, e);
        }

        /// <summary>
        /// Replaces any earlier token on the default headers, so it applies to every request sent
        /// afterwards by any method here.
        /// </summary>
        public void SetAuthorizationHeader(string token)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        public void ClearAuthorizationHeader()
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// Returns default, null for reference types, on a non-success status without reading the
        /// body; exceptions from the pipeline or from JSON reading reach the caller.
        /// </summary>
        public async Task<T?> GetAsync<T>(string endpoint, CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(
                ct => _httpClient.GetAsync(endpoint, ct),
                cancellationToken);

            if (!response.IsSuccessStatusCode)
                return default;

            return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
        }

        /// <summary>
        /// An error status becomes Failure with that status and the extracted message, and every
        /// exception, cancellation included, becomes Failure with status code 0. A JSON body of
        /// null still yields Success with null Data.
        /// </summary>
        public async Task<ApiResult<T>> GetWithResultAsync<T>(string endpoint, CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await ExecuteAsync(
                    ct => _httpClient.GetAsync(endpoint, ct),
                    cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = (int)response.StatusCode;
                    var errorMessage = await GetErrorMessage(response);
                    return ApiResult<T>.Failure(statusCode, errorMessage);
                }

                var data = await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
                return ApiResult<T>.Success(data!);
            }
            catch (Exception ex)
            {
                return ApiResult<T>.Failure(0, ex.Message, ex);
            }
        }

        /// <summary>
        /// Same error handling as GetAsync: default on a non-success status, exceptions rethrown.
        /// </summary>
        public async Task<T?> PostAsync<T>(string endpoint, object? data = null, CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(
                ct => _httpClient.PostAsJsonAsync(endpoint, data, _jsonOptions, ct),
                cancellationToken);

            if (!response.IsSuccessStatusCode)
                return default;

            return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
        }

        /// <summary>
        /// Mirrors GetWithResultAsync for POST, including status 0 for caught exceptions.
        /// </summary>
        public async Task<ApiResult<T>> PostWithResultAsync<T>(string endpoint, object? data = null, CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await ExecuteAsync(
                    ct => _httpClient.PostAsJsonAsync(endpoint, data, _jsonOptions, ct),
                    cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = (int)response.StatusCode;
                    var errorMessage = await GetErrorMessage(response);
                    return ApiResult<T>.Failure(statusCode, errorMessage);
                }

                var responseData = await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
                return ApiResult<T>.Success(responseData!);
            }
            catch (Exception ex)
            {
                return ApiResult<T>.Failure(0, ex.Message, ex);
            }
        }

        public async Task<T?> PutAsync<T>(string endpoint, object data, CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(
                ct => _httpClient.PutAsJsonAsync(endpoint, data, _jsonOptions, ct),
                cancellationToken);

            if (!response.IsSuccessStatusCode)
                return default;

            return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
        }

        /// <summary>
        /// Reports only whether the status was a success; the body is ignored and exceptions
        /// propagate.
        /// </summary>
        public async Task<bool> DeleteAsync(string endpoint, CancellationToken cancellationToken = default)
        {
            var response = await ExecuteAsync(
                ct => _httpClient.DeleteAsync(endpoint, ct),
                cancellationToken);

            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Shared path for every verb. The stopwatch spans the whole pipeline call, so elapsed time
        /// includes any retries it performs. An error status counts as a failure in metrics but the
        /// response is still returned; an exception is recorded as a failure and rethrown
        /// unchanged.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteAsync(
            Func<CancellationToken, Task<HttpResponseMessage>> action,
            CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var response = await _resiliencePipeline.ExecuteAsync(action, cancellationToken);
                stopwatch.Stop();

                if (response.IsSuccessStatusCode)
                    _metrics.RecordSuccess(stopwatch.Elapsed);
                else
                    _metrics.RecordFailure(stopwatch.Elapsed);

                return response;
            }
            catch (Exception)
            {
                stopwatch.Stop();
                _metrics.RecordFailure(stopwatch.Elapsed);
                throw;
            }
        }

        /// <summary>
        /// A JSON string property message wins over error; if the chosen property is JSON null,
        /// ReasonPhrase or Unknown error is used. An empty body, invalid JSON or a non-string
        /// property ends in the empty catch, falling back to ReasonPhrase or text such as HTTP 503.
        /// </summary>
        private async Task<string> GetErrorMessage(HttpResponseMessage response)
        {
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(content))
                {
                    var errorDoc = JsonDocument.Parse(content);
                    if (errorDoc.RootElement.TryGetProperty("message", out var messageProp))
                        return messageProp.GetString() ?? response.ReasonPhrase ?? "Unknown error";
                    if (errorDoc.RootElement.TryGetProperty("error", out var errorProp))
                        return errorProp.GetString() ?? response.ReasonPhrase ?? "Unknown error";
                }
            }
            catch { }

            return response.ReasonPhrase ?? $"HTTP {(int)response.StatusCode}";
        }

        /// <summary>
        /// The flag makes repeated calls harmless; only the HttpClient is released.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// On success StatusCode is fixed at 200 whatever the server sent, such as 201; on failure it
    /// is the HTTP status, or 0 when an exception was caught.
    /// </summary>
    public class ApiResult<T>
    {
        public bool IsSuccess { get; private set; }
        public T? Data { get; private set; }
        public int StatusCode { get; private set; }
        public string? ErrorMessage { get; private set; }
        public Exception? Exception { get; private set; }

        private ApiResult() { }

        public static ApiResult<T> Success(T data) => new()
        {
            IsSuccess = true,
            Data = data,
            StatusCode = 200
        };

        public static ApiResult<T> Failure(int statusCode, string errorMessage, Exception? exception = null) => new()
        {
            IsSuccess = false,
            StatusCode = statusCode,
            ErrorMessage = errorMessage,
            Exception = exception
        };

        /// <summary>
        /// Runs exactly one callback; a failure with a null message passes Unknown error to
        /// onFailure.
        /// </summary>
        public TResult Match<TResult>(Func<T, TResult> onSuccess, Func<string, TResult> onFailure)
        {
            if (IsSuccess)
                return onSuccess(Data!);

            return onFailure(ErrorMessage ?? "Unknown error");
        }
    }
}
