/*
 * Persists ACME accounts and per-certificate state as JSON files in the Acme subfolder of the data
 * directory. Account records are keyed by ACME directory URL and hold the account key protected
 * through ConfigStore; state records are keyed by certificate id, and both keys are compared
 * case-insensitively. Each read, and each read-modify-write, runs under the instance's lock.
 * Writes go through a temporary file that then takes the target's place. AcmeClock puts the
 * current time and cancellable waiting behind virtual members.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Acme
{
    public sealed class AcmeStorage
    {
        /// <summary>
        /// Dates use the round-trip "o" format, so UTC values keep their kind and full precision
        /// across save and load.
        /// </summary>
        static readonly System.Runtime.Serialization.Json.DataContractJsonSerializerSettings Settings =
            new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings
            {
                DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("o"),
                UseSimpleDictionaryFormat = true
            };

        public string Directory { get; }

        public AcmeStorage(string directory)
        {
            Directory = directory;
        }

        /// <summary>
        /// Returns a new instance on each call, and its lock covers only calls made on that
        /// instance.
        /// </summary>
        public static AcmeStorage ForConfig(RelayConfig cfg)
        {
            return new AcmeStorage(System.IO.Path.Combine(
                ConfigStore.DataDirectory(cfg), "Acme"));
        }

        string AccountPath => System.IO.Path.Combine(Directory, "account.json");
        string StatePath => System.IO.Path.Combine(Directory, "state.json");

        readonly object _sync = new object();

        public AcmeAccountRecord LoadAccount(string directoryUrl, out AcmeAccountKey key)
        {
            key = null;
            lock (_sync)
            {
                var file = Read<AcmeAccountFile>(AccountPath);
                var acc = file?.Accounts.FirstOrDefault(a =>
                    string.Equals(a.DirectoryUrl, directoryUrl, StringComparison.OrdinalIgnoreCase));
                // Returns null, with key left null, when no record matches the directory or the
                // record has no key.
                if (acc == null || string.IsNullOrEmpty(acc.ProtectedKey)) return null;
                string secret = ConfigStore.UnprotectSecret(acc.ProtectedKey);
                string[] parts = secret.Split('.');
                // The decrypted secret must have three dot-separated parts, the x, y and d values
                // that SaveAccount joins; any other shape counts as no account.
                if (parts.Length != 3) return null;
                key = AcmeAccountKey.Import(parts[0], parts[1], parts[2]);
                return acc;
            }
        }

        public void SaveAccount(string directoryUrl, string accountUrl, string email, AcmeAccountKey key)
        {
            key.Export(out string x, out string y, out string d);
            lock (_sync)
            {
                var file = Read<AcmeAccountFile>(AccountPath) ?? new AcmeAccountFile();
                // Replaces an existing record for the same directory, so each directory URL has at
                // most one account.
                file.Accounts.RemoveAll(a =>
                    string.Equals(a.DirectoryUrl, directoryUrl, StringComparison.OrdinalIgnoreCase));
                file.Accounts.Add(new AcmeAccountRecord
                {
                    DirectoryUrl = directoryUrl,
                    AccountUrl = accountUrl,
                    Email = email,
                    ProtectedKey = ConfigStore.ProtectSecret(x + "." + y + "." + d),
                    CreatedUtc = DateTime.UtcNow
                });
                Write(AccountPath, file);
            }
        }

        public AcmeStateFile LoadState()
        {
            lock (_sync) return Read<AcmeStateFile>(StatePath) ?? new AcmeStateFile();
        }

        // load, change and store in one locked step
        public AcmeCertState UpdateState(string id, Action<AcmeCertState> change)
        {
            lock (_sync)
            {
                // A missing or unreadable file starts an empty state, and a missing entry is
                // created and added, so change always receives an object.
                var file = Read<AcmeStateFile>(StatePath) ?? new AcmeStateFile();
                var st = file.Certificates.FirstOrDefault(c =>
                    string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (st == null) { st = new AcmeCertState { Id = id }; file.Certificates.Add(st); }
                change(st);
                // The whole file is rewritten, and the changed instance is returned to the caller.
                Write(StatePath, file);
                return st;
            }
        }

        public AcmeCertState GetState(string id)
        {
            // Unknown ids get a default state that is not stored.
            return LoadState().Certificates.FirstOrDefault(c =>
                       string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? new AcmeCertState { Id = id };
        }

        static T Read<T>(string path) where T : class
        {
            // A missing file and malformed JSON both yield null; other I/O errors propagate to the
            // caller.
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                using (var f = System.IO.File.OpenRead(path))
                    return (T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                        typeof(T), Settings).ReadObject(f);
            }
            catch (System.Runtime.Serialization.SerializationException) { return null; }
        }

        void Write<T>(string path, T value)
        {
            // The directory is created on the first write, and its access is restricted at that
            // point.
            if (!System.IO.Directory.Exists(Directory))
            {
                System.IO.Directory.CreateDirectory(Directory);
                ConfigStore.TryRestrictDirectory(Directory, null);
            }
            // The content is written completely to a .tmp file first, and only then does it
            // replace or become the target, so a failed serialization leaves the existing file
            // untouched.
            string tmp = path + ".tmp";
            using (var ms = new System.IO.MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                    typeof(T), Settings).WriteObject(ms, value);
                // Written as UTF-8 without a byte order mark.
                System.IO.File.WriteAllText(tmp,
                    Encoding.UTF8.GetString(ms.ToArray()), new UTF8Encoding(false));
            }
            if (System.IO.File.Exists(path))
                System.IO.File.Replace(tmp, path, null);
            else
                System.IO.File.Move(tmp, path);
        }
    }

    // injectable clock: tests must not sleep for hours
    public class AcmeClock
    {
        public static readonly AcmeClock Real = new AcmeClock();
        public virtual DateTime UtcNow => DateTime.UtcNow;
        /// <summary>
        /// A zero or negative delay only checks cancellation. Otherwise the wait ends early when
        /// the token is cancelled, which throws OperationCanceledException, and returns normally
        /// after the full delay.
        /// </summary>
        public virtual void Sleep(TimeSpan delay, CancellationToken ct)
        {
            if (delay <= TimeSpan.Zero) { ct.ThrowIfCancellationRequested(); return; }
            if (ct.WaitHandle.WaitOne(delay)) ct.ThrowIfCancellationRequested();
        }
    }
}
