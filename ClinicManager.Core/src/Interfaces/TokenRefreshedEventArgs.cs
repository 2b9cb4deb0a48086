using System;
using System.Security.Claims;

namespace ClinicManager.Core.Interfaces
{
    /// <summary>
    /// وضعیت تازه‌سازی توکن.
    /// </summary>
    public class TokenRefreshedEventArgs : EventArgs
    {
        /// <summary>
        /// Expiry time of the newly issued token.
        /// </summary>
        public DateTime NewExpiration { get; set; }
    }
}
