// Windows SDK (credentialprovider.h) definitions of the LogonUI host interfaces that this
// layer implements or calls, in the layout the native vtables and structs have.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2;

/// <summary>
/// Scenario LogonUI or CredUI runs the provider in.
/// </summary>
public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
{
	/// <summary>
	/// Values are implicit, so CPUS_INVALID is 0 and each later member is one higher, up to
	/// CPUS_PLAP = 5. The host sends them as raw integers, so inserting or reordering members would
	/// shift every value.
	/// </summary>
	CPUS_INVALID,
	CPUS_LOGON,
	CPUS_UNLOCK_WORKSTATION,
	/// <summary>
	/// CPUS_CHANGE_PASSWORD is 3 and CPUS_CREDUI is 4.
	/// </summary>
	CPUS_CHANGE_PASSWORD,
	CPUS_CREDUI,
	CPUS_PLAP
}

/// <summary>
/// Kind of a tile field.
/// </summary>
public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
{
	/// <summary>
	/// Implicit numbering runs from CPFT_INVALID = 0 to CPFT_SUBMIT_BUTTON = 9.
	/// CredentialView.AddField stores one of these in each descriptor's cpft, so the order must
	/// stay as the native header counts it.
	/// </summary>
	CPFT_INVALID,
	CPFT_LARGE_TEXT,
	CPFT_SMALL_TEXT,
	CPFT_COMMAND_LINK,
	CPFT_EDIT_TEXT,
	/// <summary>
	/// CPFT_PASSWORD_TEXT is 5; the host shows such a field masked.
	/// </summary>
	CPFT_PASSWORD_TEXT,
	CPFT_TILE_IMAGE,
	CPFT_CHECKBOX,
	CPFT_COMBOBOX,
	/// <summary>
	/// A CPFT_SUBMIT_BUTTON field is placed beside another field, and GetSubmitButtonValue and
	/// SetFieldSubmitButton report or change that placement.
	/// </summary>
	CPFT_SUBMIT_BUTTON
}

/// <summary>
/// Where a field is shown.
/// </summary>
public enum _CREDENTIAL_PROVIDER_FIELD_STATE
{
	/// <summary>
	/// CPFS_HIDDEN is 0, so a default-initialized field state hides the field.
	/// CredentialView.AddField keeps the chosen state beside each descriptor.
	/// </summary>
	CPFS_HIDDEN,
	CPFS_DISPLAY_IN_SELECTED_TILE,
	CPFS_DISPLAY_IN_DESELECTED_TILE,
	/// <summary>
	/// CPFS_DISPLAY_IN_BOTH is 3 and shows the field whether or not the tile is selected.
	/// </summary>
	CPFS_DISPLAY_IN_BOTH
}

/// <summary>
/// Interactive state of a field.
/// </summary>
public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
{
	/// <summary>
	/// CPFIS_NONE is 0. CredentialView.AddField gives it to every new field, so each field starts
	/// with no special interactive state.
	/// </summary>
	CPFIS_NONE,
	CPFIS_READONLY,
	CPFIS_DISABLED,
	/// <summary>
	/// CPFIS_FOCUSED is 3.
	/// </summary>
	CPFIS_FOCUSED
}

/// <summary>
/// What GetSerialization hands back.
/// </summary>
public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
{
	/// <summary>
	/// CPGSR_NO_CREDENTIAL_NOT_FINISHED is 0, the value that an out argument left at its default
	/// hands back.
	/// </summary>
	CPGSR_NO_CREDENTIAL_NOT_FINISHED,
	CPGSR_NO_CREDENTIAL_FINISHED,
	/// <summary>
	/// CPGSR_RETURN_CREDENTIAL_FINISHED is 2; with it the host reads pcpcs from the same
	/// GetSerialization call.
	/// </summary>
	CPGSR_RETURN_CREDENTIAL_FINISHED,
	CPGSR_RETURN_NO_CREDENTIAL_FINISHED
}

/// <summary>
/// Icon shown beside a status text.
/// </summary>
public enum _CREDENTIAL_PROVIDER_STATUS_ICON
{
	/// <summary>
	/// CPSI_NONE is 0, so an icon out argument left at its default shows no icon.
	/// </summary>
	CPSI_NONE,
	/// <summary>
	/// Then CPSI_ERROR is 1, CPSI_WARNING is 2 and CPSI_SUCCESS is 3.
	/// </summary>
	CPSI_ERROR,
	CPSI_WARNING,
	CPSI_SUCCESS
}

/// <summary>
/// One field of the tile layout. LogonUI frees the struct and pszLabel with CoTaskMemFree.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
{
	/// <summary>
	/// On 64-bit the offsets are dwFieldID 0, cpft 4, pszLabel 8 and guidFieldType 16, for a total
	/// of 32 bytes. On 32-bit the pointer is 4 bytes and the size is 28. dwFieldID is the index
	/// that CredentialView.AddField assigns from the list count.
	/// </summary>
	public uint dwFieldID;
	public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;
	/// <summary>
	/// StructureToPtr writes this string as a separately allocated UTF-16 copy, so the descriptor's
	/// own memory holds only a pointer to it.
	/// </summary>
	[MarshalAs(UnmanagedType.LPWStr)]
	public string pszLabel;
	/// <summary>
	/// Inline 16-byte GUID placed right after the pointer, with 4-byte alignment.
	/// </summary>
	public Guid guidFieldType;
}

/// <summary>
/// A packed credential and the package that reads it, in the native field order.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
{
	/// <summary>
	/// On 64-bit the offsets are ulAuthenticationPackage 0, clsidCredentialProvider 4,
	/// cbSerialization 20 and rgbSerialization 24, for 32 bytes in all; on 32-bit the total is 28.
	/// </summary>
	public uint ulAuthenticationPackage;
	public Guid clsidCredentialProvider;
	/// <summary>
	/// Must equal the byte count of the buffer at rgbSerialization, because the receiver reads
	/// exactly that many bytes.
	/// </summary>
	public uint cbSerialization;
	/// <summary>
	/// Raw pointer, so the marshaler copies only the address: whoever fills the struct must
	/// allocate the buffer separately.
	/// </summary>
	public IntPtr rgbSerialization;
}

/// <summary>
/// PROPERTYKEY.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct _tagpropertykey
{
	/// <summary>
	/// Format GUID plus property number; instances pass by reference into
	/// ICredentialProviderUser.GetStringValue and GetValue.
	/// </summary>
	public Guid fmtid;
	/// <summary>
	/// pid sits at offset 16 after the 16-byte GUID, and Pack = 4 keeps the struct at 20 bytes.
	/// </summary>
	public uint pid;
}

/// <summary>
/// wireHWND. In process the window handle arrives in fContext.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct _RemotableHandle
{
	public int fContext;
	/// <summary>
	/// A 4-byte union after the 4-byte fContext gives 8 bytes in all with Pack = 4.
	/// </summary>
	public __MIDL_IWinTypes_0009 u;
}

/// <summary>
/// Union of _RemotableHandle.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 4)]
public struct __MIDL_IWinTypes_0009
{
	/// <summary>
	/// Explicit layout puts both members at offset 0, so they overlap: writing hInproc changes
	/// hRemote and the reverse, and the union is 4 bytes.
	/// </summary>
	[FieldOffset(0)]
	public int hInproc;
	[FieldOffset(0)]
	public int hRemote;
}

/// <summary>
/// Native helpers of the interop layer (imported with using static; it holds none at present).
/// </summary>
public static class NativeMethods
{
}

/// <summary>
/// ICredentialProvider, with the advise context as UIntPtr.
/// </summary>
[ComImport]
[Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderUIntPtr
{
	/// <summary>
	/// Members are declared in native vtable order after IUnknown. COM calls go by slot, so
	/// reordering or removing any member would call the wrong native method. PreserveSig hands the
	/// HRESULT back as the int instead of throwing, so callers must check it; a negative value is a
	/// failure.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetUsageScenario([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags);

	/// <summary>
	/// pcpcs passes by reference, so the native side receives a pointer to a struct with the field
	/// offsets laid out above.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetSerialization([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

	/// <summary>
	/// UIntPtr keeps the full pointer width on 64-bit. The same value has to be handed back through
	/// ICredentialProviderEventsUint.CredentialsChanged.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int Advise([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderEventsUint pcpe, [In] UIntPtr upAdviseContext);

	/// <summary>
	/// Ends the pairing set up by Advise, after which the events interface given there is no longer
	/// used.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int UnAdvise();

	/// <summary>
	/// pdwCount gives the range GetFieldDescriptorAt accepts, indices 0 to pdwCount-1;
	/// CredentialView.DescriptorCount supplies this number.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetFieldDescriptorCount(out uint pdwCount);

	/// <summary>
	/// ppcpfd is a plain IntPtr rather than an out struct. The implementation allocates the
	/// descriptor itself and writes its address there, as CredentialView.GetField does, and returns
	/// false for an index out of range.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetFieldDescriptorAt([In] uint dwIndex, [In] IntPtr ppcpfd);

	/// <summary>
	/// pbAutoLogonWithDefault is a Win32 BOOL (int, nonzero meaning true); pdwDefault indexes the
	/// same range that GetCredentialAt serves.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);

	/// <summary>
	/// dwIndex runs from 0 to the count from GetCredentialCount minus 1.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetCredentialAt([In] uint dwIndex, [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
}

/// <summary>
/// ICredentialProviderEvents, with the advise context as UIntPtr.
/// </summary>
[ComImport]
[Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderEventsUint
{
	/// <summary>
	/// upAdviseContext must be the value received in ICredentialProviderUIntPtr.Advise; the call
	/// makes the host ask the provider again for its credentials.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int CredentialsChanged([In] UIntPtr upAdviseContext);
}

/// <summary>
/// ICredentialProviderSetUserArray.
/// </summary>
[ComImport]
[Guid("095C1484-1C0C-4388-9C6D-500E61BF84BD")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderSetUserArray
{
	/// <summary>
	/// The host passes in the users it shows; ICredentialProviderUserArray then gives the count,
	/// the items and the account options.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetUserArray([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderUserArray users);
}

/// <summary>
/// ICredentialProviderUserArray.
/// </summary>
[ComImport]
[Guid("90C119AE-0F18-4520-A1F1-114366A40FE8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderUserArray
{
	/// <summary>
	/// Narrows the array to users of the provider whose GUID is passed by reference.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetProviderFilter([In] ref Guid guidProviderToFilterTo);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS credentialProviderAccountOptions);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetCount(out uint userCount);

	/// <summary>
	/// userIndex runs from 0 to GetCount's userCount minus 1, and each index yields one
	/// ICredentialProviderUser.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetAt([In] uint userIndex, [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderUser user);
}

/// <summary>
/// ICredentialProviderUser.
/// </summary>
[ComImport]
[Guid("13793285-3EA6-40FD-B420-15F47DA41FBB")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderUser
{
	/// <summary>
	/// The out LPWStr is copied into a managed string and the native copy is freed with
	/// CoTaskMemFree. It has the same S-1-… text form as SecurityIdentifier.Value, which
	/// WindowsUserUtils.ConvertAccountToSid returns.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);

	/// <summary>
	/// Returns the GUID of the provider the user is associated with.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetProviderID(out Guid providerID);

	/// <summary>
	/// key passes a _tagpropertykey by reference, and the string comes back through the same
	/// copy-and-free marshaling as GetSid.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetStringValue([In] ref _tagpropertykey key, [MarshalAs(UnmanagedType.LPWStr)] out string stringValue);

	/// <summary>
	/// value is a raw pointer to caller-supplied memory large enough for a PROPVARIANT, which the
	/// caller clears after use.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetValue([In] ref _tagpropertykey key, [In] IntPtr value);
}

/// <summary>
/// ICredentialProviderFilter, with the arrays as pointers.
/// </summary>
[ComImport]
[Guid("A5DA53F9-D475-4080-A120-910C4A739880")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public unsafe interface ICredentialProviderFilterUnsafe
{
	/// <summary>
	/// Both arrays have cProviders elements and are read and written in place, with no marshaling
	/// copy. Setting rgbAllow[i] to 0 hides provider rgclsidProviders[i]; for example, with
	/// cProviders 3, zeroing index 1 keeps the first and third.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int Filter([In] _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, [In] uint dwFlags, [In] Guid* rgclsidProviders, [In, Out] int* rgbAllow, [In] uint cProviders);

	/// <summary>
	/// Both structs pass by reference and pcpcsOut is filled in place; its rgbSerialization buffer
	/// must be allocated separately because only the pointer crosses.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int UpdateRemoteCredential([In] ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn, ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut);
}

/// <summary>
/// ICredentialProviderCredentialEvents. The first argument of each method is the credential it concerns.
/// </summary>
[ComImport]
[Guid("FA6FA76B-66B7-4B11-95F1-86171118E816")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderCredentialEvents
{
	/// <summary>
	/// dwFieldID is the descriptor's dwFieldID, which for CredentialView is the field's index.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

	/// <summary>
	/// Changes only the interactive state, apart from the visibility set through SetFieldState.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldInteractiveState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

	/// <summary>
	/// psz is marshaled as a temporary UTF-16 copy that lives only for the duration of the call.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldString([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string psz);

	/// <summary>
	/// bChecked is a Win32 BOOL: 0 means unchecked and any nonzero value means checked.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldCheckbox([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int bChecked, [In][MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

	/// <summary>
	/// hbmp is a raw HBITMAP passed as IntPtr, and the marshaler does nothing about its lifetime.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldBitmap([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] IntPtr hbmp);

	/// <summary>
	/// dwSelectedItem is a zero-based index into the combo box's items.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldComboBoxSelectedItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwSelectedItem);

	/// <summary>
	/// dwItem is the zero-based index of the item to remove.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int DeleteFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwItem);

	/// <summary>
	/// Appends pszItem after the current last item.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int AppendFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string pszItem);

	/// <summary>
	/// dwAdjacentTo is the field ID that the submit button is drawn beside.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldSubmitButton([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwAdjacentTo);

	/// <summary>
	/// The 8-byte _RemotableHandle comes back by value through the out parameter.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int OnCreatingWindow(out _RemotableHandle phwndOwner);
}

/// <summary>
/// ICredentialProviderCredentialEvents2: the base methods, then batched updates and field options.
/// </summary>
[ComImport]
[Guid("B53C00B6-9922-4B78-B1F4-DDFE774DC39B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderCredentialEvents2 : ICredentialProviderCredentialEvents
{
	/// <summary>
	/// A ComImport interface does not inherit the base interface's slots. Each
	/// ICredentialProviderCredentialEvents member is therefore restated with new, in the same
	/// order, and the newer methods follow in vtable order.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetFieldState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetFieldInteractiveState([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetFieldString([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string psz);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetFieldCheckbox([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] int bChecked, [In][MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetFieldBitmap([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] IntPtr hbmp);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetFieldComboBoxSelectedItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwSelectedItem);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int DeleteFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwItem);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int AppendFieldComboBoxItem([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string pszItem);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetFieldSubmitButton([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, [In] uint dwFieldID, [In] uint dwAdjacentTo);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int OnCreatingWindow(out _RemotableHandle phwndOwner);

	/// <summary>
	/// BeginFieldUpdates and EndFieldUpdates bracket a batch of Set calls so that the host applies
	/// them together; each Begin needs a matching End.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int BeginFieldUpdates();

	/// <summary>
	/// Closes the batch opened by BeginFieldUpdates.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int EndFieldUpdates();

	/// <summary>
	/// options is a CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS flag value for one field of the
	/// given credential.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int SetFieldOptions([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential credential, [In] uint fieldID, [In] CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options);
}

/// <summary>
/// ICredentialProviderCredential2: the base methods, then GetUserSid.
/// </summary>
[ComImport]
[Guid("FD672C54-40EA-4D6E-9B49-CFB1A7507BD7")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderCredential2 : ICredentialProviderCredential
{
	/// <summary>
	/// As with the events interface, each ICredentialProviderCredential member is restated with new
	/// in slot order, so that GetUserSid lands in the slot after ReportResult.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int Advise([In][MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int UnAdvise();

	/// <summary>
	/// pbAutoLogon is a Win32 BOOL; nonzero asks the host to call GetSerialization right after
	/// selection.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetSelected(out int pbAutoLogon);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetDeselected();

	/// <summary>
	/// Reports the visibility and the interactive state of one field ID together.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetFieldState([In] uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

	/// <summary>
	/// The out LPWStr makes the implementation's managed string be copied to CoTaskMem memory,
	/// which the host frees.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetStringValue([In] uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

	/// <summary>
	/// phbmp returns a raw HBITMAP.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetBitmapValue([In] uint dwFieldID, out IntPtr phbmp);

	/// <summary>
	/// pbChecked is a Win32 BOOL, and ppszLabel is an out string marshaled like GetStringValue's.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetCheckboxValue([In] uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

	/// <summary>
	/// pdwAdjacentTo returns the field ID that the submit button sits next to.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetSubmitButtonValue([In] uint dwFieldID, out uint pdwAdjacentTo);

	/// <summary>
	/// pcItems is the item count, and pdwSelectedItem is a zero-based index into those items.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetComboBoxValueCount([In] uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

	/// <summary>
	/// dwItem runs from 0 to GetComboBoxValueCount's pcItems minus 1.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetComboBoxValueAt([In] uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

	/// <summary>
	/// Receives the text of an edit field; psz is copied into a managed string for the call.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetStringValue([In] uint dwFieldID, [In][MarshalAs(UnmanagedType.LPWStr)] string psz);

	/// <summary>
	/// bChecked is a Win32 BOOL, nonzero for checked.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetCheckboxValue([In] uint dwFieldID, [In] int bChecked);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int SetComboBoxSelectedValue([In] uint dwFieldID, [In] uint dwSelectedItem);

	/// <summary>
	/// Called when a CPFT_COMMAND_LINK field is activated.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int CommandLinkClicked([In] uint dwFieldID);

	/// <summary>
	/// pcpgsr tells the host how to treat the call, and pcpcs matters only when a credential is
	/// returned; its cbSerialization must match its buffer. The last two out values carry an
	/// optional message and its icon.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

	/// <summary>
	/// ntsStatus and ntsSubstatus are the NTSTATUS codes of the logon attempt as signed 32-bit
	/// values; the text and icon outputs work as in GetSerialization.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	new int ReportResult([In] int ntsStatus, [In] int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

	/// <summary>
	/// This is the only member this interface adds, and the SID goes back as an LPWStr copied to
	/// memory that the host frees.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetUserSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);
}

/// <summary>
/// ICredentialProviderCredentialWithFieldOptions.
/// </summary>
[ComImport]
[Guid("DBC6FB30-C843-49E3-A645-573E6F39446A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICredentialProviderCredentialWithFieldOptions
{
	/// <summary>
	/// fieldID is a descriptor's dwFieldID, and options returns the flag value for that field.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Error)]
	int GetFieldOptions([In] uint fieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options);
}
