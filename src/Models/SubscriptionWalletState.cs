/*
 * Holds the persisted wallet, subscription, trial, payment request and server sync state. The
 * three computed members are excluded from JSON and derive access from ServerStatus, the expiry
 * dates and the local DateTime.Now, so they are re-evaluated on every read rather than stored.
 */
using System;
using System.Text.Json.Serialization;

namespace Quotation_Generator.Models
{
    public sealed class SubscriptionWalletState
    {
        public decimal WalletBalance { get; set; }
        public DateTime? SubscriptionActiveUntil { get; set; }
        public DateTime? TrialActiveUntil { get; set; }
        public DateTime? LastWalletCreditAt { get; set; }
        public DateTime? LastActivationAt { get; set; }

        public string DeviceId { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
        public string RegisteredBusinessName { get; set; } = string.Empty;
        public DateTime? LastOwnerActionAt { get; set; }
        public string LastOwnerAction { get; set; } = string.Empty;

        public string LatestPaymentRequestId { get; set; } = string.Empty;
        public string LatestPaymentMethod { get; set; } = string.Empty;
        public string LatestPaymentUtr { get; set; } = string.Empty;
        public string LatestPaymentStatus { get; set; } = string.Empty;
        public decimal LatestPaymentAmount { get; set; }
        public DateTime? LatestPaymentSubmittedAt { get; set; }

        public bool ServerAvailable { get; set; }
        public DateTime? LastServerSyncAt { get; set; }
        public string ServerStatus { get; set; } = string.Empty;
        public string LastServerMessage { get; set; } = string.Empty;

        /// <summary>
        /// Access needs ServerAvailable. With status "trial" in any letter case, only the trial
        /// expiry counts; otherwise the status must be "active" and the subscription expiry must
        /// not have passed. An expiry equal to now still counts as active.
        /// </summary>
        [JsonIgnore] public bool IsSubscriptionActive => ServerAvailable && (string.Equals(ServerStatus, "trial", StringComparison.OrdinalIgnoreCase) ? TrialActiveUntil.HasValue && TrialActiveUntil.Value >= DateTime.Now : string.Equals(ServerStatus, "active", StringComparison.OrdinalIgnoreCase) && SubscriptionActiveUntil.HasValue && SubscriptionActiveUntil.Value >= DateTime.Now);
        /// <summary>
        /// Chooses the trial expiry for status "trial" and the subscription expiry otherwise,
        /// without checking ServerAvailable or whether that date has passed.
        /// </summary>
        [JsonIgnore] public DateTime? AccessActiveUntil => string.Equals(ServerStatus, "trial", StringComparison.OrdinalIgnoreCase) ? TrialActiveUntil : SubscriptionActiveUntil;
        [JsonIgnore] public bool IsTrialActive => ServerAvailable && string.Equals(ServerStatus, "trial", StringComparison.OrdinalIgnoreCase) && TrialActiveUntil.HasValue && TrialActiveUntil.Value >= DateTime.Now;
    }
}
