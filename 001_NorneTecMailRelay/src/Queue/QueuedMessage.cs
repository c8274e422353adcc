using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace NorneTec.MailRelay.Queue
{
    /// <summary>State of one recipient in the queue; Pending until delivered or failed.</summary>
    public enum RecipientState
    {
        Pending,
        Delivered,
        Failed
    }

    /// <summary>Outcome of one delivery attempt for a recipient.</summary>
    public enum RecipientOutcome
    {
        Delivered,
        Permanent,
        Transient
    }

    /// <summary>
    /// One envelope recipient. Notify and OriginalRecipient hold the raw DSN parameters (RFC 3461), for
    /// example "SUCCESS,FAILURE" and "rfc822;user@example.org". Compared by reference.
    /// </summary>
    [DataContract]
    public sealed class QueuedRecipient
    {
        [DataMember(Order = 1)] public string Address { get; set; }
        [DataMember(Order = 2)] public string Notify { get; set; }
        [DataMember(Order = 3)] public string OriginalRecipient { get; set; }
        [DataMember(Order = 4)] public RecipientState State { get; set; }
        [DataMember(Order = 5)] public int Attempts { get; set; }
        [DataMember(Order = 6)] public string LastError { get; set; }
        [DataMember(Order = 7)] public string Response { get; set; }
        [DataMember(Order = 8)] public string LastRoute { get; set; }

        /// <summary>
        /// Whether a notice of this kind ("FAILURE", "DELAY") is wanted. Without NOTIFY the default is
        /// FAILURE and DELAY; NEVER suppresses every notice.
        /// </summary>
        public bool WantsNotify(string kind)
        {
            if (string.IsNullOrWhiteSpace(Notify)) return true;
            return Notify.Split(',').Any(k => k.Trim().Equals(kind, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A queued message: the envelope and delivery state; the content is the file at MessagePath.
    /// InProgress, ReleaseHold and MessagePath are runtime state and not persisted.
    /// </summary>
    [DataContract]
    public sealed class QueuedMessage
    {
        /// <summary>A unique id without '.', '@', '&gt;' or spaces (it is used in file names and the SMTP reply).</summary>
        public static string NewId()
        {
            return DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
        }

        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public int ServerId { get; set; }
        [DataMember(Order = 3)] public string Sender { get; set; }
        [DataMember(Order = 4)] public List<QueuedRecipient> Recipients { get; set; } = new List<QueuedRecipient>();
        [DataMember(Order = 5)] public DateTime ReceivedUtc { get; set; }
        [DataMember(Order = 6)] public DateTime? NextAttemptUtc { get; set; }
        [DataMember(Order = 7)] public int Attempts { get; set; }
        [DataMember(Order = 8)] public string LastError { get; set; }
        [DataMember(Order = 9)] public string Source { get; set; }
        [DataMember(Order = 10)] public string ClientIp { get; set; }
        [DataMember(Order = 11)] public string HeloName { get; set; }
        [DataMember(Order = 12)] public string AuthUser { get; set; }
        [DataMember(Order = 13)] public long Size { get; set; }
        [DataMember(Order = 14)] public string Subject { get; set; }
        [DataMember(Order = 15)] public string MessageId { get; set; }
        [DataMember(Order = 16)] public string DsnRet { get; set; }
        [DataMember(Order = 17)] public string DsnEnvId { get; set; }
        [DataMember(Order = 18)] public bool EightBit { get; set; }
        [DataMember(Order = 19)] public bool IsReport { get; set; }
        [DataMember(Order = 20)] public bool DelayNotified { get; set; }
        [DataMember(Order = 21)] public string DkimSignature { get; set; }

        /// <summary>Set by an explicit retry or ETRN: deliver recipients held for ETRN on the next pass.</summary>
        public bool ReleaseHold { get; set; }
        /// <summary>Claimed by the scheduler; a delivery pass is running.</summary>
        public bool InProgress { get; set; }
        /// <summary>The message file (&lt;id&gt;.eml in the queue folder); set by the store.</summary>
        public string MessagePath { get; set; }

        /// <summary>Recipients still to be delivered (evaluated on each enumeration).</summary>
        public IEnumerable<QueuedRecipient> Pending => Recipients.Where(r => r.State == RecipientState.Pending);

        public bool IsComplete => !Pending.Any();
    }
}
