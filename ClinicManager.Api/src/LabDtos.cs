/*
 * Carries lab-test data as JSON: a request to record an in-clinic test with optional immediate
 * payment, a test price list, a paged list of recent tests, and the results of creating a test and
 * applying a tariff. Properties with a JsonPropertyName use that snake_case name on the wire, and
 * the rest follow the serializer's naming options. Two Guid marks on the request never reach the
 * JSON.
 */
using System.Text.Json.Serialization;
namespace ClinicManager.Api;

/// <summary>
/// In-clinic assignment (CreateInClinicTestPayloadSchema). The central API supplies the
/// immediate-payment Y/N + POS/cash line itself; the manager never sends a financial record.
/// </summary>
public sealed class InClinicTestRequestDto
{
    [JsonPropertyName("client_id")] public int ClientId { get; set; }
    [JsonPropertyName("therapist_id")] public int? TherapistId { get; set; }
    [JsonPropertyName("definition_key")] public string DefinitionKey { get; set; } = "";
    [JsonPropertyName("test_date")] public string TestDate { get; set; } = "";
    /// <summary>
    /// Amount is a whole-number long here, while the response types carry amounts as decimal; with
    /// no JsonPropertyName, its wire name follows the serializer's naming policy.
    /// </summary>
    public long Amount { get; set; }
    [JsonPropertyName("immediate_payment")] public bool ImmediatePayment { get; set; }
    /// <summary>
    /// Defaults to "pos" when neither the caller nor the JSON sets a method.
    /// </summary>
    [JsonPropertyName("payment_method")] public string PaymentMethod { get; set; } = "pos";
    [JsonPropertyName("payment_date")] public string? PaymentDate { get; set; }
    [JsonPropertyName("request_id")] public Guid RequestId { get; set; }

    // Offline replay marks (see RequestMutationOutbox). The stripped body is replayed after sync,
    // so the API cannot read these from Idempotency-Key; never serialized as a request field.
    [JsonIgnore] public Guid ClientLocalId { get; set; }
    [JsonIgnore] public Guid? TherapistLocalId { get; set; }
}

public sealed class TestPriceDto
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Nullable, so a key can be listed with no price, and a missing amount deserializes as null
    /// rather than zero.
    /// </summary>
    public decimal? Amount { get; set; }
    public int? Version { get; set; }
}

public sealed class TestPriceListDto
{
    /// <summary>
    /// Starts as an empty list, so a response without items yields an empty list instead of null.
    /// </summary>
    public List<TestPriceDto> Items { get; set; } = [];
}

public sealed class RecentTestDto
{
    [JsonPropertyName("instance_id")] public int InstanceId { get; set; }
    [JsonPropertyName("charge_id")] public int? ChargeId { get; set; }
    [JsonPropertyName("client_id")] public int ClientId { get; set; }
    [JsonPropertyName("client_name")] public string ClientName { get; set; } = "";
    [JsonPropertyName("therapist_id")] public int? TherapistId { get; set; }
    [JsonPropertyName("therapist_name")] public string? TherapistName { get; set; }
    [JsonPropertyName("assigned_by_name")] public string? AssignedByName { get; set; }
    [JsonPropertyName("recorded_in_clinic")] public bool RecordedInClinic { get; set; }
    [JsonPropertyName("completed_at")] public DateTime? CompletedAt { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("definition_key")] public string? DefinitionKey { get; set; }
    public string Title { get; set; } = "";
    public bool Completed { get; set; }
    public bool Paid { get; set; }
    /// <summary>
    /// Amount may be null, while Received and Due are non-nullable and become zero when absent, so
    /// an unpriced test still reports 0 received and 0 due.
    /// </summary>
    public decimal? Amount { get; set; }
    public decimal Received { get; set; }
    public decimal Due { get; set; }
    [JsonPropertyName("price_configured")] public bool PriceConfigured { get; set; }
}

public sealed class RecentTestListDto
{
    public int Total { get; set; }
    /// <summary>
    /// Falls back to 20 when the response omits page_size; Page and Total have no fallback and stay
    /// 0.
    /// </summary>
    [JsonPropertyName("page_size")] public int PageSize { get; set; } = 20;
    public int Page { get; set; }
    public List<RecentTestDto> Items { get; set; } = [];
}

public sealed class InClinicTestResponseDto
{
    [JsonPropertyName("instance_id")] public int InstanceId { get; set; }
    [JsonPropertyName("charge_id")] public int? ChargeId { get; set; }
    [JsonPropertyName("client_id")] public int ClientId { get; set; }
    [JsonPropertyName("client_name")] public string ClientName { get; set; } = "";
    [JsonPropertyName("therapist_id")] public int? TherapistId { get; set; }
    [JsonPropertyName("definition_key")] public string DefinitionKey { get; set; } = "";
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>
    /// Completion time arrives here as a raw string, unlike the DateTime? in RecentTestDto, so it
    /// is not parsed during deserialization.
    /// </summary>
    [JsonPropertyName("completed_at")] public string? CompletedAt { get; set; }
    [JsonPropertyName("payment_id")] public int? PaymentId { get; set; }
}

public sealed class ApplyTariffResponseDto
{
    public bool Success { get; set; }
    [JsonPropertyName("instance_id")] public int InstanceId { get; set; }
    public decimal Amount { get; set; }
    [JsonPropertyName("charge_id")] public int? ChargeId { get; set; }
}
