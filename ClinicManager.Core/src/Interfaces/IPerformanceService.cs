/*
 * Declares performance monitoring: callers start and stop periodic monitoring, read memory, CPU
 * and disk status, run optimizations that each return an OptimizationResult, and subscribe to
 * status and warning events. It extends IDisposable, so whoever owns an instance should dispose
 * it.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for performance monitoring and optimization
/// </summary>
public interface IPerformanceService : IDisposable
{
    // Monitoring lifecycle
    bool IsMonitoring { get; }
    /// <summary>
    /// The interval is optional, so passing null leaves its length to the implementation.
    /// </summary>
    void StartMonitoring(TimeSpan? interval = null);
    void StopMonitoring();
    
    // System status
    Task<SystemStatus> GetSystemStatusAsync();
    MemoryInfo GetMemoryInfo();
    Task<CpuInfo> GetCpuInfoAsync();
    DiskInfo GetDiskInfo();
    
    // Optimization
    Task<OptimizationResult> OptimizeMemoryAsync();
    Task<OptimizationResult> OptimizeDatabaseAsync();
    Task<OptimizationResult> ClearCacheAsync();
    /// <summary>
    /// The retention window defaults to 30 days.
    /// </summary>
    Task<OptimizationResult> ClearOldLogsAsync(int daysToKeep = 30);
    
    // Performance testing
    Task<PerformanceTestResult> RunPerformanceTestAsync();
    
    // History
    List<PerformanceSnapshot> GetPerformanceHistory(int count = 100);
    
    // Diagnostics
    Task<DiagnosticReport> GetDiagnosticReportAsync();
    
    // Events
    event EventHandler<SystemStatus>? OnStatusChanged;
    event EventHandler<PerformanceWarning>? OnWarning;
}
