using System;
using System.Runtime.InteropServices;

namespace NorneTec.License
{
    // Declarations of the NorneTec License component v3 (NorneTec.License.dll). The COM interface
    // ids, vtable layout and option bit values belong to the vendor's header and are not known here,
    // so the interfaces are plain declarations: without the component the product runs as Lite.

    /// <summary>Options passed to LicCreateManager.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LicenseManagerOptions
    {
        public uint cbSize;
        public uint Flags;
        public Guid ProductId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] PhoneKey;
        public uint PhoneKeyVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string ServerUrl;
    }

    [Flags]
    public enum LicenseOptions : uint
    {
        Info = 0x1,
        UrlActivator = 0x2,
        UsbKey = 0x4,
        ImplicitProductUrl = 0x8,
        AntiReplayProduct = 0x10
    }

    /// <summary>Checks LicenseHost.VerifyModule runs before the component is loaded.</summary>
    [Flags]
    public enum LicenseHostChecks
    {
        ModuleSignature = 0x1,
        Authenticode = 0x2,
        All = ModuleSignature | Authenticode
    }

    public interface ILicenseManager3
    {
        ILicenseProduct4 GetProductById(ref Guid productId);
        ILicenseProduct4 AddProduct(ref Guid productId, string name);
        string GetSupportInfo(ref Guid productId);
    }

    /// <summary>A product licence; failures are COM errors with HRESULTs 0x8A1C1001 and up.</summary>
    public interface ILicenseProduct4
    {
        /// <summary>State -1 to 8, see LicenseClient.StateText.</summary>
        int GetState();
        int GetParameter();
        string GetProductKey();
        /// <summary>OLE dates: 0 = none, negative = unlimited.</summary>
        double GetValidUntil();
        double GetGraceUntil();
        void SetProductKey(string key);
        void ActivateOnline();
        void Renew(bool force);
        string GetRequestCode();
        void ActivatePhone(string responseCode);
    }
}
