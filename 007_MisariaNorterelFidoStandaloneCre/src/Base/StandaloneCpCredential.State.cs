using Misaria.Norterel.FidoStandalone.CredentialProvider.Controller;
using System;
using System.Threading;

namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Base
{
    /// <summary>
    /// State of a tile: its modes, the FIDO / registration phase and what the user typed.
    /// </summary>
    public partial class StandaloneCpCredential
    {
        /// <summary>Phase of the FIDO authentication flow of this tile.</summary>
        private enum FidoAuthState
        {
            Idle = 0,
            Running,
            WaitingForPin,
            SuccessWithCache,
            SuccessNoCache,
            Failed,
            RecoveryInput,
            RecoveryPasswordInput,
            UnboundUserNameInput,
            PasswordChangeRequired,
            SettingPin,
        }

        /// <summary>Phase of the forced first-logon registration.</summary>
        private enum RegPhase
        {
            PasswordInput = 0,
            Verifying,
            Registering,
            Completed,
            Failed,
        }

        /// <summary>RDP tile synthesized for the NLA user: GetUserSid answers as a user-selectable tile.</summary>
        internal bool DisguiseAsUserSelectable { get; set; }

        private StandaloneCpCredentialController _controller;
        private StandaloneCpProvider _provider;
        private object _pinInputLock;
        private object _pinSetLock;
        private IntPtr _logonUiHwnd;
        private Thread _regThread;
        private volatile Action _cancelAction;

        // Read and written by the UI thread and the authentication / registration threads.
        private volatile FidoAuthState _fidoState;
        private volatile RegPhase _regPhase;

        private string _sid;
        private string _accountName;
        private volatile string _statusMessage;

        // Typed by the user (SetStringValue).
        private volatile string _enteredPassword;
        private volatile string _enteredPin;
        private volatile string _enteredUserName;
        private volatile string _enteredNewPassword;
        private volatile string _enteredConfirmPassword;
        private volatile string _enteredNewPin;
        private volatile string _enteredConfirmPin;

        private string _currentPassword;
        private string _fidoPassword;
        private string _verifiedPassword;
        private string _pendingRecoveryCodeId;
        private string _preRecoveryStatusMessage;
        private string _reusablePin;
        private string _authenticatorName;
        private string _authDeviceKey;
        private byte[] _lastCredentialId;
        private byte[] _lastHmacSecret;
        private byte[] _lastAaguid;

        // Tile modes (set by the constructor or by the unbound tile once the account is resolved).
        private bool _passwordOnlyMode;
        private bool _registrationMode;
        private bool _unboundMode;
        private bool _notRegisteredMode;

        private volatile bool _tearingDown;
        private volatile bool _pendingAutoSubmit;
        private volatile bool _passwordChangeAutoLogonTriggered;
        private volatile bool _pinAborted;
        private volatile bool _pinSetError;
        private volatile bool _pinSetSubmitted;
        private volatile bool _pinSetAborted;
        private volatile bool _passwordInputError;
        private volatile bool _passwordChangeError;
        private volatile bool _failedByCancel;
        private volatile bool _reusePinWithoutPrompt;
        private volatile bool _isMasterKey;
        private volatile bool _masterKeyCacheEnabled;
        private volatile bool _lastUserVerified;
    }
}
