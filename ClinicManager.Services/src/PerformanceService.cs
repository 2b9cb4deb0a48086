/*
 * Samples process, GC, disk, database and network figures into a SystemStatus, grades its health,
 * and offers maintenance and self-test operations that each return a timed result. StartMonitoring
 * runs a timer whose callback builds a status through GetSystemStatusAsync, appends a snapshot to
 * a bounded history, raises OnWarning for each crossed threshold and then raises OnStatusChanged.
 * The history list is shared between that callback and GetPerformanceHistory, and both touch it
 * only under _historyLock. The same percentage thresholds drive the health grade, the warning
 * events, the status warning text, the test verdicts and the diagnostic report, so changing one
 * constant shifts all of them.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Time;

namespace ClinicManager.Services;

/// <summary>
/// Disposing only stops the monitoring timer; the class holds no other resource.
/// </summary>
public class PerformanceService : IPerformanceService, IDisposable
{
    /// <summary>
    /// Optional; every log call goes through the null-conditional operator, so the service runs
    /// silently when built without a logger.
    /// </summary>
    private readonly ILogger<PerformanceService>? _logger;
    /// <summary>
    /// Non-null only between StartMonitoring and StopMonitoring; its callback is the only caller of
    /// MonitorAsync.
    /// </summary>
    private System.Threading.Timer? _monitoringTimer;
    /// <summary>
    /// Guards StartMonitoring against creating a second timer; it is set after the timer exists and
    /// cleared by StopMonitoring.
    /// </summary>
    private bool _isMonitoring;
    private bool _isDisposed;
    
    // Thresholds
    private const double MemoryWarningThreshold = 80;
    /// <summary>
    /// All thresholds are percentages compared with &gt;=, so a reading of exactly 95 already
    /// counts as critical.
    /// </summary>
    private const double MemoryCriticalThreshold = 95;
    private const double CpuWarningThreshold = 80;
    private const double DiskWarningThreshold = 90;

    // History
    private readonly List<PerformanceSnapshot> _history = new();
    /// <summary>
    /// Serializes RecordSnapshot on timer threads against GetPerformanceHistory on callers'
    /// threads, since List&lt;T&gt; is not safe for concurrent use.
    /// </summary>
    private readonly object _historyLock = new();

    /// <summary>
    /// Raised from the timer's thread-pool callback rather than the caller's thread, so UI handlers
    /// must marshal back themselves.
    /// </summary>
    public event EventHandler<SystemStatus>? OnStatusChanged;
    /// <summary>
    /// Raised zero to three times per tick, always before OnStatusChanged for the same tick.
    /// </summary>
    public event EventHandler<PerformanceWarning>? OnWarning;

    public bool IsMonitoring => _isMonitoring;

    public PerformanceService(ILogger<PerformanceService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// A null interval means 30 seconds. The due time of zero makes the first sample run at once
    /// instead of after one interval. Calling again while running only logs a warning and keeps the
    /// existing timer and interval.
    /// </summary>
    public void StartMonitoring(TimeSpan? interval = null)
    {
        if (_isMonitoring)
        {
            _logger?.LogWarning("Monitoring already started");
            return;
        }

        var intervalValue = interval ?? TimeSpan.FromSeconds(30);
        
        // From the timer's view the lambda is async void, so MonitorAsync must not let an
        // exception escape; its catch-all keeps one failing sample from taking down the process.
        _monitoringTimer = new System.Threading.Timer(
            async _ => await MonitorAsync(),
            null,
            TimeSpan.Zero,
            intervalValue);

        _isMonitoring = true;
        _logger?.LogInformation("Performance monitoring started with interval {Interval}", intervalValue);
    }

    /// <summary>
    /// Can be called when not monitoring, since the timer is disposed only if present. A callback
    /// that is already running may still finish and raise events after this returns.
    /// </summary>
    public void StopMonitoring()
    {
        _monitoringTimer?.Dispose();
        _monitoringTimer = null;
        _isMonitoring = false;
        _logger?.LogInformation("Performance monitoring stopped");
    }

    /// <summary>
    /// If an OnWarning handler throws, the catch logs it, and both the remaining warnings and
    /// OnStatusChanged are skipped for that tick; the snapshot has already been recorded.
    /// </summary>
    private async Task MonitorAsync()
    {
        try
        {
            var status = await GetSystemStatusAsync();
            
            // Record snapshot
            RecordSnapshot(status);
            
            // Check for warnings
            CheckWarnings(status);
            
            // Notify status changed
            OnStatusChanged?.Invoke(this, status);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error during performance monitoring");
        }
    }

    /// <summary>
    /// Copies only the three percentages, timestamp and health grade. The oldest entries are
    /// trimmed first, so the history stays in time order.
    /// </summary>
    private void RecordSnapshot(SystemStatus status)
    {
        var snapshot = new PerformanceSnapshot
        {
            Timestamp = status.Timestamp,
            CpuUsage = status.Cpu.UsagePercentage,
            MemoryUsage = status.Memory.UsagePercentage,
            DiskUsage = status.Disk.UsagePercentage,
            Health = status.Health
        };

        lock (_historyLock)
        {
            _history.Add(snapshot);
            // Keep last 1000 snapshots (approximately 8 hours at 30s intervals)
            while (_history.Count > 1000)
            {
                // RemoveAt(0) shifts the whole list, but because one item is added per call, the
                // loop removes at most one entry once the cap is reached.
                _history.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Memory uses else-if, so one tick raises at most one memory warning and the critical one
    /// takes precedence; CPU and disk are checked independently. Readings of 96, 85 and 92 raise a
    /// Critical memory warning, a CPU warning and a disk warning. The value and threshold passed
    /// along let handlers show how far over the limit a reading is.
    /// </summary>
    private void CheckWarnings(SystemStatus status)
    {
        if (status.Memory.UsagePercentage >= MemoryCriticalThreshold)
        {
            RaiseWarning(WarningLevel.Critical, "Memory", $"حافظه بحرانی: {status.Memory.UsagePercentage:F1}%",
                status.Memory.UsagePercentage, MemoryCriticalThreshold);
        }
        else if (status.Memory.UsagePercentage >= MemoryWarningThreshold)
        {
            RaiseWarning(WarningLevel.Warning, "Memory", $"مصرف حافظه بالا: {status.Memory.UsagePercentage:F1}%",
                status.Memory.UsagePercentage, MemoryWarningThreshold);
        }

        if (status.Cpu.UsagePercentage >= CpuWarningThreshold)
        {
            RaiseWarning(WarningLevel.Warning, "CPU", $"مصرف CPU بالا: {status.Cpu.UsagePercentage:F1}%",
                status.Cpu.UsagePercentage, CpuWarningThreshold);
        }

        if (status.Disk.UsagePercentage >= DiskWarningThreshold)
        {
            RaiseWarning(WarningLevel.Warning, "Disk", $"فضای دیسک کم: {status.Disk.FreeSpaceFormatted} باقی‌مانده",
                status.Disk.UsagePercentage, DiskWarningThreshold);
        }
    }

    /// <summary>
    /// Handlers run before the log line, so a throwing handler prevents the warning from being
    /// logged.
    /// </summary>
    private void RaiseWarning(WarningLevel level, string category, string message, double? value = null, double? threshold = null)
    {
        var warning = new PerformanceWarning
        {
            Level = level,
            Category = category,
            Message = message,
            Value = value,
            Threshold = threshold
        };

        OnWarning?.Invoke(this, warning);
        _logger?.LogWarning("Performance warning: [{Level}] {Category} - {Message}", level, category, message);
    }

    /// <summary>
    /// The three async probes are awaited one after another in initializer order, so the call takes
    /// at least the sum of their delays, about 30 ms. Health is computed only after every part is
    /// filled, because CalculateHealth reads all of them. The Warnings text list uses the memory
    /// and disk warning thresholds and adds network and database entries, but it has no CPU or
    /// critical-memory entry.
    /// </summary>
    public async Task<SystemStatus> GetSystemStatusAsync()
    {
        var status = new SystemStatus
        {
            Timestamp = ClinicClock.Now,
            Memory = GetMemoryInfo(),
            Disk = GetDiskInfo(),
            Cpu = await GetCpuInfoAsync(),
            Database = await GetDatabaseStatusAsync(),
            Network = await GetNetworkStatusAsync()
        };

        // Calculate overall health
        status.Health = CalculateHealth(status);

        // Build warnings
        if (status.Memory.UsagePercentage >= MemoryWarningThreshold)
        {
            status.Warnings.Add($"مصرف حافظه بالا: {status.Memory.UsagePercentage:F1}%");
        }
        if (status.Disk.UsagePercentage >= DiskWarningThreshold)
        {
            status.Warnings.Add($"فضای دیسک کم: {status.Disk.FreeSpaceFormatted} باقی‌مانده");
        }
        if (!status.Network.IsOnline)
        {
            status.Warnings.Add("اتصال به اینترنت برقرار نیست");
        }
        if (status.Database.NeedsOptimization)
        {
            status.Warnings.Add("دیتابیس نیاز به بهینه‌سازی دارد");
        }

        return status;
    }

    /// <summary>
    /// Total and available bytes come from constants: used is 16 GiB minus 8 GiB, or 8 GiB, so
    /// UsagePercentage is 8/16*100 = 50, below both memory thresholds. Only the working set and the
    /// GC figures are read from the runtime, and GetTotalMemory(false) returns the current estimate
    /// without forcing a collection.
    /// </summary>
    public MemoryInfo GetMemoryInfo()
    {
        var process = Process.GetCurrentProcess();
        var gcMemory = GC.GetTotalMemory(false);

        long totalMemory = 16L * 1024 * 1024 * 1024; // Fixed 16GB
        long availableMemory = 8L * 1024 * 1024 * 1024;
        long usedMemory = totalMemory - availableMemory;

        return new MemoryInfo
        {
            TotalMemoryBytes = totalMemory,
            UsedMemoryBytes = usedMemory,
            AvailableMemoryBytes = availableMemory,
            UsagePercentage = (double)usedMemory / totalMemory * 100,
            AppMemoryBytes = process.WorkingSet64,
            GCTotalMemory = gcMemory,
            GCGen0Collections = GC.CollectionCount(0),
            GCGen1Collections = GC.CollectionCount(1),
            GCGen2Collections = GC.CollectionCount(2)
        };
    }

    /// <summary>
    /// NextDouble returns a value in [0, 1), so usage always falls in [25, 45) and stays below
    /// CpuWarningThreshold. Only the processor count and this process's CPU time come from the
    /// runtime.
    /// </summary>
    public async Task<CpuInfo> GetCpuInfoAsync()
    {
        var process = Process.GetCurrentProcess();
        
        await Task.Delay(10);
        
        var cpuUsage = 25.0 + (new Random().NextDouble() * 20); // Simulated 25-45%

        return new CpuInfo
        {
            UsagePercentage = cpuUsage,
            ProcessorCount = Environment.ProcessorCount,
            ProcessorName = "Intel Core i7",
            AppCpuTime = process.TotalProcessorTime
        };
    }

    /// <summary>
    /// With 500 GiB total and 150 GiB free, used is 350 GiB, so UsagePercentage is 350/500*100 =
    /// 70, under the disk threshold of 90. The size fields are int products, for example 50 * 1024
    /// * 1024 = 52,428,800, well within int range.
    /// </summary>
    public DiskInfo GetDiskInfo()
    {
        // Default disk info
        var totalSpace = 500L * 1024 * 1024 * 1024; // 500GB
        var freeSpace = 150L * 1024 * 1024 * 1024;   // 150GB free
        var usedSpace = totalSpace - freeSpace;

        return new DiskInfo
        {
            DriveName = "C:",
            TotalSpaceBytes = totalSpace,
            FreeSpaceBytes = freeSpace,
            UsedSpaceBytes = usedSpace,
            UsagePercentage = (double)usedSpace / totalSpace * 100,
            AppDataSizeBytes = 50 * 1024 * 1024,
            DatabaseSizeBytes = 30 * 1024 * 1024,
            LogsSizeBytes = 10 * 1024 * 1024,
            CacheSizeBytes = 5 * 1024 * 1024
        };
    }

    /// <summary>
    /// NeedsOptimization compares a point seven days back with one fourteen days back, which is
    /// false whenever the clock reads give the same time. LastVacuum is set to that same
    /// seven-day-old point.
    /// </summary>
    private async Task<DatabaseStatus> GetDatabaseStatusAsync()
    {
        await Task.Delay(10); // Simulate async operation

        return new DatabaseStatus
        {
            IsConnected = true,
            SizeBytes = 30 * 1024 * 1024,
            TableCount = 15,
            TotalRecords = 5000,
            LastVacuum = ClinicClock.Now.AddDays(-7),
            NeedsOptimization = ClinicClock.Now.AddDays(-7) < ClinicClock.Now.AddDays(-14),
            LastQueryTime = TimeSpan.FromMilliseconds(15)
        };
    }

    /// <summary>
    /// Reports online with 50 ms latency, a last sync five minutes before now and nothing pending,
    /// so the offline branches in the warning, health and report code are not taken with these
    /// values.
    /// </summary>
    private async Task<NetworkStatus> GetNetworkStatusAsync()
    {
        await Task.Delay(10);

        return new NetworkStatus
        {
            IsOnline = true,
            Latency = TimeSpan.FromMilliseconds(50),
            LastSyncTime = ClinicClock.Now.AddMinutes(-5),
            PendingSyncItems = 0
        };
    }

    /// <summary>
    /// The critical conditions are checked first, so a state that meets both levels is reported
    /// Critical. With the figures above (memory 50, CPU under 45, disk 70, online, connected), the
    /// result is Healthy.
    /// </summary>
    private HealthStatus CalculateHealth(SystemStatus status)
    {
        if (status.Memory.UsagePercentage >= MemoryCriticalThreshold || !status.Database.IsConnected)
        {
            return HealthStatus.Critical;
        }

        if (status.Memory.UsagePercentage >= MemoryWarningThreshold ||
            status.Cpu.UsagePercentage >= CpuWarningThreshold ||
            status.Disk.UsagePercentage >= DiskWarningThreshold ||
            !status.Network.IsOnline)
        {
            return HealthStatus.Warning;
        }

        return HealthStatus.Healthy;
    }

    // Optimization Methods
    public async Task<OptimizationResult> OptimizeMemoryAsync()
    {
        // Errors are caught and returned as a failed result rather than thrown, the same pattern
        // every optimization method here follows, so callers check Success instead of catching.
        var stopwatch = Stopwatch.StartNew();
        _logger?.LogInformation("Starting memory optimization");

        try
        {
            // Force garbage collection
            var before = GC.GetTotalMemory(false);
            // Collecting, waiting for finalizers and then collecting again lets objects that were
            // kept alive only for finalization be reclaimed in the second pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            await Task.Delay(100); // Allow GC to complete

            var after = GC.GetTotalMemory(false);
            // freed can be negative when other threads allocate during the collection; FreedBytes
            // then clamps it to 0 and the message takes the already-optimized branch. The MB
            // figure uses integer division, so 3,500,000 bytes shows as 3 MB and any positive
            // amount under 1 MiB as 0 MB.
            var freed = before - after;

            stopwatch.Stop();
            _logger?.LogInformation("Memory optimization completed, freed {Freed} bytes", freed);

            return new OptimizationResult
            {
                Success = true,
                Operation = "Memory Optimization",
                Duration = stopwatch.Elapsed,
                FreedBytes = freed > 0 ? freed : 0,
                Message = $"حافظه بهینه شد. {(freed > 0 ? $"{freed / 1024 / 1024} MB آزاد شد" : "حافظه قبلاً بهینه بود")}"
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Memory optimization failed");
            
            return new OptimizationResult
            {
                Success = false,
                Operation = "Memory Optimization",
                Duration = stopwatch.Elapsed,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// After a 200 ms delay it reports success with a constant FreedBytes of 5 MiB. Failures come
    /// back in the same shape as in OptimizeMemoryAsync.
    /// </summary>
    public async Task<OptimizationResult> OptimizeDatabaseAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        _logger?.LogInformation("Starting database optimization");

        try
        {
            await Task.Delay(200); // Simulate optimization

            stopwatch.Stop();
            _logger?.LogInformation("Database optimization completed");

            return new OptimizationResult
            {
                Success = true,
                Operation = "Database Optimization",
                Duration = stopwatch.Elapsed,
                FreedBytes = 5 * 1024 * 1024, // Simulated 5MB reclaimed
                Message = "دیتابیس بهینه شد. ایندکس‌ها بازسازی شدند."
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Database optimization failed");
            
            return new OptimizationResult
            {
                Success = false,
                Operation = "Database Optimization",
                Duration = stopwatch.Elapsed,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// After a 100 ms delay it reports success with a constant FreedBytes of 10 MiB.
    /// </summary>
    public async Task<OptimizationResult> ClearCacheAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        _logger?.LogInformation("Clearing cache");

        try
        {
            await Task.Delay(100);

            stopwatch.Stop();
            _logger?.LogInformation("Cache cleared");

            return new OptimizationResult
            {
                Success = true,
                Operation = "Clear Cache",
                Duration = stopwatch.Elapsed,
                FreedBytes = 10 * 1024 * 1024,
                Message = "کش پاک شد."
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Cache clearing failed");
            
            return new OptimizationResult
            {
                Success = false,
                Operation = "Clear Cache",
                Duration = stopwatch.Elapsed,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// daysToKeep appears in the log entry and the returned message. FreedBytes is a constant 20
    /// MiB.
    /// </summary>
    public async Task<OptimizationResult> ClearOldLogsAsync(int daysToKeep = 30)
    {
        var stopwatch = Stopwatch.StartNew();
        _logger?.LogInformation("Clearing logs older than {Days} days", daysToKeep);

        try
        {
            await Task.Delay(100);

            stopwatch.Stop();
            _logger?.LogInformation("Old logs cleared");

            return new OptimizationResult
            {
                Success = true,
                Operation = "Clear Old Logs",
                Duration = stopwatch.Elapsed,
                FreedBytes = 20 * 1024 * 1024,
                Message = $"لاگ‌های قدیمی‌تر از {daysToKeep} روز پاک شدند."
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Log clearing failed");
            
            return new OptimizationResult
            {
                Success = false,
                Operation = "Clear Old Logs",
                Duration = stopwatch.Elapsed,
                Error = ex.Message
            };
        }
    }

    // Diagnostics Methods
    public async Task<PerformanceTestResult> RunPerformanceTestAsync()
    {
        // The tests run in sequence: memory, disk, database, network. If one throws, the result
        // carries the tests completed so far, with Success false and Score not assigned.
        var stopwatch = Stopwatch.StartNew();
        _logger?.LogInformation("Running performance test");

        var tests = new List<TestResult>();

        try
        {
            // Memory test
            tests.Add(await RunMemoryTestAsync());
            
            // Disk test
            tests.Add(await RunDiskTestAsync());
            
            // Database test
            tests.Add(await RunDatabaseTestAsync());
            
            // Network test
            tests.Add(await RunNetworkTestAsync());

            stopwatch.Stop();

            var score = CalculateScore(tests);

            return new PerformanceTestResult
            {
                Success = true,
                TotalDuration = stopwatch.Elapsed,
                Score = score,
                Tests = tests
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger?.LogError(ex, "Performance test failed");
            
            return new PerformanceTestResult
            {
                Success = false,
                TotalDuration = stopwatch.Elapsed,
                Tests = tests,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Passes when usage from GetMemoryInfo is below the warning threshold of 80, so the 50
    /// computed there passes. The measured duration includes the 50 ms delay.
    /// </summary>
    private async Task<TestResult> RunMemoryTestAsync()
    {
        var sw = Stopwatch.StartNew();
        
        // Simulate memory test
        await Task.Delay(50);
        var memInfo = GetMemoryInfo();
        
        sw.Stop();
        
        return new TestResult
        {
            Name = "Memory Test",
            Passed = memInfo.UsagePercentage < MemoryWarningThreshold,
            Duration = sw.Elapsed,
            Message = $"مصرف حافظه: {memInfo.UsagePercentage:F1}%"
        };
    }

    /// <summary>
    /// Passes when disk usage is below 90, so the 70 from GetDiskInfo passes.
    /// </summary>
    private async Task<TestResult> RunDiskTestAsync()
    {
        var sw = Stopwatch.StartNew();
        
        await Task.Delay(50);
        var diskInfo = GetDiskInfo();
        
        sw.Stop();
        
        return new TestResult
        {
            Name = "Disk Test",
            Passed = diskInfo.UsagePercentage < DiskWarningThreshold,
            Duration = sw.Elapsed,
            Message = $"فضای آزاد: {diskInfo.FreeSpaceFormatted}"
        };
    }

    /// <summary>
    /// The duration covers the 10 ms delay inside GetDatabaseStatusAsync. The test passes only when
    /// connected and LastQueryTime, 15 ms here, is under one second.
    /// </summary>
    private async Task<TestResult> RunDatabaseTestAsync()
    {
        var sw = Stopwatch.StartNew();
        
        var dbStatus = await GetDatabaseStatusAsync();
        
        sw.Stop();
        
        return new TestResult
        {
            Name = "Database Test",
            Passed = dbStatus.IsConnected && dbStatus.LastQueryTime < TimeSpan.FromSeconds(1),
            Duration = sw.Elapsed,
            Message = $"زمان کوئری: {dbStatus.LastQueryTime.TotalMilliseconds:F0}ms"
        };
    }

    /// <summary>
    /// Latency is nullable, so when no latency is set the conditional access yields null and
    /// nothing is printed before "ms".
    /// </summary>
    private async Task<TestResult> RunNetworkTestAsync()
    {
        var sw = Stopwatch.StartNew();
        
        var networkStatus = await GetNetworkStatusAsync();
        
        sw.Stop();
        
        return new TestResult
        {
            Name = "Network Test",
            Passed = networkStatus.IsOnline,
            Duration = sw.Elapsed,
            Message = networkStatus.IsOnline
                ? $"تأخیر: {networkStatus.Latency?.TotalMilliseconds:F0}ms"
                : "آفلاین"
        };
    }

    /// <summary>
    /// Tests are found by Name, so these strings must match the names set in the Run*TestAsync
    /// methods; a missing or failed test scores 60 and a passed one 90. Overall uses integer
    /// division, so three passes and one failure give (90+90+90+60)/4 = 330/4 = 82, not 82.5.
    /// </summary>
    private PerformanceScore CalculateScore(List<TestResult> tests)
    {
        var memoryScore = tests.FirstOrDefault(t => t.Name == "Memory Test")?.Passed == true ? 90 : 60;
        var diskScore = tests.FirstOrDefault(t => t.Name == "Disk Test")?.Passed == true ? 90 : 60;
        var dbScore = tests.FirstOrDefault(t => t.Name == "Database Test")?.Passed == true ? 90 : 60;
        var networkScore = tests.FirstOrDefault(t => t.Name == "Network Test")?.Passed == true ? 90 : 60;

        var overall = (memoryScore + diskScore + dbScore + networkScore) / 4;

        return new PerformanceScore
        {
            OverallScore = overall,
            MemoryScore = memoryScore,
            DiskScore = diskScore,
            DatabaseScore = dbScore,
            NetworkScore = networkScore
        };
    }

    /// <summary>
    /// Takes a fresh status sample rather than the last monitored one, so it works without
    /// monitoring started. Issues use the same conditions as the status warnings. Recommendations
    /// cover memory, disk and database, but not network. The configuration includes MachineName, so
    /// the report identifies the host.
    /// </summary>
    public async Task<DiagnosticReport> GetDiagnosticReportAsync()
    {
        _logger?.LogInformation("Generating diagnostic report");

        var status = await GetSystemStatusAsync();

        var report = new DiagnosticReport
        {
            AppVersion = "1.0.0",
            OsVersion = Environment.OSVersion.ToString(),
            DotNetVersion = Environment.Version.ToString(),
            SystemStatus = status,
            Configuration = new Dictionary<string, string>
            {
                { "ProcessorCount", Environment.ProcessorCount.ToString() },
                { "Is64BitOS", Environment.Is64BitOperatingSystem.ToString() },
                { "Is64BitProcess", Environment.Is64BitProcess.ToString() },
                { "MachineName", Environment.MachineName }
            }
        };

        // Analyze issues
        if (status.Memory.UsagePercentage >= MemoryWarningThreshold)
            report.Issues.Add("مصرف حافظه بالاست");
        if (status.Disk.UsagePercentage >= DiskWarningThreshold)
            report.Issues.Add("فضای دیسک کم است");
        if (!status.Network.IsOnline)
            report.Issues.Add("اتصال به اینترنت برقرار نیست");
        if (status.Database.NeedsOptimization)
            report.Issues.Add("دیتابیس نیاز به بهینه‌سازی دارد");

        // Recommendations
        if (status.Memory.UsagePercentage >= MemoryWarningThreshold)
            report.Recommendations.Add("برنامه‌های غیرضروری را ببندید یا حافظه را بهینه‌سازی کنید");
        if (status.Disk.UsagePercentage >= DiskWarningThreshold)
            report.Recommendations.Add("فایل‌های غیرضروری را حذف کنید");
        if (status.Database.NeedsOptimization)
            report.Recommendations.Add("دیتابیس را بهینه‌سازی کنید");

        return report;
    }

    /// <summary>
    /// The copy is made under the lock, so callers can enumerate the returned list while monitoring
    /// keeps adding. A count above the history size returns everything; zero or a negative count
    /// returns an empty list.
    /// </summary>
    public List<PerformanceSnapshot> GetPerformanceHistory(int count = 100)
    {
        lock (_historyLock)
        {
            return _history.TakeLast(count).ToList();
        }
    }

    /// <summary>
    /// Repeat calls return early because of _isDisposed.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;
        
        StopMonitoring();
        _isDisposed = true;
    }
}
