/*
 * Imports an IIS SMTP Server configuration through an admin command, and converts the IIS metabase
 * IP security blob to and from text entries. The "import.iis" handler checks that a given path is
 * a local disk path and passes it to IisSmtpImport.ImportFile. It returns the resulting
 * RelayConfig as XML, with the import warnings as the message. IisIpSecurity.Decode reads the
 * 24-byte header of offsets, walks the address and DNS-name tables they point to, and reports the
 * entries of whichever list holds them, plus whether that list grants or denies. Encode writes the
 * same layout, so decoding an encoded blob gives back the same grant or deny choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Server;

namespace NorneTec.MailRelay.Migration
{
    /// <summary>
    /// Admin command: import the IIS SMTP Server configuration from its metabase.
    /// Request: "import.iis" with optional Arg("path") to a local metabase XML file.
    /// Response: Data = generated RelayConfig XML; Message = warnings.
    /// </summary>
    public sealed class IisImportModule : IRelayModule
    {
        public void Start(RelayEngine engine)
        {
            // The engine argument is unused; the request supplies only the optional metabase path.
            AdminHandlers.Register("import.iis", (e, req) => Execute(req.Arg("path")));
        }

        internal static AdminResponse Execute(string path)
        {
            try
            {
                // A blank path skips the locality check and goes straight to ImportFile; only a
                // non-blank path must pass IsLocalPath, so relative, UNC and network-drive paths
                // are refused before any file is opened.
                if (!string.IsNullOrWhiteSpace(path) && !IsLocalPath(path))
                    return AdminResponse.Fail("The metabase path must be a local file path such as C:\\Windows\\System32\\inetsrv\\MetaBase.xml (no UNC or network paths).");

                var result = IisSmtpImport.ImportFile(path);
                // Each warning becomes one line of Message, which is empty when there are none.
                return new AdminResponse
                {
                    Ok = true,
                    Data = ConfigStore.ToXml(result.Config),
                    Message = string.Join(Environment.NewLine, result.Warnings)
                };
            }
            catch (FileNotFoundException ex)
            {
                // A missing file reports the exception's own message unprefixed; every other
                // failure is prefixed so it reads as an import failure.
                return AdminResponse.Fail(ex.Message);
            }
            catch (Exception ex)
            {
                return AdminResponse.Fail("The IIS SMTP configuration could not be imported: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts only absolute paths on a rooted, non-network drive; any exception during
        /// expansion, normalisation or drive lookup yields false instead of propagating.
        /// </summary>
        internal static bool IsLocalPath(string path)
        {
            try
            {
                // Environment variables are expanded first, so
                // "%SystemRoot%\System32\inetsrv\MetaBase.xml" is judged by the drive it expands
                // to.
                string expanded = Environment.ExpandEnvironmentVariables(path.Trim());
                // Requires "X:\" or "X:/" form (off Windows a path from the root "/"), which rules
                // out relative paths, UNC paths and device paths such as "\\?\".
                if (OperatingSystem.IsWindows()
                        ? expanded.Length < 3 || !char.IsLetter(expanded[0]) || expanded[1] != ':' || (expanded[2] != '\\' && expanded[2] != '/')
                        : !expanded.StartsWith("/", StringComparison.Ordinal))
                    return false;
                // Doubled separators past the drive prefix, such as "C:\a\\b", are refused
                // outright rather than left to normalisation.
                if (expanded.IndexOf(@"\\", 2, StringComparison.Ordinal) >= 0 || expanded.IndexOf("//", 2, StringComparison.Ordinal) >= 0)
                    return false;
                // GetFullPath resolves ".." segments and mixed separators; a result that still
                // begins with "\\" is rejected.
                string full = Path.GetFullPath(expanded);
                if (full.StartsWith(@"\\", StringComparison.Ordinal))
                    return false;
                // The first character of the normalised path selects the drive: mapped network
                // drives and letters with no root directory are refused, and any other drive type
                // is accepted.
                var drive = new DriveInfo(full.Substring(0, 1));
                return drive.DriveType != DriveType.Network && drive.DriveType != DriveType.NoRootDirectory;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Holds no state, so configuration changes need no action.
        /// </summary>
        public void ConfigChanged(RelayEngine engine, RelayConfig config)
        {
        }

        public void Stop()
        {
        }
    }

    /// <summary>
    /// Decoder for the IIS metabase IP security blob (MD_IP_SEC_LIST, a self-relative
    /// IIS_SMTP_SERVER_IP_SECURITY structure): whether the entries grant or deny depends
    /// on which of the lists hold them.
    /// </summary>
    public sealed class IisIpSecurity
    {
        /// <summary>
        /// The high bit marks a stored dword as a self-relative offset into the blob; a dword
        /// without it means that list is absent.
        /// </summary>
        private const uint RefFlag = 0x80000000;
        /// <summary>
        /// AF_INET family value; groups of any other family are skipped when decoding.
        /// </summary>
        public const int AfInet = 2;

        /// <summary>
        /// Entries from whichever list Decode chose: IPv4 as "a.b.c.d", "a.b.c.d/n" or "a.b.c.d
        /// mask", names as "*.domain".
        /// </summary>
        public List<string> Entries { get; } = new List<string>();
        /// <summary>
        /// True when the entries come from the grant lists, false when from the deny lists, null
        /// when the blob is too short or names neither list.
        /// </summary>
        public bool? GrantByDefault { get; set; }
        /// <summary>
        /// Raw header dword at offset 16, kept but not interpreted.
        /// </summary>
        public uint Flags { get; set; }

        public static IisIpSecurity Decode(byte[] data)
        {
            var result = new IisIpSecurity();
            // Anything shorter than the 24-byte header yields an empty result with GrantByDefault
            // left null.
            if (data == null || data.Length < 24) return result;

            int Ref(uint value)
            {
                // Example: 0x80000018 gives offset 24, while 0x00000018 gives -1 (absent).
                if ((value & RefFlag) == 0) return -1;
                return (int)(value & 0x7FFFFFFF);
            }
            uint ReadUInt32(int offset)
            {
                // Every read is bounds-checked, so a truncated blob throws InvalidDataException
                // instead of reading past the array.
                if (offset < 0 || offset + 4 > data.Length) throw new InvalidDataException("IP security data is truncated (offset " + offset + ").");
                return BitConverter.ToUInt32(data, offset);
            }

            // Header layout: grant addresses at 0, deny addresses at 4, grant names at 8, deny
            // names at 12, flags at 16; Encode stores the data length at 20, which is not read
            // here.
            int grantsRef = Ref(ReadUInt32(0));
            int deniedRef = Ref(ReadUInt32(4));
            int grantNamesRef = Ref(ReadUInt32(8));
            int deniedNamesRef = Ref(ReadUInt32(12));
            result.Flags = ReadUInt32(16);

            var grantEntries = new List<string>();
            var denyEntries = new List<string>();

            void ReadAddresses(int header, List<string> target)
            {
                // An address table starts with a group count and a second dword that is skipped,
                // then 20-byte groups: family, address count, whole mask octets, extra mask bits
                // and the offset of the addresses.
                int count = (int)ReadUInt32(header);
                // The caps of 1000 groups and 100000 addresses bound the work when a count is
                // corrupt.
                for (int i = 0; i < count && i < 1000; i++)
                {
                    int pos = header + 8 + i * 20;
                    int family = (int)ReadUInt32(pos), addrCount = (int)ReadUInt32(pos + 4), maskCount = (int)ReadUInt32(pos + 8);
                    byte maskExtra = (byte)ReadUInt32(pos + 12);
                    int listRef = Ref(ReadUInt32(pos + 16));
                    if (family != AfInet || listRef < 0) continue;
                    // mask size 8*masks+extraBits, replicated for each address (IIS convention)
                    byte[] mask = new byte[4];
                    for (int b = 0; b < 4; b++) mask[b] = (b < maskCount ? (byte)255 : (b == maskCount ? maskExtra : (byte)0));
                    for (int j = 0; j < addrCount && j < 100000; j++)
                    {
                        int a = listRef + j * 4;
                        if (a + 4 > data.Length) throw new InvalidDataException("IP security address list is truncated.");
                        target.Add(FormatAddress(new byte[] { data[a], data[a + 1], data[a + 2], data[a + 3] }, mask));
                    }
                }
            }

            void ReadNames(int header, List<string> target)
            {
                // Name tables share the count-plus-skipped-dword prefix, but their groups vary in
                // size: a label count, a name count and one offset per name, so pos advances by 8
                // + 4 × names.
                int count = (int)ReadUInt32(header);
                int pos = header + 8;
                for (int i = 0; i < count && i < 1000; i++)
                {
                    int nameCount = (int)ReadUInt32(pos + 4);
                    for (int j = 0; j < nameCount && j < 100000; j++)
                    {
                        int listRef = Ref(ReadUInt32(pos + 8 + j * 4));
                        // Name offsets that are absent or out of range are skipped rather than
                        // failing.
                        if (listRef < 0 || listRef >= data.Length) continue;
                        // A name runs to the next zero byte, or to the end of the blob when none
                        // follows.
                        int end = Array.IndexOf<byte>(data, 0, listRef);
                        if (end < 0) end = data.Length;
                        string name = Encoding.Default.GetString(data, listRef, end - listRef).Trim();
                        if (name.Length > 0)
                            target.Add(name.StartsWith("*", StringComparison.Ordinal) ? name : "*." + name.TrimStart('.'));
                    }
                    pos += 8 + nameCount * 4;
                }
            }

            // The address and name entries of one side merge into a single list.
            if (grantsRef >= 0) ReadAddresses(grantsRef, grantEntries);
            if (grantNamesRef >= 0) ReadNames(grantNamesRef, grantEntries);
            if (deniedRef >= 0) ReadAddresses(deniedRef, denyEntries);
            if (deniedNamesRef >= 0) ReadNames(deniedNamesRef, denyEntries);

            // Decide which of the lists takes precedence: the one that holds the entries.
            if (denyEntries.Count > 0 ||
                ((deniedRef >= 0 || deniedNamesRef >= 0) && grantEntries.Count == 0 && grantsRef < 0 && grantNamesRef < 0))
            {
                // Deny wins when it holds any entry, or when only deny roots exist. For example,
                // Encode(false, empty) still decodes as deny.
                result.GrantByDefault = false;
                result.Entries.AddRange(denyEntries);
            }
            else if (grantEntries.Count > 0 || grantsRef >= 0 || grantNamesRef >= 0)
            {
                // Otherwise any grant entry or grant root makes it grant; with no roots at all,
                // GrantByDefault stays null and Entries stays empty.
                result.GrantByDefault = true;
                result.Entries.AddRange(grantEntries);
            }
            return result;
        }

        private static string FormatAddress(byte[] ip, byte[] mask)
        {
            string a = string.Join(".", ip.Select(b => b.ToString()));
            // contiguous netmask -> CIDR suffix
            int bits = 0;
            bool contiguous = true;
            foreach (byte b in mask)
                for (int i = 7; i >= 0; i--)
                {
                    bool on = ((b >> i) & 1) == 1;
                    if (on && !contiguous) return a + " " + string.Join(".", mask.Select(x => x.ToString()));
                    if (on) bits++; else contiguous = false;
                }
            return bits == 32 ? a : a + "/" + bits;
        }

        /// <summary>
        /// Builds an IIS metabase IP security blob (IIS_SMTP_SERVER_IP_SECURITY structure):
        /// the entries are stored in the grant lists (true) or the deny lists (false).
        /// DNS names are stored without their leading wildcard and dot.
        /// </summary>
        public static byte[] Encode(bool grantByDefault, IEnumerable<string> entries)
        {
            var addrs = new List<(byte[] ip, int bits)>();
            var names = new List<string>();
            foreach (var raw in entries)
            {
                // The text after "/" is the prefix length (32 when absent), and a non-numeric
                // suffix makes int.Parse throw. Any text that is not IPv4 is stored as a name,
                // with leading "*" and "." removed.
                var parts = raw.Split('/');
                if (IPAddress.TryParse(parts[0], out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    addrs.Add((ip.GetAddressBytes(), parts.Length > 1 ? int.Parse(parts[1]) : 32));
                else
                    names.Add(raw.TrimStart('*', '.'));
            }
            // one address list per distinct netmask (IIS convention: masks are emitted as
            // whole octets plus a trailing extra-bits octet, read back as 8*masks+extraBits bits)
            var byMask = addrs.GroupBy(a => a.bits).ToList();
            // Names are grouped by label count, so "example.org" goes into group 2; each group's
            // header carries that count, which ReadNames skips.
            var byLabelCount = names.GroupBy(n => n.Split('.').Length).ToList();

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Overwrites the dword at dp with the target offset plus the ref flag, then restores
            // the stream position so writing continues where it left off.
            void Patch(int dp, int target)
            {
                long position = ms.Position; ms.Position = dp; w.Write((uint)target | RefFlag); ms.Position = position;
            }
            // Reserves the 24-byte header; its offsets are patched once the tables are written.
            w.Write(new byte[24]);
            int rootOff = (int)ms.Position;
            // Table prefix: the group count, then the total address count, the second dword being
            // the one Decode skips.
            w.Write((uint)byMask.Count);
            w.Write((uint)addrs.Count);
            var maskRefs = new List<int>();
            foreach (var g in byMask)
            {
                // Remembers where each group starts; its address offset lies 16 bytes in and is
                // patched once the address bytes are written.
                maskRefs.Add((int)ms.Position);
                w.Write(AfInet);                                   // dwFamily = AF_INET
                w.Write((uint)g.Count());                          // dwAddrCount
                w.Write((uint)(g.Key / 8));                        // dwMaskCount = masks
                // Example: /20 gives dwMaskCount 2 and extra (255 << 4) & 255 = 240, while /24
                // gives 3 and 0.
                w.Write((uint)(g.Key % 8 == 0 ? 0 : (255 << (8 - g.Key % 8)) & 255));  // dwMaskExtraBits
                w.Write((uint)0);                                   // Address root (patched)
            }
            int nameRootOff = (int)ms.Position;
            w.Write((uint)byLabelCount.Count);
            w.Write((uint)names.Count);
            var nameRefs = new List<(int at, string name)>();
            foreach (var g in byLabelCount)
            {
                w.Write((uint)g.Key);
                w.Write((uint)g.Count());
                foreach (var n in g)
                {
                    nameRefs.Add(((int)ms.Position, n));
                    // One placeholder per name, patched below with the offset of its
                    // zero-terminated string.
                    w.Write((uint)0);
                }
            }
            // The length stored at offset 20 counts only the bytes written after this point.
            int dataStart = (int)ms.Position;
            // address data
            for (int m = 0; m < byMask.Count; m++)
            {
                int listStart = (int)ms.Position;
                // A group's addresses are written back to back, matching the 4-byte stride Decode
                // reads.
                foreach (var a in byMask[m]) w.Write(a.ip);
                Patch(maskRefs[m] + 16, listStart);
            }
            // DNS name strings
            foreach (var (at, n) in nameRefs)
            {
                int off = (int)ms.Position;
                // Names are written as ASCII plus a terminating zero, which Decode's zero-byte
                // search relies on.
                w.Write(Encoding.ASCII.GetBytes(n));
                w.Write((byte)0);
                Patch(at, off);
            }
            int len = (int)ms.Position - dataStart;
            // root patching & grant flag (points at the list holding the entries)
            Patch(grantByDefault ? 0 : 4, rootOff);
            Patch(grantByDefault ? 8 : 12, nameRootOff);
            // Flags at offset 16 stay zero; offset 20 receives the data length.
            ms.Position = 20;
            w.Write((uint)len);
            return ms.ToArray();
        }
    }
}
