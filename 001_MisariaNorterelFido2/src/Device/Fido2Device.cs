/*
 * Defines the holder types a device uses to report outcomes: TaskCallback pairs a success action
 * with a failure action. Each derived callback fixes those actions to receive the device plus
 * either that operation's result or the Exception. The two EventArgs classes carry a process
 * status or a device-present flag; each value is set once in the constructor and is read-only from
 * outside.
 */
using PeterO.Cbor;

using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Device.Pin;
using Misaria.Norterel.Fido2.Network.Data;
using System;

namespace Misaria.Norterel.Fido2.Device
{
	// -----Result Value------
	public class TaskCallback<T1, T2>
	{
		public T1 Succeeded { get; set; }
		public T2 Failed { get; set; }
	}

	public class Fido2DeviceRegisterCallback<TUser> : TaskCallback<Action<IFido2Device<TUser>, RegisterResponse>, Action<IFido2Device<TUser>, Exception>>
		where TUser : PublicKeyCredentialUserEntity, new()
	{
	}

	public class Fido2DeviceAuthenticateCallback<TUser> : TaskCallback<Action<IFido2Device<TUser>, AuthenticateResponse>, Action<IFido2Device<TUser>, Exception>>
		where TUser : PublicKeyCredentialUserEntity, new()
	{
	}

	/// <summary>
	/// Set-PIN and authenticator-selection callbacks share one shape: both report a bool on
	/// success.
	/// </summary>
	public class Fido2DeviceSetPinCallback<TUser> : TaskCallback<Action<IFido2Device<TUser>, bool>, Action<IFido2Device<TUser>, Exception>>
		where TUser : PublicKeyCredentialUserEntity, new()
	{
	}

	public class Fido2DeviceAuthenticatorSelectionCallback<TUser> : TaskCallback<Action<IFido2Device<TUser>, bool>, Action<IFido2Device<TUser>, Exception>>
		where TUser : PublicKeyCredentialUserEntity, new()
	{
	}

	public class Fido2StatusChangedEventArgs : EventArgs
	{
		public Fido2StatusChangedEventArgs(Fido2ProcessStatus status)
		{
			this.Status = status;
		}
		public Fido2ProcessStatus Status { get; private set; }
	}

	public class Fido2DeviceExistsStatusChangedEventArgs : EventArgs
	{
		public Fido2DeviceExistsStatusChangedEventArgs(bool deviceExists)
		{
			this.DeviceExists = deviceExists;
		}
		public bool DeviceExists { get; private set; }
	}
}
