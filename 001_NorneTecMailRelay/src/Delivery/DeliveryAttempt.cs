using System.Collections.Generic;
using NorneTec.MailRelay.Queue;

namespace NorneTec.MailRelay.Delivery {
    // Per-recipient outcome of one delivery attempt.
    public sealed class RecipientResult {
        public QueuedRecipient Recipient;
        public RecipientOutcome Outcome;
        public string Response;
    }

    // The result of attempting delivery for a (message, remote host) pair.
    public sealed class DeliveryAttempt {
        /// <summary>
        /// Starts empty rather than null, so a failed connect still yields a list to enumerate;
        /// expect one entry per recipient that reached an outcome.
        /// </summary>
        public List<RecipientResult> Results = new List<RecipientResult>();
        public string RemoteHost;
        public string Tls;
        public string Error;
        /// <summary>
        /// Only meaningful when Error is set.
        /// </summary>
        public bool ErrorIsPermanent;
        public bool StartTlsFailed;
        public bool ConnectFailed;
        public bool ErrorInTransaction;
        public bool CredentialsWithheld;
    }
}
