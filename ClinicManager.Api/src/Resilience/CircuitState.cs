/*
 * Names the three states a circuit breaker can be in.
 */
using Microsoft.Extensions.Logging;

namespace ClinicManager.Api.Resilience
{
    public enum CircuitState
    {
        Closed,
        Open,
        HalfOpen
    }
}
