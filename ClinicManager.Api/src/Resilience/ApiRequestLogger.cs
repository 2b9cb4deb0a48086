/*
 * Writes diagnostic logs for outgoing HTTP calls, masking credential-bearing headers and named
 * fields before anything reaches the logger. WrapWithLogging turns a send delegate into a function
 * that, on each call, creates a correlation id, starts a stopwatch, logs the request and sends it.
 * It then either logs the response with its duration, or logs the exception and rethrows it.
 * Bodies are read and logged only when enabled in the constructor, and every logging method does
 * nothing when no logger was given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Api.Resilience
{
    /// <summary>
    /// مسجل الطلبات والاستجابات لتشخيص المشكلات
    /// </summary>
    public class ApiRequestLogger
    {
        private readonly ILogger? _logger;
        private readonly bool _logRequestBody;
        private readonly bool _logResponseBody;
        private readonly int _maxBodyLength;

        /// <summary>
        /// Body logging is off by default. maxBodyLength caps the masked body text in each entry
        /// and is 1000 characters unless given.
        /// </summary>
        public ApiRequestLogger(
            ILogger? logger = null,
            bool logRequestBody = false,
            bool logResponseBody = false,
            int maxBodyLength = 1000)
        {
            _logger = logger;
            _logRequestBody = logRequestBody;
            _logResponseBody = logResponseBody;
            _maxBodyLength = maxBodyLength;
        }

        public async Task LogRequestAsync(HttpRequestMessage request, Guid correlationId)
        {
            if (_logger == null) return;

            var sb = new StringBuilder();
            sb.AppendLine("=== API Request [" + correlationId + "] ===");
            sb.AppendLine("Method: " + request.Method);
            sb.AppendLine("URL: " + MaskSensitiveData(request.RequestUri?.ToString() ?? ""));
            sb.AppendLine("Headers:");
            
            foreach (var header in request.Headers)
            {
                var value = SensitiveHeaders.Contains(header.Key) ? "***MASKED***" : string.Join(", ", header.Value);
                sb.AppendLine("  " + header.Key + ": " + value);
            }

            if (_logRequestBody && request.Content != null)
            {
                var body = await request.Content.ReadAsStringAsync();
                var maskedBody = MaskSensitiveData(body);
                // Masking runs before truncation because a cut through a quoted value would stop
                // the pattern from matching it. With the default limit of 1000, a 1500-character
                // masked body keeps its first 1000 characters followed by "...[truncated]".
                if (maskedBody.Length > _maxBodyLength)
                    maskedBody = maskedBody.Substring(0, _maxBodyLength) + "...[truncated]";
                sb.AppendLine("Body: " + maskedBody);
            }

            _logger.LogDebug("{RequestLog}", sb.ToString());
        }

        public async Task LogResponseAsync(HttpResponseMessage response, Guid correlationId, TimeSpan duration)
        {
            if (_logger == null) return;

            var sb = new StringBuilder();
            sb.AppendLine("=== API Response [" + correlationId + "] ===");
            sb.AppendLine("Status: " + (int)response.StatusCode + " " + response.StatusCode);
            sb.AppendLine("Duration: " + duration.TotalMilliseconds.ToString("F2") + "ms");
            sb.AppendLine("Headers:");
            
            foreach (var header in response.Headers)
            {
                var value = SensitiveHeaders.Contains(header.Key) ? "***MASKED***" : string.Join(", ", header.Value);
                sb.AppendLine("  " + header.Key + ": " + value);
            }

            if (_logResponseBody && response.Content != null)
            {
                var body = await response.Content.ReadAsStringAsync();
                var maskedBody = MaskSensitiveData(body);
                if (maskedBody.Length > _maxBodyLength)
                    maskedBody = maskedBody.Substring(0, _maxBodyLength) + "...[truncated]";
                sb.AppendLine("Body: " + maskedBody);
            }

            // Responses without a 2xx status log at Warning and successful ones at Debug, so
            // failures still appear when Debug output is filtered out.
            var logLevel = response.IsSuccessStatusCode ? LogLevel.Debug : LogLevel.Warning;
            _logger.Log(logLevel, "{ResponseLog}", sb.ToString());
        }

        public void LogError(Exception exception, Guid correlationId, TimeSpan duration)
        {
            _logger?.LogError(exception, "API Request Failed [{CorrelationId}] after {Duration}ms: {Message}", 
                correlationId, 
                duration.TotalMilliseconds, 
                exception.Message);
        }

        /// <summary>
        /// Applies two case-insensitive patterns per field name: a JSON-style "name": "value" pair
        /// with a quoted string value, and name=value ending at &amp; or whitespace. For example,
        /// {"Password": "x"} becomes {"Password": "***MASKED***"} and token=abc&amp;id=1 becomes
        /// token=***MASKED***&amp;id=1. Names are inserted into the pattern unescaped, so any name
        /// added to the list is read as regex syntax.
        /// </summary>
        private string MaskSensitiveData(string data)
        {
            foreach (var field in SensitiveFields)
            {
                data = Regex.Replace(data, "(\"" + field + "\"\\s*:\\s*)\"[^\"]*\"", 
                    "$1\"***MASKED***\"", RegexOptions.IgnoreCase);
                data = Regex.Replace(data, "(" + field + "=)[^&\\s]*", 
                    "$1***MASKED***", RegexOptions.IgnoreCase);
            }
            return data;
        }

        public Func<CancellationToken, Task<HttpResponseMessage>> WrapWithLogging(
            HttpRequestMessage request,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> sendAsync)
        {
            // Each call of the returned function gets its own correlation id and stopwatch, so
            // several calls log each attempt separately. LogRequestAsync runs inside the try, so a
            // failure while logging the request is also logged and rethrown. The bare throw keeps
            // the original stack trace.
            return async (ct) =>
            {
                var correlationId = Guid.NewGuid();
                var stopwatch = Stopwatch.StartNew();

                try
                {
                    await LogRequestAsync(request, correlationId);
                    var response = await sendAsync(request, ct);
                    stopwatch.Stop();
                    await LogResponseAsync(response, correlationId, stopwatch.Elapsed);
                    return response;
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    LogError(ex, correlationId, stopwatch.Elapsed);
                    throw;
                }
            };
        }

        /// <summary>
        /// Header names are compared case-insensitively, and a matching header is logged as
        /// ***MASKED*** in place of its values.
        /// </summary>
        private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Authorization",
            "X-Api-Key",
            "Cookie",
            "Set-Cookie"
        };

        private static readonly HashSet<string> SensitiveFields = new(StringComparer.OrdinalIgnoreCase)
        {
            "password",
            "token",
            "secret",
            "access_token",
            "refresh_token",
            "api_key"
        };
    }
}
