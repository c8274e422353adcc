/*
 * Wraps one SSPI security context over secur32.dll, used either as the accepting server or as the
 * initiating client, optionally with empty anonymous credentials. The constructor acquires a
 * credentials handle into unmanaged SecHandle storage. Callers then pass tokens back and forth
 * through Step until IsComplete, after which UserName, IsNullSession, IsAcceptableIdentity and
 * NegotiatedPackage read facts from the established context. Wrap and Unwrap protect message
 * payloads with that context, using signatures for NTLM and EncryptMessage/DecryptMessage
 * otherwise. Apart from the two handle blocks, which Dispose releases along with the context and
 * credentials, each native buffer is freed before the method that allocated it returns.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace NorneTec.MailRelay.Smtp
{
    // An SSPI security context (for example the Negotiate package, which wraps
    // Kerberos and NTLM), on the server or the client side.
    //
    // Thin P/Invoke over secur32.dll.
    public sealed class SspiContext : IDisposable
    {
        /// <summary>
        /// Credential direction passed to AcquireCredentialsHandle: inbound for the accepting
        /// server, outbound for the initiating client.
        /// </summary>
        private const int SECPKG_CRED_INBOUND = 1;
        private const int SECPKG_CRED_OUTBOUND = 2;

        private const int SECURITY_NATIVE_DREP = 0x10;

        /// <summary>
        /// Step treats only these four statuses as progress; any other status from the exchange is
        /// raised as a Win32Exception.
        /// </summary>
        private const int SEC_E_OK = 0;
        private const int SEC_I_CONTINUE_NEEDED = unchecked((int)0x00090312);
        private const int SEC_I_COMPLETE_NEEDED = unchecked((int)0x00090313);
        private const int SEC_I_COMPLETE_AND_CONTINUE = unchecked((int)0x00090314);

        /// <summary>
        /// Buffer types used in the SecBuffer arrays below: TOKEN carries handshake tokens and
        /// signatures or trailers, DATA the payload, PADDING the block padding in Wrap, and STREAM
        /// a whole wrapped message in UnwrapStream.
        /// </summary>
        private const int SECBUFFER_VERSION = 0;
        private const int SECBUFFER_EMPTY = 0;
        private const int SECBUFFER_DATA = 1;
        private const int SECBUFFER_TOKEN = 2;
        private const int SECBUFFER_PADDING = 9;
        private const int SECBUFFER_STREAM = 10;

        /// <summary>
        /// Attribute selectors for QueryContextAttributes, used by Sizes, UserName and
        /// NegotiatedPackage respectively.
        /// </summary>
        private const int SECPKG_ATTR_SIZES = 0;
        private const int SECPKG_ATTR_NAMES = 1;
        private const int SECPKG_ATTR_PACKAGE_INFO = 10;

        // qop used for GSSAPI wrap tokens: integrity only, no encryption.
        private const uint SECQOP_WRAP_NO_ENCRYPT = 0x80000001;

        // Context attribute flags.
        private const int ASC_REQ_FLAGS = 0x0002091E; // MUTUAL_AUTH | REPLAY_DETECT | SEQUENCE_DETECT | CONFIDENTIALITY | ALLOCATE_MEMORY | CONNECTION | INTEGRITY
        private const int ISC_REQ_FLAGS = 0x0001091E; // MUTUAL_AUTH | REPLAY_DETECT | SEQUENCE_DETECT | CONFIDENTIALITY | ALLOCATE_MEMORY | CONNECTION | INTEGRITY

        /// <summary>
        /// Upper bound on the length of tokens accepted by Step and Unwrap; longer input is
        /// rejected with ArgumentException before any native memory is allocated.
        /// </summary>
        public const int MaxTokenSize = 65536;

        // Null session logon: the package accepted the client but no real
        // identity was established.
        private const int ASC_RET_NULL_SESSION = 0x00100000;

        /// <summary>
        /// _server selects AcceptSecurityContext or InitializeSecurityContext in Step and gates the
        /// server-only identity checks; _target is the service name passed to
        /// InitializeSecurityContext and is null for servers.
        /// </summary>
        private readonly bool _server;
        private readonly string _target;
        /// <summary>
        /// Unmanaged storage for the credential and context SecHandle structures, allocated in the
        /// constructor and freed in Dispose; the native calls write the handles into these blocks.
        /// </summary>
        private IntPtr _cred;
        private IntPtr _ctx;
        /// <summary>
        /// True only while the matching block holds a live SSPI object, so Dispose releases only
        /// handles that were actually created.
        /// </summary>
        private bool _hasCred;
        private bool _hasCtx;
        private string _userName;   // resolved via QuerySecurityContextToken / SECPKG_ATTR_NAMES
        /// <summary>
        /// Attribute flags returned by the last AcceptSecurityContext call; the client path
        /// discards them, so on clients they stay zero.
        /// </summary>
        private int _contextAttributes;
        /// <summary>
        /// ResolveIdentity runs its token query at most once; _identityAcceptable stays false
        /// unless that query succeeds and the account is neither anonymous nor guest.
        /// </summary>
        private bool _identityResolved;
        private bool _identityAcceptable;

        private SspiContext(string package, bool server, string target, bool anonymous = false)
        {
            Package = package;
            _server = server;
            _target = target;

            // Both handle blocks are allocated before anything can fail, so the Dispose call on
            // failure below always has them to free.
            _cred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecHandle)));
            _ctx = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecHandle)));

            // Anonymous binding: empty user, domain and password.
            IntPtr identity = IntPtr.Zero;
            IntPtr strEmpty = IntPtr.Zero;
            if (anonymous)
            {
                // The three fields share one empty Unicode string; the length fields keep their
                // default of zero.
                strEmpty = Marshal.StringToHGlobalUni(string.Empty);
                identity = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecWinNtAuthIdentity)));
                var si = new SecWinNtAuthIdentity
                {
                    User = strEmpty, Domain = strEmpty, Password = strEmpty,
                    Flags = 2 // SEC_WINNT_AUTH_IDENTITY_UNICODE
                };
                Marshal.StructureToPtr(si, identity, false);
            }

            int st;
            try
            {
                // The identity block is only needed during this call, so the finally frees it
                // right after, whether the call succeeds or throws.
                st = AcquireCredentialsHandle(null, package,
                    server ? SECPKG_CRED_INBOUND : SECPKG_CRED_OUTBOUND,
                    IntPtr.Zero, identity, IntPtr.Zero, IntPtr.Zero, _cred, out _);
            }
            finally
            {
                if (identity != IntPtr.Zero) Marshal.FreeHGlobal(identity);
                if (strEmpty != IntPtr.Zero) Marshal.FreeHGlobal(strEmpty);
            }
            // On failure _hasCred is still false, so Dispose only frees the two handle blocks
            // before the exception propagates.
            if (st != SEC_E_OK)
            {
                Dispose();
                throw new Win32Exception(st,
                    "AcquireCredentialsHandle(" + package + ") failed: 0x" + st.ToString("X8"));
            }
            _hasCred = true;
        }

        public static SspiContext CreateServer(string package)
        {
            return new SspiContext(package, true, null, false);
        }

        public static SspiContext CreateClient(string package, string targetName)
        {
            return new SspiContext(package, false, targetName, false);
        }

        // Client with anonymous (null session) credentials.
        internal static SspiContext CreateAnonymousClient(string package, string targetName)
        {
            return new SspiContext(package, false, targetName, true);
        }

        public string Package { get; }

        public bool IsComplete { get; private set; }

        public int LastStatus { get; private set; }

        // Runs one round of the exchange. 'input' is null on the first client
        // step. Returns the token to send to the peer (can be empty when
        // nothing must be sent this round). IsComplete becomes true when the
        // context is established.
        public byte[] Step(byte[] input)
        {
            // A finished context cannot take more tokens, so callers must check IsComplete before
            // each further round.
            if (IsComplete)
            {
                throw new InvalidOperationException("The security context is already complete.");
            }
            if (input != null && input.Length > MaxTokenSize)
            {
                throw new ArgumentException("Token too large.");
            }

            IntPtr inPtr = IntPtr.Zero;
            IntPtr inBufPtr = IntPtr.Zero;
            // The output descriptor has one TOKEN buffer with no memory; the ALLOCATE_MEMORY
            // request flag makes the package allocate it, which is why it is later released with
            // FreeContextBuffer.
            IntPtr outBufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBuffer)));
            try
            {
                var outBuf = new SecBuffer { BufferType = SECBUFFER_TOKEN, cbBuffer = 0, pvBuffer = IntPtr.Zero };
                Marshal.StructureToPtr(outBuf, outBufPtr, false);
                var outBufDesc = new SecBufferDesc
                {
                    ulVersion = SECBUFFER_VERSION, cBuffers = 1, pBuffers = outBufPtr
                };
                // With no input, the descriptor has zero buffers, which is the case for the first
                // client round.
                var inBufDesc = new SecBufferDesc
                {
                    ulVersion = SECBUFFER_VERSION, cBuffers = 0, pBuffers = IntPtr.Zero
                };

                if (input != null)
                {
                    // Math.Max keeps the allocation at least one byte for an empty input array, so
                    // pvBuffer is a valid pointer even when cbBuffer is zero.
                    inPtr = Marshal.AllocHGlobal(Math.Max(1, input.Length));
                    Marshal.Copy(input, 0, inPtr, input.Length);
                    inBufPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBuffer)));
                    var inBuf = new SecBuffer
                    {
                        BufferType = SECBUFFER_TOKEN, cbBuffer = input.Length, pvBuffer = inPtr
                    };
                    Marshal.StructureToPtr(inBuf, inBufPtr, false);
                    inBufDesc = new SecBufferDesc
                    {
                        ulVersion = SECBUFFER_VERSION, cBuffers = 1, pBuffers = inBufPtr
                    };
                }

                int status;
                // The first round passes a zero context so the package creates a new one in _ctx;
                // later rounds pass _ctx as both the existing and the new context.
                IntPtr ctxPtr = _hasCtx ? _ctx : IntPtr.Zero;
                if (_server)
                {
                    // Server: always takes an input token.
                    if (input == null) throw new ArgumentNullException("input");
                    // _contextAttributes is overwritten on every server round, so IsNullSession
                    // reflects the final one.
                    status = AcceptSecurityContext(_cred, ctxPtr, ref inBufDesc,
                        ASC_REQ_FLAGS, SECURITY_NATIVE_DREP, _ctx, ref outBufDesc, out _contextAttributes, out _);
                }
                else
                {
                    // InitializeSecurityContext takes the input descriptor by pointer, so the
                    // first client round can pass a zero pointer instead of an empty descriptor.
                    IntPtr inBufDescPtr = IntPtr.Zero;
                    try
                    {
                        if (input != null)
                        {
                            inBufDescPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBufferDesc)));
                            Marshal.StructureToPtr(inBufDesc, inBufDescPtr, false);
                        }
                        status = InitializeSecurityContext(_cred, ctxPtr, _target,
                            ISC_REQ_FLAGS, 0, SECURITY_NATIVE_DREP, inBufDescPtr, 0,
                            _ctx, ref outBufDesc, out _, out _);
                    }
                    finally
                    {
                        if (inBufDescPtr != IntPtr.Zero) Marshal.FreeHGlobal(inBufDescPtr);
                    }
                }

                // LastStatus keeps the raw status before any folding, including statuses that then
                // throw.
                LastStatus = status;
                if (status == SEC_E_OK || status == SEC_I_CONTINUE_NEEDED
                    || status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE)
                {
                    // Any of these statuses means the package wrote a context into _ctx, so later
                    // rounds continue it and Dispose must delete it; a failure on the first round
                    // leaves _hasCtx false.
                    _hasCtx = true;
                }

                // The COMPLETE statuses need CompleteAuthToken on the output token before it is
                // copied and sent, so it runs while the buffer is still allocated.
                bool completeNeeded = status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE;
                int cs = completeNeeded ? CompleteAuthToken(_ctx, ref outBufDesc) : SEC_E_OK;

                // Reads back the output buffer header, because the package replaced pvBuffer and
                // cbBuffer with its own allocation and the token length.
                var outRetHdr = (SecBuffer)Marshal.PtrToStructure(outBufPtr, typeof(SecBuffer));
                byte[] outToken = new byte[0];
                if (outRetHdr.pvBuffer != IntPtr.Zero)
                {
                    if (outRetHdr.cbBuffer > 0)
                    {
                        outToken = new byte[outRetHdr.cbBuffer];
                        Marshal.Copy(outRetHdr.pvBuffer, outToken, 0, outRetHdr.cbBuffer);
                    }
                    // The package buffer is freed after copying, even when it has zero length.
                    FreeContextBuffer(outRetHdr.pvBuffer);
                }

                // After a completion the status is folded into OK or CONTINUE so the checks below
                // cover it.
                if (completeNeeded)
                {
                    if (cs != SEC_E_OK)
                    {
                        throw new Win32Exception(cs,
                            "CompleteAuthToken failed: 0x" + cs.ToString("X8"));
                    }
                    // Example: SEC_I_COMPLETE_AND_CONTINUE becomes SEC_I_CONTINUE_NEEDED, so
                    // IsComplete stays false and the caller sends outToken and waits for another
                    // peer token; SEC_I_COMPLETE_NEEDED becomes SEC_E_OK.
                    status = status == SEC_I_COMPLETE_NEEDED ? SEC_E_OK : SEC_I_CONTINUE_NEEDED;
                }

                if (status == SEC_E_OK)
                {
                    IsComplete = true;
                }
                else if (status != SEC_I_CONTINUE_NEEDED)
                {
                    // Any remaining status is a failure; the already copied token is dropped, and
                    // the finally block still frees the native buffers.
                    throw new Win32Exception(status,
                        "SSPI " + Package + " authentication failed: 0x" + status.ToString("X8"));
                }
                return outToken;
            }
            finally
            {
                Marshal.FreeHGlobal(outBufPtr);
                if (inBufPtr != IntPtr.Zero) Marshal.FreeHGlobal(inBufPtr);
                if (inPtr != IntPtr.Zero) Marshal.FreeHGlobal(inPtr);
            }
        }

        // Name of the authenticated principal, taken from the context token
        // when available, otherwise from the package names attribute.
        public string UserName
        {
            get
            {
                // Before completion there is no principal, so null is returned without touching
                // native state; a name once found is cached in _userName.
                if (!IsComplete) return null;
                if (_userName != null) return _userName;
                // ResolveIdentity does nothing on client contexts, so clients always go on to the
                // names attribute below.
                ResolveIdentity();
                if (_userName == null)
                {
                    // No token name: fall back to the names attribute.
                    IntPtr p = Marshal.AllocHGlobal(IntPtr.Size);
                    try
                    {
                        // SECPKG_ATTR_NAMES fills a single pointer to a package-allocated Unicode
                        // string, which is copied into managed memory and then freed with
                        // FreeContextBuffer.
                        int st = QueryContextAttributes(_ctx, SECPKG_ATTR_NAMES, p);
                        if (st == SEC_E_OK)
                        {
                            IntPtr s = Marshal.ReadIntPtr(p);
                            if (s != IntPtr.Zero)
                            {
                                _userName = Marshal.PtrToStringUni(s);
                                FreeContextBuffer(s);
                            }
                        }
                    }
                    finally { Marshal.FreeHGlobal(p); }
                }
                // If neither source yields a name, this is null, and a later call retries only the
                // names attribute, since ResolveIdentity runs once.
                return _userName;
            }
        }

        // True when the server accepted the client as a null session.
        public bool IsNullSession
        {
            // Reads the flags stored by the last AcceptSecurityContext call; on clients this is
            // always false.
            get { return _server && (_contextAttributes & ASC_RET_NULL_SESSION) != 0; }
        }

        // True when the server-side context is complete, is not a null session,
        // and its token resolves to an account that is neither anonymous nor guest.
        public bool IsAcceptableIdentity
        {
            get
            {
                // Null sessions are rejected from the flags alone, before any access token is
                // queried.
                if (!IsComplete || !_server || IsNullSession) return false;
                ResolveIdentity();
                return _identityAcceptable;
            }
        }

        private void ResolveIdentity()
        {
            // _identityResolved is set before the token query, so a failed query is not retried
            // and leaves _identityAcceptable false.
            if (_identityResolved || !_server || !IsComplete) return;
            _identityResolved = true;
            IntPtr token;
            if (QuerySecurityContextToken(_ctx, out token) != SEC_E_OK || token == IntPtr.Zero)
            {
                return;
            }
            try
            {
                // Any exception while building or checking the identity marks it unacceptable, and
                // the finally closes the token on both paths.
                using (var id = new WindowsIdentity(token))
                {
                    _userName = id.Name;
                    _identityAcceptable = !WindowsAuth.IsAnonymousOrGuest(id);
                }
            }
            catch (Exception) { _identityAcceptable = false; }
            finally { CloseHandle(token); }
        }

        // The mechanism SSPI actually chose, which differs from the package
        // requested when it negotiates (Negotiate selects Kerberos or NTLM in
        // its own preference order).
        public string NegotiatedPackage
        {
            get
            {
                // Available once the first round has created a context, even before IsComplete;
                // the value is queried fresh on every call and not cached.
                if (!_hasCtx) return null;
                IntPtr p = Marshal.AllocHGlobal(IntPtr.Size);
                try
                {
                    if (QueryContextAttributes(_ctx, SECPKG_ATTR_PACKAGE_INFO, p) != SEC_E_OK)
                    {
                        return null;
                    }
                    IntPtr info = Marshal.ReadIntPtr(p);
                    if (info == IntPtr.Zero) return null;
                    try
                    {
                        // SecPkgInfoW layout: capabilities(4), version(2), rpcid(2),
                        // MaxToken(4), Name(pointer, 8-byte aligned on 64-bit), ...
                        int nameOffset = IntPtr.Size == 8 ? 16 : 12;
                        IntPtr s = Marshal.ReadIntPtr(info, nameOffset);
                        return s == IntPtr.Zero ? null : Marshal.PtrToStringUni(s);
                    }
                    finally { FreeContextBuffer(info); }
                }
                finally { Marshal.FreeHGlobal(p); }
            }
        }

        /// <summary>
        /// Returns the package size limits used by Wrap and Unwrap; a failed query throws rather
        /// than returning zero sizes.
        /// </summary>
        private SecPkgContextSizes Sizes()
        {
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecPkgContextSizes)));
            try
            {
                int st = QueryContextAttributes(_ctx, SECPKG_ATTR_SIZES, p);
                if (st != SEC_E_OK)
                {
                    throw new Win32Exception(st, "QueryContextAttributes(SIZES) failed: 0x" + st.ToString("X8"));
                }
                return (SecPkgContextSizes)Marshal.PtrToStructure(p, typeof(SecPkgContextSizes));
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        // NTLM contexts are wrapped with MakeSignature/VerifySignature; other
        // packages use EncryptMessage/DecryptMessage.
        private bool IsNtlm
        {
            // Falls back to the requested package name when the negotiated one cannot be read, and
            // queries the context again on every use.
            get { return string.Equals(NegotiatedPackage ?? Package, "NTLM", StringComparison.OrdinalIgnoreCase); }
        }

        public byte[] Wrap(byte[] data)
        {
            // Wrap lays the message out in one native block as signature or trailer, then data,
            // then padding, and returns those buffers concatenated in that order.
            if (!IsComplete) throw new InvalidOperationException("Not authenticated.");
            SecPkgContextSizes sizes = Sizes();
            bool sign = IsNtlm;
            // NTLM reserves the maximum signature length in front of the data; other packages
            // reserve the security trailer size instead.
            int secLen = sign ? sizes.cbMaxSignature : sizes.cbSecurityTrailer;
            int bufCount = sign ? 2 : 3;

            // Example: secLen 16, 10 data bytes and block size 8 give a 35-byte block; the data is
            // copied to offset 16 and the padding starts at offset 26.
            IntPtr messageBlock = Marshal.AllocHGlobal(secLen + data.Length + sizes.cbBlockSize + 1);
            // Room for three SecBuffer headers is always allocated; for NTLM only the first two
            // are used because cBuffers is 2.
            IntPtr bufArray = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBuffer)) * 3);
            try
            {
                int secBufferSize = Marshal.SizeOf(typeof(SecBuffer));
                Marshal.Copy(data, 0, messageBlock + secLen, data.Length);
                Marshal.StructureToPtr(new SecBuffer { BufferType = SECBUFFER_TOKEN, cbBuffer = secLen, pvBuffer = messageBlock }, bufArray, false);
                Marshal.StructureToPtr(new SecBuffer { BufferType = SECBUFFER_DATA, cbBuffer = data.Length, pvBuffer = messageBlock + secLen }, bufArray + secBufferSize, false);
                Marshal.StructureToPtr(new SecBuffer { BufferType = SECBUFFER_PADDING, cbBuffer = sizes.cbBlockSize, pvBuffer = messageBlock + secLen + data.Length }, bufArray + 2 * secBufferSize, false);
                SecBufferDesc desc = new SecBufferDesc { ulVersion = SECBUFFER_VERSION, cBuffers = bufCount, pBuffers = bufArray };
                // The package may shrink the buffer lengths it was given, so the lengths read back
                // below, not secLen and cbBlockSize, decide the output size.
                int st = sign ? MakeSignature(_ctx, 0, ref desc, 0) : EncryptMessage(_ctx, SECQOP_WRAP_NO_ENCRYPT, ref desc, 0);
                if (st != SEC_E_OK) throw new Win32Exception(st, "Wrap failed: 0x" + st.ToString("X8"));
                SecBuffer sig = (SecBuffer)Marshal.PtrToStructure(bufArray, typeof(SecBuffer));
                SecBuffer mid = (SecBuffer)Marshal.PtrToStructure(bufArray + secBufferSize, typeof(SecBuffer));
                // For NTLM no padding buffer was passed, so an empty SecBuffer with zero length
                // adds nothing to the result.
                SecBuffer pad = bufCount == 3 ? (SecBuffer)Marshal.PtrToStructure(bufArray + 2 * secBufferSize, typeof(SecBuffer)) : new SecBuffer();
                // Example: a 16-byte signature and 10 data bytes give a 26-byte result, whose
                // first 16 bytes Unwrap splits off again as the signature.
                var result = new byte[sig.cbBuffer + mid.cbBuffer + pad.cbBuffer];
                if (sig.cbBuffer > 0) Marshal.Copy(sig.pvBuffer, result, 0, sig.cbBuffer);
                if (mid.cbBuffer > 0) Marshal.Copy(mid.pvBuffer, result, sig.cbBuffer, mid.cbBuffer);
                if (pad.cbBuffer > 0) Marshal.Copy(pad.pvBuffer, result, sig.cbBuffer + mid.cbBuffer, pad.cbBuffer);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(bufArray);
                Marshal.FreeHGlobal(messageBlock);
            }
        }

        public byte[] Unwrap(byte[] token)
        {
            if (!IsComplete) throw new InvalidOperationException("Not authenticated.");
            // Null, empty and over-long tokens are all rejected with the same message, before any
            // package size query.
            if (token == null || token.Length == 0 || token.Length > MaxTokenSize) throw new ArgumentException("Invalid token.");

            if (IsNtlm)
            {
                // NTLM tokens from Wrap begin with cbMaxSignature bytes of signature, so a shorter
                // token cannot be split.
                int sigLen = Sizes().cbMaxSignature;
                if (token.Length < sigLen) throw new ArgumentException("Invalid token.");
                return VerifySplit(token, sigLen);
            }

            // Other packages get the whole token as one stream and locate the trailer, data and
            // padding themselves.
            return UnwrapStream(token, false);
        }

        private byte[] UnwrapStream(byte[] token, bool signature)
        {
            IntPtr tokenPtr = Marshal.AllocHGlobal(token.Length);
            int secBufferSize = Marshal.SizeOf(typeof(SecBuffer));
            IntPtr bufArray = Marshal.AllocHGlobal(secBufferSize * 2);
            try
            {
                Marshal.Copy(token, 0, tokenPtr, token.Length);
                // The STREAM buffer holds the entire token, and the package fills in the empty
                // DATA buffer to point at the payload inside tokenPtr.
                Marshal.StructureToPtr(new SecBuffer { BufferType = SECBUFFER_STREAM, cbBuffer = token.Length, pvBuffer = tokenPtr }, bufArray, false);
                Marshal.StructureToPtr(new SecBuffer { BufferType = SECBUFFER_DATA, cbBuffer = 0, pvBuffer = IntPtr.Zero }, bufArray + secBufferSize, false);
                SecBufferDesc desc = new SecBufferDesc { ulVersion = SECBUFFER_VERSION, cBuffers = 2, pBuffers = bufArray };
                uint discarded;
                int st = signature ? VerifySignature(_ctx, ref desc, 0, out discarded) : DecryptMessage(_ctx, ref desc, 0, out discarded);
                if (st != SEC_E_OK) throw new Win32Exception(st, "Unwrap failed: 0x" + st.ToString("X8"));
                // The payload lies inside tokenPtr, so it is copied out here before the finally
                // frees that block.
                SecBuffer data = (SecBuffer)Marshal.PtrToStructure(bufArray + secBufferSize, typeof(SecBuffer));
                // Math.Max turns a negative length into an empty array, and a zero length or null
                // pointer also yields an empty result.
                byte[] result = new byte[Math.Max(0, data.cbBuffer)];
                if (data.cbBuffer > 0 && data.pvBuffer != IntPtr.Zero) Marshal.Copy(data.pvBuffer, result, 0, data.cbBuffer);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(bufArray);
                Marshal.FreeHGlobal(tokenPtr);
            }
        }

        private byte[] VerifySplit(byte[] token, int sigLen)
        {
            IntPtr tokenPtr = Marshal.AllocHGlobal(token.Length);
            int secBufferSize = Marshal.SizeOf(typeof(SecBuffer));
            IntPtr bufArray = Marshal.AllocHGlobal(secBufferSize * 2);
            try
            {
                Marshal.Copy(token, 0, tokenPtr, token.Length);
                // Mirrors the NTLM layout of Wrap: the first sigLen bytes are the signature and
                // the rest is the signed data.
                Marshal.StructureToPtr(new SecBuffer { BufferType = SECBUFFER_TOKEN, cbBuffer = sigLen, pvBuffer = tokenPtr }, bufArray, false);
                Marshal.StructureToPtr(new SecBuffer { BufferType = SECBUFFER_DATA, cbBuffer = token.Length - sigLen, pvBuffer = tokenPtr + sigLen }, bufArray + secBufferSize, false);
                SecBufferDesc desc = new SecBufferDesc { ulVersion = SECBUFFER_VERSION, cBuffers = 2, pBuffers = bufArray };
                uint discarded;
                int st = VerifySignature(_ctx, ref desc, 0, out discarded);
                if (st != SEC_E_OK) throw new Win32Exception(st, "Unwrap failed: 0x" + st.ToString("X8"));
                // The payload is copied from the managed token, which holds the same bytes that
                // were just verified.
                byte[] payload = new byte[token.Length - sigLen];
                Array.Copy(token, sigLen, payload, 0, payload.Length);
                return payload;
            }
            finally
            {
                Marshal.FreeHGlobal(bufArray);
                Marshal.FreeHGlobal(tokenPtr);
            }
        }

        public void Dispose()
        {
            // The context and credentials are released before the blocks that hold their handles,
            // because the release calls read the handles from those blocks.
            if (_hasCtx)
            {
                DeleteSecurityContext(_ctx);
                _hasCtx = false;
            }
            if (_hasCred)
            {
                FreeCredentialsHandle(_cred);
                _hasCred = false;
            }
            // Pointers are zeroed and flags cleared, so a second Dispose, including after the
            // constructor's own call on failure, frees nothing twice.
            if (_ctx != IntPtr.Zero) { Marshal.FreeHGlobal(_ctx); _ctx = IntPtr.Zero; }
            if (_cred != IntPtr.Zero) { Marshal.FreeHGlobal(_cred); _cred = IntPtr.Zero; }
        }

        // ---- P/Invoke declarations (secur32.dll) ----

        [StructLayout(LayoutKind.Sequential)]
        private struct SecBuffer
        {
            /// <summary>
            /// Field order follows the native SecBuffer layout: length, type, pointer.
            /// </summary>
            public int cbBuffer;
            public int BufferType;
            public IntPtr pvBuffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SecBufferDesc
        {
            public int ulVersion;
            public int cBuffers;
            public IntPtr pBuffers;
        }

        /// <summary>
        /// Two pointer-sized fields, so Marshal.SizeOf gives the byte size of each handle block
        /// allocated in the constructor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecHandle
        {
            public IntPtr Lower;
            public IntPtr Upper;
        }

        /// <summary>
        /// Filled by Sizes; Wrap reads cbMaxSignature, cbBlockSize and cbSecurityTrailer, and
        /// Unwrap reads cbMaxSignature.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecPkgContextSizes
        {
            public int cbMaxToken;
            public int cbMaxSignature;
            public int cbBlockSize;
            public int cbSecurityTrailer;
        }

        // SEC_WINNT_AUTH_IDENTITY_W, for the anonymous binding.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SecWinNtAuthIdentity
        {
            public IntPtr User;
            public int UserLength;
            public IntPtr Domain;
            public int DomainLength;
            public IntPtr Password;
            public int PasswordLength;
            public int Flags;
        }

        /// <summary>
        /// Writes the new credentials handle into the block at 'credential'; callers here discard
        /// the expiry.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        private static extern int AcquireCredentialsHandle(
            string principal, string package, int credentialUse,
            IntPtr logonId, IntPtr authData, IntPtr getKeyFn, IntPtr getKeyArgument,
            IntPtr credential, out long expiry);

        [DllImport("secur32.dll")]
        private static extern int AcceptSecurityContext(
            IntPtr credential, IntPtr context, ref SecBufferDesc input, int contextReq,
            int targetDataRep, IntPtr newContext, ref SecBufferDesc output,
            out int contextAttributes, out long expiry);

        /// <summary>
        /// 'input' is a pointer to a SecBufferDesc, zero on the first client round.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        private static extern int InitializeSecurityContext(
            IntPtr credential, IntPtr context, string targetName, int contextReq,
            int reserved1, int targetDataRep, IntPtr input, int reserved2,
            IntPtr newContext, ref SecBufferDesc output, out int contextAttributes,
            out long expiry);

        [DllImport("secur32.dll")]
        private static extern int CompleteAuthToken(IntPtr context, ref SecBufferDesc token);

        [DllImport("secur32.dll")]
        private static extern int DeleteSecurityContext(IntPtr context);

        [DllImport("secur32.dll")]
        private static extern int FreeCredentialsHandle(IntPtr credential);

        [DllImport("secur32.dll")]
        private static extern int FreeContextBuffer(IntPtr buffer);

        [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
        private static extern int QueryContextAttributes(
            IntPtr context, int attribute, IntPtr buffer);

        // Access token of the established context; the caller closes the handle.
        [DllImport("secur32.dll")]
        private static extern int QuerySecurityContextToken(IntPtr context, out IntPtr token);

        [DllImport("secur32.dll")]
        private static extern int EncryptMessage(
            IntPtr context, uint qop, ref SecBufferDesc message, int sequence);

        [DllImport("secur32.dll")]
        private static extern int DecryptMessage(
            IntPtr context, ref SecBufferDesc message, int sequence, out uint qop);

        [DllImport("secur32.dll")]
        private static extern int MakeSignature(
            IntPtr context, uint qop, ref SecBufferDesc message, int sequence);

        [DllImport("secur32.dll")]
        private static extern int VerifySignature(
            IntPtr context, ref SecBufferDesc message, int sequence, out uint qop);

        /// <summary>
        /// Closes the access token obtained in ResolveIdentity.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
