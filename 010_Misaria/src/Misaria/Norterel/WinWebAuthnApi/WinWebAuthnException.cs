/*
 * Exception types raised by the WebAuthn wrapper: a base type that stores the raw HRESULT of the
 * native call in ResultCode, and one subclass for each outcome a caller may want to catch
 * separately. ThrowIfNotOk picks the subclass from the HRESULT and passes the code along. The
 * wrapper's own conditions (already running, cancel called, API not found) throw with only a
 * message or an inner exception, which leaves ResultCode at 0. Every subclass repeats the six base
 * constructors and forwards to them unchanged.
 */
using System;

namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Base exception class
    /// </summary>
    public class WinWebAuthnException : Exception
    {
        /// <summary>
        /// Result code of WebAuthn API (HRESULT type)
        /// Exceptions other than the following may be thrown depending on the case. Please refer to the documentation of WebAuthn API.
        /// 　80090036 NTE_USER_CANCELLED (DialogBox was canceled)
        /// 　800704C7 ERROR_CANCELLED (user clicked cancel button)
        /// 　8009000F NTE_EXISTS
        /// 　8001011B RPC_E_ACCESS_DENIED
        /// 　800703E4 ERROR_IO_INCOMPLETE (maybe RPC timeout)
        /// 　80090029 NTE_NOT_SUPPORTED
        /// </summary>
        public int ResultCode { get; private set; }

        /// <summary>
        /// Constructors without a resultCode argument leave ResultCode at 0, the default for int.
        /// </summary>
        public WinWebAuthnException() : base()
        {
        }
        public WinWebAuthnException(int resultCode) : base()
        {
            this.ResultCode = resultCode;
        }
        public WinWebAuthnException(string message) : base(message)
        {
        }
        /// <summary>
        /// ThrowIfNotOk uses this form, so ResultCode holds the failing HRESULT, for example the
        /// value of NTE_USER_CANCELLED.
        /// </summary>
        public WinWebAuthnException(string message, int resultCode) : base(message)
        {
            this.ResultCode = resultCode;
        }
        /// <summary>
        /// Used to wrap a lower-level exception, such as a missing native entry point; ResultCode
        /// stays 0.
        /// </summary>
        public WinWebAuthnException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnException(string message, Exception innerException, int resultCode) : base(message, innerException)
        {
            this.ResultCode = resultCode;
        }
    }
    
    /// <summary>
    /// Already running exception class
    /// </summary>
    public class WinWebAuthnAlreadyRunningException : WinWebAuthnException
    {
        /// <summary>
        /// Thrown with only a message, both by the public request methods while another request is
        /// in progress and by BeginApiCall while a native call is still in flight, so ResultCode is
        /// 0 in both cases.
        /// </summary>
        public WinWebAuthnAlreadyRunningException() : base()
        {
        }
        public WinWebAuthnAlreadyRunningException(string message) : base(message)
        {
        }
        public WinWebAuthnAlreadyRunningException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnAlreadyRunningException(int resultCode) : base(resultCode)
        {
        }
        public WinWebAuthnAlreadyRunningException(string message, int resultCode) : base(message, resultCode)
        {
        }
        public WinWebAuthnAlreadyRunningException(string message, Exception innerException, int resultCode) : base(message, innerException, resultCode)
        {
        }
    }
    
    /// <summary>
    /// Cancelled exception class(result is 80090036 NTE_USER_CANCELLED or 800704C7 ERROR_CANCELLED)
    /// </summary>
    public class WinWebAuthnUserCancelledException : WinWebAuthnException
    {
        /// <summary>
        /// ThrowIfNotOk raises this for both of its cancel codes; ResultCode tells them apart.
        /// </summary>
        public WinWebAuthnUserCancelledException() : base()
        {
        }
        public WinWebAuthnUserCancelledException(string message) : base(message)
        {
        }
        public WinWebAuthnUserCancelledException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnUserCancelledException(int resultCode) : base(resultCode)
        {
        }
        public WinWebAuthnUserCancelledException(string message, int resultCode) : base(message, resultCode)
        {
        }
        public WinWebAuthnUserCancelledException(string message, Exception innerException, int resultCode) : base(message, innerException, resultCode)
        {
        }
    }

    /// <summary>
    /// Cancel operation ordered exception class
    /// </summary>
    public class WinWebAuthnCancelCalledException : WinWebAuthnException
    {
        /// <summary>
        /// Thrown by the public request methods after CancelCurrentOperation, even if the worker
        /// had already finished. It carries no ResultCode, unlike
        /// WinWebAuthnUserCancelledException.
        /// </summary>
        public WinWebAuthnCancelCalledException() : base()
        {
        }
        public WinWebAuthnCancelCalledException(string message) : base(message)
        {
        }
        public WinWebAuthnCancelCalledException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnCancelCalledException(int resultCode) : base(resultCode)
        {
        }
        public WinWebAuthnCancelCalledException(string message, int resultCode) : base(message, resultCode)
        {
        }
        public WinWebAuthnCancelCalledException(string message, Exception innerException, int resultCode) : base(message, innerException, resultCode)
        {
        }

    }
    
    /// <summary>
    /// Access denied exception class (result is 8001011B RPC_E_ACCESS_DENIED)
    /// </summary>
    public class WinWebAuthnAccessDeniedException : WinWebAuthnException
    {
        /// <summary>
        /// ThrowIfNotOk raises this with the HRESULT and a message saying the API is often in use
        /// at that moment.
        /// </summary>
        public WinWebAuthnAccessDeniedException() : base()
        {
        }
        public WinWebAuthnAccessDeniedException(int resultCode) : base(resultCode)
        {
        }
        public WinWebAuthnAccessDeniedException(string message) : base(message)
        {
        }
        public WinWebAuthnAccessDeniedException(string message, int resultCode) : base(message, resultCode)
        {
        }        
        public WinWebAuthnAccessDeniedException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnAccessDeniedException(string message, Exception innerException, int resultCode) : base(message, innerException, resultCode)
        {
        }
    }

    /// <summary>
    /// IO Incomplete exception class (result is 800703E4 ERROR_IO_INCOMPLETE)
    /// </summary>
    public class WinWebAuthnIOIncompleteException : WinWebAuthnException
    {
        /// <summary>
        /// ThrowIfNotOk raises this with the HRESULT for an incomplete I/O result.
        /// </summary>
        public WinWebAuthnIOIncompleteException() : base()
        {
        }
        public WinWebAuthnIOIncompleteException(int resultCode) : base(resultCode)
        {
        }
        public WinWebAuthnIOIncompleteException(string message) : base(message)
        {
        }
        public WinWebAuthnIOIncompleteException(string message, int resultCode) : base(message, resultCode)
        {
        }        
        public WinWebAuthnIOIncompleteException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnIOIncompleteException(string message, Exception innerException, int resultCode) : base(message, innerException, resultCode)
        {
        }
    }

    /// <summary>
    /// Already registered exception class (result is 8009000F NTE_EXISTS)
    /// </summary>
    public class WinWebAuthnAlreadyRegisteredException : WinWebAuthnException
    {
        /// <summary>
        /// ThrowIfNotOk raises this with the HRESULT when registration reports that the credential
        /// already exists.
        /// </summary>
        public WinWebAuthnAlreadyRegisteredException() : base()
        {
        }
        public WinWebAuthnAlreadyRegisteredException(int resultCode) : base(resultCode)
        {
        }
        public WinWebAuthnAlreadyRegisteredException(string message) : base(message)
        {
        }
        public WinWebAuthnAlreadyRegisteredException(string message, int resultCode) : base(message, resultCode)
        {
        }
        public WinWebAuthnAlreadyRegisteredException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnAlreadyRegisteredException(string message, Exception innerException, int resultCode) : base(message, innerException, resultCode)
        {
        }
    }

    /// <summary>
    /// Not supported exception class (result is 80090029 NTE_NOT_SUPPORTED)
    /// </summary>
    public class WinWebAuthnNotSupportedException : WinWebAuthnException
    {
        /// <summary>
        /// Thrown in two ways: by ThrowIfNotOk with the native code, and by
        /// _AuthenticatorMakeCredential with the loader exception as inner exception and ResultCode
        /// 0. A ResultCode of 0 together with an inner exception therefore marks the missing-API
        /// case.
        /// </summary>
        public WinWebAuthnNotSupportedException() : base()
        {
        }
        public WinWebAuthnNotSupportedException(int resultCode) : base(resultCode)
        {
        }
        public WinWebAuthnNotSupportedException(string message) : base(message)
        {
        }
        public WinWebAuthnNotSupportedException(string message, int resultCode) : base(message, resultCode)
        {
        }
        public WinWebAuthnNotSupportedException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public WinWebAuthnNotSupportedException(string message, Exception innerException, int resultCode) : base(message, innerException, resultCode)
        {
        }
    }
}
