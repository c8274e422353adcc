/*
 * Runs a Windows SSPI authentication handshake through secur32.dll and, once it completes, signs
 * and verifies messages with the resulting security context. A client or server instance acquires
 * credentials for the current process in its constructor. It keeps the credential and context
 * handles in native memory that it allocates itself. Callers pass each peer token to Step and send
 * back what it returns until IsComplete turns true; Wrap, Unwrap and ClientUserName then work on
 * that same context handle. Every SecBufferDesc and SecBuffer is laid out by hand in BuildDesc and
 * read back by ReadBuffer, and Dispose releases the SSPI handles before the memory that holds
 * them.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorneTec.MailRelay.Delivery
{
    /// <summary>
    /// Thin, explicit wrapper around the Windows SSPI client/server context
    /// loop: the "token blob in, token blob out" state machine.
    /// </summary>
    /// <remarks>
    /// The driving protocol is the same for every consumer:
    ///
    /// <code>
    /// SspiContext ctx = SspiContext.Client(...);
    /// byte[] token = null;               // start: no inbound token yet
    /// while (!ctx.IsComplete)
    /// {
    ///     byte[] outbound = ctx.Step(token);
    ///     token = Exchange(outbound);    // one round trip on the real protocol
    /// }
    /// </code>
    ///
    /// Credentials are acquired for the current process identity; the
    /// package name is chosen by the caller.
    /// </remarks>
    public sealed class SspiContext : IDisposable
    {
        // SECPKG_CRED_* / SECPKG_ATTR_* / SEC_* — winerror.h / sspi.h values.
        private const int SECPKG_CRED_INBOUND = 0x00000001;
        /// <summary>
        /// Clients acquire credentials with OUTBOUND and servers with INBOUND; the choice is made
        /// once, in the constructor.
        /// </summary>
        private const int SECPKG_CRED_OUTBOUND = 0x00000002;
        private const int SECURITY_NATIVE_DREP = 0x00000010;
        private const int SEC_E_OK = 0x00000000;
        /// <summary>
        /// Step treats SEC_E_OK and the three SEC_I_ codes as success. Any other status from the
        /// handshake call becomes a Win32Exception that carries the hex code.
        /// </summary>
        private const int SEC_I_CONTINUE_NEEDED = 0x00090312;
        private const int SEC_I_COMPLETE_NEEDED = 0x00090313;
        private const int SEC_I_COMPLETE_AND_CONTINUE = 0x00090314;

        // SECBUFFER_* — sspi.h.
        private const int SECBUFFER_DATA = 1;
        private const int SECBUFFER_TOKEN = 2;
        private const int SECBUFFER_PADDING = 9;
        private const int SECBUFFER_STREAM = 10;

        // ISC_REQ_* / ASC_REQ_* — sspi.h.
        private const int ISC_REQ_MUTUAL_AUTH = 0x00000002;
        private const int ISC_REQ_CONFIDENTIALITY = 0x00000010;
        private const int ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
        private const int ISC_REQ_CONNECTION = 0x00000800;
        private const int ISC_REQ_INTEGRITY = 0x00010000;
        /// <summary>
        /// The ALLOCATE_MEMORY flags make SSPI allocate the output token itself. That is why Step
        /// passes an empty output buffer, and why ReadBuffer later releases that buffer with
        /// FreeContextBuffer.
        /// </summary>
        private const int ASC_REQ_ALLOCATE_MEMORY = 0x00000100;
        private const int ASC_REQ_CONNECTION = 0x00000800;

        // SECPKG_ATTR_NAMES / SECPKG_ATTR_SIZES — sspi.h.
        private const int SECPKG_ATTR_SIZES = 0;
        /// <summary>
        /// Wrap queries SIZES and ClientUserName queries NAMES; each structure is read by hand at
        /// fixed offsets.
        /// </summary>
        private const int SECPKG_ATTR_NAMES = 1;

        // SECQOP_WRAP_NO_ENCRYPT → signing only.
        private const uint SECQOP_WRAP_NO_ENCRYPT = 0x80000001;

        /// <summary>
        /// Upper bound on a handshake token accepted by Step and on a wrapped message accepted by
        /// Unwrap. Larger inputs are rejected before any native memory is allocated.
        /// </summary>
        private const int MaxTokenSize = 65536;

        // =====================================================================
        // P/Invoke — secur32.dll.
        // =====================================================================
        [DllImport("secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int AcquireCredentialsHandle(
            string principal,
            string package,
            int credentialUse,
            IntPtr logonId,
            IntPtr authData,
            IntPtr getKeyFn,
            IntPtr getKeyArgument,
            IntPtr credential,
            out long expiry);

        /// <summary>
        /// The credential, context and newContext arguments are pointers to the hand-allocated
        /// handle blocks, and input and output are pointers to descriptors built by BuildDesc.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int InitializeSecurityContext(
            IntPtr credential,
            IntPtr context,
            string targetName,
            int contextReq,
            int reserved1,
            int targetDataRep,
            IntPtr input,
            int reserved2,
            IntPtr newContext,
            IntPtr output,
            out int contextAttributes,
            out long expiry);

        /// <summary>
        /// Server half of the handshake. It takes the same handle and descriptor pointers as the
        /// client call, but no target name.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint = "AcceptSecurityContext", SetLastError = false)]
        private static extern int AcceptSecurityContext(
            IntPtr credential,
            IntPtr context,
            IntPtr input,
            int contextReq,
            int targetDataRep,
            IntPtr newContext,
            IntPtr output,
            out int contextAttributes,
            out long expiry);

        /// <summary>
        /// Called by Step only when the handshake status asks for the output token to be completed.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = false)]
        private static extern int CompleteAuthToken(IntPtr context, IntPtr token);

        [DllImport("secur32.dll", SetLastError = false)]
        private static extern int DeleteSecurityContext(IntPtr context);

        [DllImport("secur32.dll", SetLastError = false)]
        private static extern int FreeCredentialsHandle(IntPtr credential);

        [DllImport("secur32.dll", SetLastError = false)]
        private static extern int FreeContextBuffer(IntPtr buffer);

        /// <summary>
        /// The buffer receives the attribute structure: SecPkgContext_Sizes for Wrap, or a single
        /// name pointer for ClientUserName.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint = "QueryContextAttributesW", SetLastError = false)]
        private static extern int QueryContextAttributes(
            IntPtr context,
            int attribute,
            IntPtr buffer);

        [DllImport("secur32.dll", SetLastError = false)]
        private static extern int DecryptMessage(
            IntPtr context,
            IntPtr message,
            int sequence,
            out uint qop);

        [DllImport("secur32.dll", SetLastError = false)]
        private static extern int EncryptMessage(
            IntPtr context,
            uint qop,
            IntPtr message,
            int sequence);

        /// <summary>The SSPI package name this context was created for.</summary>
        public string Package { get; }

        /// <summary>True once the handshake has completed.</summary>
        public bool IsComplete { get; private set; }

        /// <summary>
        /// Selects AcceptSecurityContext instead of InitializeSecurityContext on every Step.
        /// </summary>
        private readonly bool _server;
        private readonly string _target;
        /// <summary>
        /// Request flags fixed at construction and passed unchanged on every Step call.
        /// </summary>
        private readonly int _requirements;

        // CredHandle / CtxtHandle storage, hand-allocated as raw native memory.
        private nint _cred;
        private nint _ctx;
        /// <summary>
        /// These flags record whether the handle memory holds a live SSPI handle, which is separate
        /// from whether that memory is allocated. Dispose checks both conditions.
        /// </summary>
        private bool _haveCred;
        private bool _haveCtx;

        private SspiContext(string package, bool server, string target, int requirements)
        {
            Package = package;
            _server = server;
            _target = target;
            _requirements = requirements;

            // SSPI writes the new handle into these blocks, so they must exist before
            // AcquireCredentialsHandle runs. Two pointer-sized fields take 16 bytes on 64-bit and
            // 8 bytes on 32-bit.
            _cred = Marshal.AllocHGlobal(IntPtr.Size * 2); // CredHandle = 2 pointer-sized fields
            _ctx = Marshal.AllocHGlobal(IntPtr.Size * 2);  // CtxtHandle = same shape

            // A null principal selects the current process identity, and the expiry time is
            // discarded.
            int status = AcquireCredentialsHandle(
                principal: null,
                package: package,
                credentialUse: server ? SECPKG_CRED_INBOUND : SECPKG_CRED_OUTBOUND,
                logonId: IntPtr.Zero,
                authData: IntPtr.Zero,
                getKeyFn: IntPtr.Zero,
                getKeyArgument: IntPtr.Zero,
                credential: _cred,
                expiry: out _);
            if (status != SEC_E_OK)
            {
                // Dispose frees both handle blocks. Because _haveCred is still false here, it
                // skips FreeCredentialsHandle for a handle that was never acquired.
                Dispose();
                throw new Win32Exception(status, $"AcquireCredentialsHandle({package}) failed: {new Win32Exception(status).Message}");
            }
            // Set only after success, so Dispose releases exactly the credentials that were
            // acquired.
            _haveCred = true;
        }

        /// <summary>
        /// Builds the CLIENT-side context (InitializeSecurityContext) for the
        /// named SSPI package, using the current process credentials.
        /// <paramref name="targetName"/> is passed through as the target name.
        /// </summary>
        public static SspiContext Client(string package, string targetName, bool mutualAuthAndIntegrity)
        {
            // Example: with mutualAuthAndIntegrity false the flags are 0x900; with it true they
            // become 0x10912, which adds mutual auth, integrity and confidentiality.
            int requirements = ISC_REQ_CONNECTION | ISC_REQ_ALLOCATE_MEMORY;
            if (mutualAuthAndIntegrity)
            {
                requirements |= ISC_REQ_MUTUAL_AUTH | ISC_REQ_INTEGRITY | ISC_REQ_CONFIDENTIALITY;
            }
            return new SspiContext(package, server: false, target: targetName, requirements);
        }

        /// <summary>
        /// Builds the SERVER-side context (AcceptSecurityContext) for the
        /// named SSPI package.
        /// </summary>
        public static SspiContext Server(string package)
        {
            // The server side uses fixed flags and no target name.
            return new SspiContext(
                package,
                server: true,
                target: null,
                requirements: ASC_REQ_CONNECTION | ASC_REQ_ALLOCATE_MEMORY);
        }

        /// <summary>
        /// One round trip of the SSPI exchange. Pass the peer's previous
        /// response as <paramref name="input"/> — null on the first call.
        /// Returns the token to send to the peer, which may itself be empty.
        /// <see cref="IsComplete"/> turns true once the handshake is done.
        ///
        /// Buffer management: allocate a SECBUFFER_TOKEN output, let SSPI
        /// fill it with FreeContextBuffer-allocated memory, copy out, then
        /// FreeContextBuffer it.
        /// </summary>
        public byte[] Step(byte[] input)
        {
            // A null input is allowed on the first call and skips this check; an empty array also
            // passes.
            if (input != null && input.Length > MaxTokenSize)
            {
                throw new InvalidOperationException("SSPI token too large.");
            }

            IntPtr inputDesc = IntPtr.Zero;
            IntPtr inputData = IntPtr.Zero;
            IntPtr outputDesc = IntPtr.Zero;
            try
            {
                if (input != null)
                {
                    // Math.Max keeps the allocation non-zero for an empty token, while the
                    // descriptor still records the true length.
                    inputData = Marshal.AllocHGlobal(Math.Max(1, input.Length));
                    Marshal.Copy(input, 0, inputData, input.Length);
                    // With no input, inputDesc stays zero and is passed as a null pointer, meaning
                    // no input token.
                    inputDesc = BuildDesc(new[] { (SECBUFFER_TOKEN, input.Length, inputData) });
                }
                // The output buffer starts with length 0 and a null pointer; SSPI fills in both
                // because the request flags include allocate-memory.
                outputDesc = BuildDesc(new[] { (SECBUFFER_TOKEN, 0, IntPtr.Zero) });

                int status;
                if (_server)
                {
                    // The first call passes a null context so SSPI creates one in _ctx. Later
                    // calls pass _ctx as both the existing context and the new one, which
                    // continues the same handshake.
                    status = AcceptSecurityContext(
                        credential: _cred,
                        context: _haveCtx ? _ctx : IntPtr.Zero,
                        input: inputDesc,
                        contextReq: _requirements,
                        targetDataRep: SECURITY_NATIVE_DREP,
                        newContext: _ctx,
                        output: outputDesc,
                        contextAttributes: out _,
                        expiry: out _);
                }
                else
                {
                    status = InitializeSecurityContext(
                        credential: _cred,
                        context: _haveCtx ? _ctx : IntPtr.Zero,
                        targetName: _target,
                        contextReq: _requirements,
                        reserved1: 0,
                        targetDataRep: SECURITY_NATIVE_DREP,
                        input: inputDesc,
                        reserved2: 0,
                        newContext: _ctx,
                        output: outputDesc,
                        contextAttributes: out _,
                        expiry: out _);
                }

                // _haveCtx is set on every success status, so later Steps continue the context and
                // Dispose deletes it.
                if (status == SEC_E_OK || status == SEC_I_CONTINUE_NEEDED || status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE)
                {
                    _haveCtx = true;
                }

                if (status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE)
                {
                    int completeStatus = CompleteAuthToken(_ctx, outputDesc);
                    if (completeStatus != SEC_E_OK)
                    {
                        throw new Win32Exception(completeStatus, $"CompleteAuthToken failed: {new Win32Exception(completeStatus).Message}");
                    }
                    // Example: COMPLETE_NEEDED becomes SEC_E_OK, so this Step ends the handshake.
                    // COMPLETE_AND_CONTINUE becomes CONTINUE_NEEDED, so the caller loops again.
                    status = status == SEC_I_COMPLETE_NEEDED ? SEC_E_OK : SEC_I_CONTINUE_NEEDED;
                }

                // The token is read and freed before the status check, so the SSPI-allocated
                // buffer is released even when the status leads to the exception below. A
                // completing Step can still return a non-empty token that must be sent to the
                // peer.
                byte[] output = ReadBuffer(outputDesc, 0, free: true);
                if (status == SEC_E_OK)
                {
                    IsComplete = true;
                }
                else if (status != SEC_I_CONTINUE_NEEDED)
                {
                    // Any status other than OK or CONTINUE_NEEDED ends the handshake with an
                    // exception; IsComplete stays false.
                    throw new Win32Exception(
                        status,
                        $"{(_server ? "AcceptSecurityContext" : "InitializeSecurityContext")}({Package}) failed: {new Win32Exception(status).Message} (0x{status:X8})");
                }
                return output;
            }
            finally
            {
                // The input copy belongs to this method and is freed here. The output token was
                // already freed by ReadBuffer, so FreeDesc only releases the descriptor blocks.
                if (inputData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(inputData);
                }
                FreeDesc(inputDesc);
                FreeDesc(outputDesc);
            }
        }

        /// <summary>
        /// Unwraps/validates a token produced by the peer with
        /// <see cref="Wrap"/>. Returns the contents of the DATA buffer.
        /// </summary>
        public byte[] Unwrap(byte[] wrapped)
        {
            // Null, empty and oversized messages are rejected before anything is allocated.
            if (wrapped == null || wrapped.Length == 0 || wrapped.Length > MaxTokenSize)
            {
                throw new InvalidOperationException("Invalid wrapped token.");
            }
            IntPtr streamData = Marshal.AllocHGlobal(wrapped.Length);
            IntPtr messageDesc = IntPtr.Zero;
            try
            {
                Marshal.Copy(wrapped, 0, streamData, wrapped.Length);
                // SSPI splits the STREAM buffer in place and points the DATA buffer, index 1, into
                // it. For that reason the copy is read before the streamData block is freed in finally.
                messageDesc = BuildDesc(new[]
                {
                    (SECBUFFER_STREAM, wrapped.Length, streamData),
                    (SECBUFFER_DATA, 0, IntPtr.Zero),
                });
                // Sequence number 0 is passed, and the returned quality-of-protection value is
                // discarded.
                int status = DecryptMessage(_ctx, messageDesc, 0, out _);
                if (status != SEC_E_OK)
                {
                    throw new Win32Exception(status, $"DecryptMessage failed: {new Win32Exception(status).Message}");
                }
                // free is false because the DATA pointer lies inside the caller-allocated streamData
                // block and was not allocated by SSPI.
                return ReadBuffer(messageDesc, 1, free: false);
            }
            finally
            {
                // The descriptor is freed first, then the stream block, after ReadBuffer has
                // already copied the data out.
                if (messageDesc != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(messageDesc);
                }
                Marshal.FreeHGlobal(streamData);
            }
        }

        /// <summary>
        /// Wraps <paramref name="payload"/> with QOP_WRAP_NO_ENCRYPT (sign
        /// only) and returns token, payload and padding concatenated.
        /// </summary>
        public byte[] Wrap(byte[] payload)
        {
            // cbSecurityTrailer / cbBlockSize from the context's sizes — the
            // token and padding buffers are sized from them.
            IntPtr sizes = Marshal.AllocHGlobal(16);
            int cbSecurityTrailer, cbBlockSize;
            try
            {
                // SecPkgContext_Sizes is four 32-bit fields (cbMaxToken, cbMaxSignature,
                // cbBlockSize, cbSecurityTrailer). That gives a 16-byte block, with cbBlockSize at
                // offset 8 and cbSecurityTrailer at offset 12.
                int sizesStatus = QueryContextAttributes(_ctx, SECPKG_ATTR_SIZES, sizes);
                if (sizesStatus != SEC_E_OK)
                {
                    throw new Win32Exception(sizesStatus, $"QueryContextAttributes(SIZES) failed: {new Win32Exception(sizesStatus).Message}");
                }
                cbSecurityTrailer = Marshal.ReadInt32(sizes, 12);
                cbBlockSize = Marshal.ReadInt32(sizes, 8);
            }
            finally
            {
                // The sizes block is freed whether or not the query succeeded.
                Marshal.FreeHGlobal(sizes);
            }

            // Math.Max keeps each allocation non-zero when a size or the payload is 0; the
            // descriptor still records the true sizes.
            IntPtr tokenData = Marshal.AllocHGlobal(Math.Max(1, cbSecurityTrailer));
            IntPtr payloadData = Marshal.AllocHGlobal(Math.Max(1, payload.Length));
            IntPtr paddingData = Marshal.AllocHGlobal(Math.Max(1, cbBlockSize));
            IntPtr messageDesc = IntPtr.Zero;
            try
            {
                // The payload is copied into native memory because EncryptMessage works on the
                // data buffer in place. Signing only leaves the payload bytes readable.
                Marshal.Copy(payload, 0, payloadData, payload.Length);
                messageDesc = BuildDesc(new[]
                {
                    (SECBUFFER_TOKEN, cbSecurityTrailer, tokenData),
                    (SECBUFFER_DATA, payload.Length, payloadData),
                    (SECBUFFER_PADDING, cbBlockSize, paddingData),
                });
                // Sequence number 0 is passed, matching the value Unwrap uses.
                int status = EncryptMessage(_ctx, SECQOP_WRAP_NO_ENCRYPT, messageDesc, 0);
                if (status != SEC_E_OK)
                {
                    throw new Win32Exception(status, $"EncryptMessage failed: {new Win32Exception(status).Message}");
                }
                // Lengths are read after the call because SSPI may shorten the token and padding
                // buffers. free is false because all three pointers are this method's own HGlobal
                // blocks.
                byte[] signature = ReadBuffer(messageDesc, 0, free: false);
                byte[] signedPayload = ReadBuffer(messageDesc, 1, free: false);
                byte[] pad = ReadBuffer(messageDesc, 2, free: false);
                // Example: a 16-byte signature, a 100-byte payload and 0 bytes of padding give a
                // 116-byte result with the signature first. Unwrap hands that layout to SSPI as
                // one STREAM buffer.
                byte[] output = new byte[signature.Length + signedPayload.Length + pad.Length];
                Buffer.BlockCopy(signature, 0, output, 0, signature.Length);
                Buffer.BlockCopy(signedPayload, 0, output, signature.Length, signedPayload.Length);
                Buffer.BlockCopy(pad, 0, output, signature.Length + signedPayload.Length, pad.Length);
                return output;
            }
            finally
            {
                // The descriptor and all three data blocks are released even when EncryptMessage
                // fails.
                if (messageDesc != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(messageDesc);
                }
                Marshal.FreeHGlobal(tokenData);
                Marshal.FreeHGlobal(payloadData);
                Marshal.FreeHGlobal(paddingData);
            }
        }

        /// <summary>
        /// The negotiated client identity, for server-side allow-listing.
        /// Returns null if the query failed.
        /// </summary>
        public string ClientUserName()
        {
            // SecPkgContext_Names holds a single string pointer, so one pointer-sized block is
            // enough.
            IntPtr buffer = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                int status = QueryContextAttributes(_ctx, SECPKG_ATTR_NAMES, buffer);
                if (status != SEC_E_OK)
                {
                    // Returns null instead of throwing, so a failed query reads the same as an
                    // unknown user.
                    return null;
                }
                IntPtr namesPtr = Marshal.ReadIntPtr(buffer);
                string name = Marshal.PtrToStringUni(namesPtr);
                // The name string is SSPI-allocated. It is released once it has been copied into a
                // managed string.
                FreeContextBuffer(namesPtr);
                return name;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // =====================================================================
        // SecBufferDesc / SecBuffer native-layout helpers (hand-marshalled:
        // SecBuffer = {ULONG cbBuffer; ULONG BufferType; void* pvBuffer}).
        // =====================================================================
        private static int SecBufferSize
        {
            // A SecBuffer is two ULONGs plus a pointer: 4+4+8 = 16 bytes on 64-bit, 4+4+4 = 12
            // bytes on 32-bit.
            get { return IntPtr.Size == 8 ? 16 : 12; }
        }

        private static int DescSize
        {
            // SecBufferDesc {ulVersion, cBuffers, pBuffers} has the same shape, so it has the same
            // size.
            get { return IntPtr.Size == 8 ? 16 : 12; }
        }

        private static IntPtr BuildDesc((int type, int size, IntPtr data)[] buffers)
        {
            // The descriptor and its SecBuffer array share one allocation, with pBuffers pointing
            // just past the descriptor, so a single FreeHGlobal releases both. Example: two
            // buffers on 64-bit take 16 + 2*16 = 48 bytes.
            IntPtr desc = Marshal.AllocHGlobal(DescSize + (SecBufferSize * buffers.Length));
            IntPtr bufs = desc + DescSize;
            Marshal.WriteInt32(desc, 0, 0); // ulVersion (SECBUFFER_VERSION)
            Marshal.WriteInt32(desc, 4, buffers.Length);
            Marshal.WriteIntPtr(desc, 8, bufs);
            for (int i = 0; i < buffers.Length; i++)
            {
                // Each SecBuffer holds cbBuffer at offset 0, BufferType at offset 4 and pvBuffer
                // at offset 8.
                IntPtr b = bufs + (i * SecBufferSize);
                Marshal.WriteInt32(b, 0, buffers[i].size);
                Marshal.WriteInt32(b, 4, buffers[i].type);
                Marshal.WriteIntPtr(b, 8, buffers[i].data);
            }
            return desc;
        }

        private static byte[] ReadBuffer(IntPtr desc, int index, bool free)
        {
            // Follows pBuffers from the descriptor rather than recomputing it, so it reads
            // whatever array the descriptor points to.
            IntPtr bufs = Marshal.ReadIntPtr(desc, 8);
            IntPtr b = bufs + (index * SecBufferSize);
            int cb = Marshal.ReadInt32(b, 0);
            IntPtr data = Marshal.ReadIntPtr(b, 8);
            // A null data pointer gives an empty array whatever cb says, and a negative cb is
            // clamped to 0.
            byte[] output = new byte[data == IntPtr.Zero ? 0 : Math.Max(0, cb)];
            if (output.Length > 0)
            {
                Marshal.Copy(data, output, 0, output.Length);
            }
            if (free && data != IntPtr.Zero)
            {
                FreeContextBuffer(data);
                // The pointer is cleared after freeing, so a later read of the same buffer sees no
                // data and cannot free it twice.
                Marshal.WriteIntPtr(b, 8, IntPtr.Zero);
            }
            return output;
        }

        private static void FreeDesc(IntPtr desc)
        {
            if (desc != IntPtr.Zero)
            {
                // Only the descriptor itself is released here: input buffers
                // are freed by the caller, SSPI-allocated output buffers by
                // ReadBuffer.
                Marshal.FreeHGlobal(desc);
            }
        }

        /// <summary>
        /// Safe to call more than once, because each step clears its flag or pointer. It also runs
        /// from the constructor on a failed credential acquisition.
        /// </summary>
        public void Dispose()
        {
            if (_haveCtx)
            {
                // The context and credentials are released first, because their handle values live
                // in the blocks freed below.
                DeleteSecurityContext(_ctx);
                _haveCtx = false;
            }
            if (_haveCred)
            {
                FreeCredentialsHandle(_cred);
                _haveCred = false;
            }
            // The handle blocks are freed last and then zeroed, so a second Dispose does nothing.
            if (_ctx != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ctx);
                _ctx = IntPtr.Zero;
            }
            if (_cred != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_cred);
                _cred = IntPtr.Zero;
            }
        }
    }
}
