using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Api.Resilience;
using Microsoft.Extensions.Logging.Abstractions;

namespace ClinicManager.Api;

/// <summary>
/// HTTP API client for cloud operations (partial class).
/// Each domain area is split into its own partial file: ApiClient.{Domain}.cs
/// </summary>
public partial class ApiClient
{
}
