using System;

namespace Welrotec.SVM.Patch.Daemon.Interop
{
	/// <summary>
	/// Values are the native union choice codes and must keep their numbers; WinTrust uses only
	/// File.
	/// </summary>
	internal enum WinTrustDataChoice : uint
	{
		/// <summary> Authenticode verification of a file </summary>
		File = 1,
		/// <summary> Verifying the membership of an SDPackage inside a catalog </summary>
		Catalog = 2,
		/// <summary> Verifying the complete certificate chain of one certificate (you give cert as data) </summary>
		Blob = 3,
		/// <summary> Verifying the integrity of an inmemory cms message containing the signerinfo </summary>
		Signer = 4,
		/// <summary> Verifying the integrity of an inmemory cms message containing the certificates </summary>
		Certificate = 5,
	}

	/// <summary>
	/// Bits are combined with |, and their values must match the native provider flags. WinTrust
	/// passes only RevocationCheckChainExcludeRoot.
	/// </summary>
	[Flags]
	internal enum WinTrustDataProvFlags : uint
	{
		/// <summary> The IE4 Chain Checking engine will attempt to verify content trust with the same juice that IE4 will download things.  Almost certianly you don't want this, and instead use the WintrustCertificateTrust as this matches WC_CHAIN_VERIFY in OE3. </summary>
		UseIe4TrustFlag = 0x00000001,
		/// <summary> Do not check if a chain is valid and signed by the root of all things - but in all other ways, verify.  This is the same as setting WTD_NO_POLICY in OE3 WinVerifyTrust.</summary>
		NoIe4ChainFlag = 0x00000002,
		/// <summary> Do not check policy signature, just that a chain exists, and the leaf is signed properly.  Using this may make you more vulnerable.  This is the same as not setting WTD_NO_POLICY in OE3 WinVerifyTrust. - But I would really recommend against using this function if you can.  It is poorly documented, and the results have not been analyzed to see what sorts of issues can arrise from using it. </summary>
		NoPolicyUsageFlag = 0x00000004,
		RevocationCheckNone = 0x00000010,
		RevocationCheckEndCert = 0x00000020,
		RevocationCheckChain = 0x00000040,
		RevocationCheckChainExcludeRoot = 0x00000080,
		SaferFlag = 0x00000100,  // Used by software restriction policies code only
		HashOnlyFlag = 0x00000200,
		UseDefaultOsverCheck = 0x00000400,
		LifetimeSigningFlag = 0x00000800,
		CacheOnlyUrlRetrieval = 0x00001000,
		DisableMD2andMD4 = 0x00002000
	}

	/// <summary>
	/// Native revocation check values; WinTrust asks for WholeChain.
	/// </summary>
	internal enum WinTrustDataRevocationChecks : uint
	{
		None = 0x00000000,
		WholeChain = 0x00000001
	}

	/// <summary>
	/// WinTrust uses Ignore, making one call that keeps no state, so no Close call has to follow.
	/// </summary>
	internal enum WinTrustDataStateAction : uint
	{
		Ignore = 0x00000000,
		Verify = 0x00000001,
		Close = 0x00000002,
		AutoCache = 0x00000003,
		AutoCacheFlush = 0x00000004
	}

	/// <summary>
	/// WinTrust passes None so the check never opens a dialog.
	/// </summary>
	internal enum WinTrustDataUIChoice : uint
	{
		/// <summary> Show all dialogs (Defaults when dwUIChoice left blank) </summary>
		All = 1,
		/// <summary> Do not display anything </summary>
		None = 2,
		/// <summary> Display dialogues only if there is UI to show </summary>
		NoBad = 3,
		/// <summary> Display dialogues only if there is UI to show </summary>
		NoGood = 4
	}

	/// <summary>
	/// Only meaningful when UI is allowed; WinTrust passes Execute.
	/// </summary>
	internal enum WinTrustDataUIContext : uint
	{
		/// <summary> The call is to find out if the current signed operation is safe to execute - and end users will see bad UI if this is not safe, or no UI if it is. </summary>
		Execute = 0,
		/// <summary> The call is to inform a user that they are about to install an ActiveX control - give them UI saying that. </summary>
		Install = 1
	}

	/// <summary> HResults (sort of) </summary>
	internal enum WinVerifyTrustResult : uint
	{
		/// <summary>
		/// Codes not listed here still come back as unnamed values; IsFileSignedAndTrusted accepts
		/// only Success.
		/// </summary>
		Success = 0,
		ProviderUnknown = 0x800B0001,
		ActionUnknown = 0x800B0002,
		SubjectFormUnknown = 0x800B0003,
		SubjectNotTrusted = 0x800B0004,
		FileNotSigned = 0x800B0100,
		SubjectExplicitlyDistrusted = 0x800B0111,
		SignatureOrFileCorrupt = 0x80096010,
		SubjectCertExpired = 0x800B0101,
		SubjectCertificateRevoked = 0x800B010C,
		UntrustedRoot = 0x800B0109,
	}
}
