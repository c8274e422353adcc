/*
 * Defines one tracking record and its JSON form, so that each event becomes a single JSON object
 * that fits on one line of a daily .jsonl file. The member names and their order come from the
 * DataMember attributes. ToJson and FromJson share one settings object, so timestamps are written
 * and read back with the same millisecond pattern, which ends in a literal Z. FileNameFor builds
 * the file name from the date of whatever value it is given, so callers must pass a UTC time for
 * the name to follow the UTC day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NorneTec.MailRelay.Tracking
{
    /// <summary>
    /// Tracking event (daily JSON Lines file: track-YYYYMMDD.jsonl, UTC date).
    /// </summary>
    [DataContract]
    public sealed class TrackingEvent
    {
        [DataMember(Order = 1, Name = "time")] public DateTime TimeUtc { get; set; }
        [DataMember(Order = 2, Name = "event")] public string Event { get; set; }
        /// <summary>
        /// Members marked EmitDefaultValue = false are left out of the JSON when null, or zero for
        /// Size, which keeps lines short; time, event and server have no such flag and are always
        /// written.
        /// </summary>
        [DataMember(Order = 3, Name = "id", EmitDefaultValue = false)] public string QueueId { get; set; }
        [DataMember(Order = 4, Name = "msgid", EmitDefaultValue = false)] public string MessageId { get; set; }
        [DataMember(Order = 5, Name = "server")] public int ServerId { get; set; }
        [DataMember(Order = 6, Name = "from", EmitDefaultValue = false)] public string Sender { get; set; }
        [DataMember(Order = 7, Name = "to", EmitDefaultValue = false)] public List<string> Recipients { get; set; }
        [DataMember(Order = 8, Name = "size", EmitDefaultValue = false)] public long Size { get; set; }
        [DataMember(Order = 9, Name = "subject", EmitDefaultValue = false)] public string Subject { get; set; }
        [DataMember(Order = 10, Name = "client", EmitDefaultValue = false)] public string Client { get; set; }
        [DataMember(Order = 11, Name = "remote", EmitDefaultValue = false)] public string Remote { get; set; }
        [DataMember(Order = 12, Name = "tls", EmitDefaultValue = false)] public string Tls { get; set; }
        [DataMember(Order = 13, Name = "user", EmitDefaultValue = false)] public string User { get; set; }
        [DataMember(Order = 14, Name = "response", EmitDefaultValue = false)] public string Response { get; set; }
        [DataMember(Order = 15, Name = "detail", EmitDefaultValue = false)] public string Detail { get; set; }

        /// <summary>
        /// The Z is a quoted literal and no conversion happens, so TimeUtc must already hold a UTC
        /// clock time when serialized.
        /// </summary>
        private static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings
        {
            DateTimeFormat = new DateTimeFormat("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
            UseSimpleDictionaryFormat = true
        };

        public string ToJson()
        {
            var serializer = new DataContractJsonSerializer(typeof(TrackingEvent), Settings);
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, this);
                // No line terminator is added here; the result is a bare JSON object.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static TrackingEvent FromJson(string line)
        {
            var serializer = new DataContractJsonSerializer(typeof(TrackingEvent), Settings);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(line)))
            {
                var ev = (TrackingEvent)serializer.ReadObject(ms);
                // Whatever kind the parser assigns, the value is relabelled as UTC without
                // shifting its clock time, which matches the literal Z in the pattern.
                ev.TimeUtc = DateTime.SpecifyKind(ev.TimeUtc, DateTimeKind.Utc);
                return ev;
            }
        }

        public static string FileNameFor(DateTime utc)
        {
            // A four-digit year, then month and day, with no separators.
            return "track-" + utc.ToString("yyyyMMdd") + ".jsonl";
        }
    }
}
