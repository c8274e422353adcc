/*
 * Data contracts for the two JSON files that AcmeStorage keeps: the account map keyed by ACME
 * directory URL, and the list of per-certificate states. Order on each DataMember fixes the member
 * order in the written JSON.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>One entry of the persisted ACME account map.</summary>
    [DataContract]
    public sealed class AcmeAccountRecord
    {
        [DataMember(Order = 1)] public string DirectoryUrl { get; set; }
        [DataMember(Order = 2)] public string AccountUrl { get; set; }
        [DataMember(Order = 3)] public string Email { get; set; }
        /// <summary>
        /// Holds the account key's x, y and d values joined by dots and passed through
        /// ConfigStore.ProtectSecret.
        /// </summary>
        [DataMember(Order = 4)] public string ProtectedKey { get; set; }
        [DataMember(Order = 5)] public DateTime CreatedUtc { get; set; }
    }

    [DataContract]
    public sealed class AcmeAccountFile
    {
        [DataMember(Order = 1)] public List<AcmeAccountRecord> Accounts { get; set; } = new List<AcmeAccountRecord>();
    }

    /// <summary>
    /// Persistent issuance/renewal state of one managed certificate. Used for status reporting
    /// and the retry backoff.
    /// </summary>
    [DataContract]
    public sealed class AcmeCertState
    {
        [DataMember(Order = 1)] public string Id { get; set; }
        /// <summary>
        /// LastAttemptUtc is written before each issuance, LastSuccessUtc only when one succeeds.
        /// </summary>
        [DataMember(Order = 2)] public DateTime? LastAttemptUtc { get; set; }
        [DataMember(Order = 3)] public DateTime? LastSuccessUtc { get; set; }
        [DataMember(Order = 4)] public string LastResult { get; set; }
        [DataMember(Order = 5)] public string LastError { get; set; }
        [DataMember(Order = 6)] public string LastThumbprint { get; set; }
        /// <summary>
        /// Counts consecutive failed issuances. It rises with each failure, resets on success or
        /// when a stale backoff is cleared, and together with RetryNotBeforeUtc drives the backoff
        /// and the timer's retry check.
        /// </summary>
        [DataMember(Order = 7)] public int Failures { get; set; }
        [DataMember(Order = 8)] public DateTime? RetryNotBeforeUtc { get; set; }
        [DataMember(Order = 9)] public DateTime? NextCheckUtc { get; set; }
    }

    [DataContract]
    public sealed class AcmeStateFile
    {
        [DataMember(Order = 1)] public List<AcmeCertState> Certificates { get; set; } = new List<AcmeCertState>();
    }
}
