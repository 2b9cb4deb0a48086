using Microsoft.Extensions.Logging;

namespace ClinicManager.Api.Resilience
{
    /// <summary>
    /// إعدادات المرونة لاستدعاءات API
    /// </summary>
    public class ApiResilienceOptions
    {
        /// <summary>
        /// عدد محاولات إعادة المحاولة عند الفشل (الافتراضي: 3)
        /// </summary>
        public int RetryCount { get; set; } = 3;

        /// <summary>
        /// مدة التأخير الأولية بين محاولات إعادة المحاولة بالثواني (الافتراضي: 1)
        /// </summary>
        public double RetryBaseDelaySeconds { get; set; } = 1.0;

        /// <summary>
        /// مضاعف التأخير الأسي بين المحاولات (الافتراضي: 2)
        /// </summary>
        public double RetryBackoffMultiplier { get; set; } = 2.0;

        /// <summary>
        /// الحد الأقصى للتأخير بين المحاولات بالثواني (الافتراضي: 30)
        /// </summary>
        public double RetryMaxDelaySeconds { get; set; } = 30.0;

        /// <summary>
        /// عدد الأخطاء المتتالية قبل فتح الدائرة (الافتراضي: 5)
        /// </summary>
        public int CircuitBreakerFailureThreshold { get; set; } = 5;

        /// <summary>
        /// مدة النافذة الزمنية لاحتساب الفشل بالثواني (الافتراضي: 30)
        /// </summary>
        public double CircuitBreakerSamplingDurationSeconds { get; set; } = 30.0;

        /// <summary>
        /// مدة بقاء الدائرة مفتوحة بالثواني (الافتراضي: 30)
        /// </summary>
        public double CircuitBreakerBreakDurationSeconds { get; set; } = 30.0;

        /// <summary>
        /// نسبة الفشل المقبولة (0.0 - 1.0) (الافتراضي: 0.5)
        /// </summary>
        public double CircuitBreakerFailureRatio { get; set; } = 0.5;

        /// <summary>
        /// مهلة الطلب بالثواني (الافتراضي: 30)
        /// </summary>
        public double TimeoutSeconds { get; set; } = 30.0;

        /// <summary>
        /// مهلة الطلبات طويلة المدى بالثواني (الافتراضي: 120)
        /// </summary>
        public double LongOperationTimeoutSeconds { get; set; } = 120.0;

        /// <summary>
        /// تفعيل التسجيل (الافتراضي: true)
        /// </summary>
        public bool EnableLogging { get; set; } = true;

        /// <summary>
        /// تفعيل المقاييس (الافتراضي: true)
        /// </summary>
        public bool EnableMetrics { get; set; } = true;
    }
}
