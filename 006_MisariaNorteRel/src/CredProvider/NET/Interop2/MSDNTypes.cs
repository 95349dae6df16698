/*
 * Declares the managed COM view of the Windows credential provider credential interface and two
 * option enums used alongside it. The interface carries a fixed IID and is IUnknown-based, so its
 * method order must match the native vtable. Each method keeps PreserveSig, so a failing HRESULT
 * comes back as the int result instead of being thrown as an exception.
 * CredentialProviderCredentialBase implements this interface for the host to call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2;

/// <summary>
/// Plain sequential values 0, 1 and 2; these are not bit flags.
/// </summary>
public enum CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS
{
	CPAO_NONE,
	CPAO_EMPTY_LOCAL,
	CPAO_EMPTY_CONNECTED
}

/// <summary>
/// Bit flags: NONE is 0, password reveal is 1, e-mail is 2, then 4, 8 and 0x10, so options combine
/// with bitwise OR and any new value must be an unused power of two to stay distinct.
/// </summary>
public enum CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS
{
	CPCFO_NONE,
	CPCFO_ENABLE_PASSWORD_REVEAL,
	CPCFO_IS_EMAIL_ADDRESS,
	CPCFO_ENABLE_TOUCH_KEYBOARD_AUTO_INVOKE = 4,
	CPCFO_NUMBERS_ONLY = 8,
	CPCFO_SHOW_ENGLISH_KEYBOARD = 0x10
}

/// <summary>
/// ComImport with this IID binds the interface to the native one, and the order of members below
/// defines the vtable slots, so inserting, removing or reordering methods misroutes every later
/// call.
/// </summary>
[ComImport]
[Guid("63913A93-40C1-481A-818D-4072FF8C70CC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderCredential
{
	/// <summary>
	/// Advise hands over the events sink the credential uses to push field changes back to the
	/// host, and UnAdvise drops it.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int Advise([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int UnAdvise();

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetSelected(out int pbAutoLogon);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetDeselected();

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

	/// <summary>
	/// An LPWStr out string is marshaled back to the caller as a native wide string in memory the
	/// caller then owns.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetStringValue([In] uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetBitmapValue([In] uint dwFieldID, out IntPtr phbmp);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetStringValue([In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string psz);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int CommandLinkClicked([In] uint dwFieldID);

	/// <summary>
	/// The packed credentials go out in pcpcs; with PreserveSig, an S_FALSE or a failure code
	/// reaches the host unchanged.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

	/// <summary>
	/// The logon outcome arrives as NTSTATUS codes in signed ints, so error values such as
	/// 0xC0000224 arrive as negative numbers.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int ReportResult([In] int ntsStatus, [In] int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
}
