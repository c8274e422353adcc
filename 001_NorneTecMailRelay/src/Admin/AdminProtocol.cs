/*
 * Data contracts for an admin request and response exchange, with `[DataMember]` marking what gets
 * serialized. An `AdminRequest` carries a command name and a string-to-string argument map. An
 * `AdminResponse` carries a success flag, error or message text, and optional payload slots. The
 * remaining classes fill those slots with service, server, queue, recipient, session and ACME
 * certificate snapshots. Where `Order` is given, it fixes the order in which members are
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NorneTec.MailRelay.Admin
{
    [DataContract]
    public sealed class AdminRequest
    {
        [DataMember(Order = 1)] public string Command { get; set; }
        /// <summary>
        /// A deserializer that skips constructors, as `DataContractSerializer` does, bypasses this
        /// initializer, so `Args` can arrive null when the sender omitted it; `Arg` guards against
        /// that.
        /// </summary>
        [DataMember(Order = 2)] public Dictionary<string, string> Args { get; set; } = new Dictionary<string, string>();

        public AdminRequest() { }
        /// <summary>
        /// Reads `keyValues` as alternating key and value pairs, and the loop runs only while a
        /// whole pair remains. For example, ("send", "to", "x", "from") yields `Args` = {to: x},
        /// and the unpaired "from" is dropped. A repeated key keeps its last value. A null key
        /// throws from the dictionary indexer, and passing a null array throws on `Length`.
        /// </summary>
        public AdminRequest(string command, params string[] keyValues)
        {
            Command = command;
            for (int i = 0; i + 1 < keyValues.Length; i += 2) Args[keyValues[i]] = keyValues[i + 1];
        }

        /// <summary>
        /// Returns null both when the key is absent and when `Args` is null, so callers cannot tell
        /// a missing argument from one that was never sent. Lookup uses the dictionary's comparer,
        /// which is the default case-sensitive one for the initializer's dictionary.
        /// </summary>
        public string Arg(string name)
        {
            string value;
            return Args != null && Args.TryGetValue(name, out value) ? value : null;
        }
    }

    /// <summary>
    /// Every payload member stays null unless a handler sets it, so a client has to check `Ok` and
    /// then whichever payload the command fills.
    /// </summary>
    [DataContract]
    public sealed class AdminResponse
    {
        [DataMember(Order = 1)] public bool Ok { get; set; }
        [DataMember(Order = 2)] public string Error { get; set; }
        [DataMember(Order = 3)] public string Message { get; set; }
        [DataMember(Order = 4)] public ServiceStatusInfo Status { get; set; }
        [DataMember(Order = 5)] public List<QueueItemInfo> Queue { get; set; }
        [DataMember(Order = 6)] public QueueItemDetail Detail { get; set; }
        [DataMember(Order = 7)] public List<SessionInfo> Sessions { get; set; }
        [DataMember(Order = 8)] public string Data { get; set; }

        /// <summary>
        /// Sets only `Ok` and `Message`; any payload is assigned afterwards on the returned object.
        /// </summary>
        public static AdminResponse Success(string message = null) => new AdminResponse { Ok = true, Message = message };
        /// <summary>
        /// Leaves `Message` and all payload slots null.
        /// </summary>
        public static AdminResponse Fail(string error) => new AdminResponse { Ok = false, Error = error };
    }

    [DataContract]
    public sealed class ServiceStatusInfo
    {
        [DataMember] public string Version { get; set; }
        [DataMember] public string Edition { get; set; }
        [DataMember] public string Licensee { get; set; }
        [DataMember] public DateTime StartedUtc { get; set; }
        [DataMember] public string MachineName { get; set; }
        /// <summary>
        /// Starts empty instead of null so servers can be appended directly; a constructor-skipping
        /// deserializer can still leave it null.
        /// </summary>
        [DataMember] public List<ServerStatusInfo> Servers { get; set; } = new List<ServerStatusInfo>();
        [DataMember] public bool Tls13Available { get; set; }
        [DataMember] public List<string> Warnings { get; set; } = new List<string>();
        [DataMember] public string ConfigError { get; set; }
    }

    [DataContract]
    public sealed class ServerStatusInfo
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public ServerState State { get; set; }
        [DataMember] public List<string> Listeners { get; set; } = new List<string>();
        [DataMember] public int ActiveSessions { get; set; }
        [DataMember] public long MessagesReceived { get; set; }
        [DataMember] public long MessagesDelivered { get; set; }
        [DataMember] public long MessagesFailed { get; set; }
        [DataMember] public int QueueCount { get; set; }
        [DataMember] public int RetryCount { get; set; }
        [DataMember] public string LastError { get; set; }
        /// <summary>
        /// Null means no error has been recorded, which keeps it apart from a real timestamp.
        /// </summary>
        [DataMember] public DateTime? LastErrorUtc { get; set; }
    }

    [DataContract]
    public sealed class QueueItemInfo
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public int ServerId { get; set; }
        [DataMember] public string Sender { get; set; }
        [DataMember] public string Recipients { get; set; }
        [DataMember] public int RecipientCount { get; set; }
        [DataMember] public int PendingCount { get; set; }
        [DataMember] public long SizeBytes { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public DateTime ReceivedUtc { get; set; }
        /// <summary>
        /// Nullable, so an item with no scheduled attempt is not shown as `DateTime.MinValue`.
        /// </summary>
        [DataMember] public DateTime? NextAttemptUtc { get; set; }
        [DataMember] public int Attempts { get; set; }
        [DataMember] public string LastError { get; set; }
        [DataMember] public QueueItemState State { get; set; }
        [DataMember] public string Source { get; set; }
    }

    [DataContract]
    public sealed class RecipientInfo
    {
        [DataMember] public string Address { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public int Attempts { get; set; }
        [DataMember] public string LastError { get; set; }
        [DataMember] public string Route { get; set; }
    }

    [DataContract]
    public sealed class QueueItemDetail
    {
        [DataMember] public QueueItemInfo Info { get; set; }
        /// <summary>
        /// Holds per-recipient state, while `Info` carries the aggregate counts for the same item.
        /// </summary>
        [DataMember] public List<RecipientInfo> Recipients { get; set; } = new List<RecipientInfo>();
        [DataMember] public string Headers { get; set; }
        [DataMember] public string MessagePath { get; set; }
    }

    [DataContract]
    public sealed class SessionInfo
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public int ServerId { get; set; }
        [DataMember] public string Remote { get; set; }
        [DataMember] public string Local { get; set; }
        [DataMember] public DateTime StartedUtc { get; set; }
        [DataMember] public string User { get; set; }
        [DataMember] public string Tls { get; set; }
        [DataMember] public string HeloName { get; set; }
        [DataMember] public int Messages { get; set; }
    }

    /// <summary>Certificate and last-run status of an ACME certificate.</summary>
    [DataContract]
    public sealed class AcmeCertificateStatus
    {
        [DataMember(Order = 1)] public string Id { get; set; }
        /// <summary>
        /// Starts as an empty list, so a certificate with no names serializes an empty collection
        /// instead of null.
        /// </summary>
        [DataMember(Order = 2)] public List<string> Names { get; set; } = new List<string>();
        [DataMember(Order = 3)] public string Thumbprint { get; set; }
        [DataMember(Order = 4)] public DateTime? NotAfter { get; set; }
        [DataMember(Order = 5)] public DateTime? LastAttemptUtc { get; set; }
        [DataMember(Order = 6)] public string LastResult { get; set; }
        [DataMember(Order = 7)] public DateTime? NextCheckUtc { get; set; }
        [DataMember(Order = 8)] public bool Running { get; set; }
        [DataMember(Order = 9)] public bool Enabled { get; set; }
        [DataMember(Order = 10)] public DateTime? LastSuccessUtc { get; set; }
        [DataMember(Order = 11)] public int Failures { get; set; }
        [DataMember(Order = 12)] public string Log { get; set; }
    }
}
