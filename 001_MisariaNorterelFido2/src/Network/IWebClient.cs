/*
 * Declares the member set of System.Net.WebClient as an interface, so code can request, download
 * and upload through an abstraction instead of a concrete client. Every transfer comes in up to
 * three forms: a blocking call; an Async method that returns at once and reports through the
 * matching Completed event; and a TaskAsync method that returns a Task. Settings such as
 * BaseAddress, Headers, Credentials, Proxy and Encoding are read by whichever call runs next, so
 * set them before starting a request.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading.Tasks;

namespace Misaria.Norterel.Fido2.Network
{
    /// <summary>
    /// Inherits IDisposable, so the owner must dispose the client when it is finished, as with
    /// WebClient itself.
    /// </summary>
    public interface IWebClient : IDisposable
    {
        /// <summary>
        /// With WebClient semantics, a relative address passed to any method is combined with this
        /// value; an absolute address ignores it.
        /// </summary>
        string BaseAddress { get; set; }

        RequestCachePolicy CachePolicy { get; set; }

        ICredentials Credentials { get; set; }

        /// <summary>
        /// Encoding used to convert strings to bytes for UploadString and to decode DownloadString
        /// responses.
        /// </summary>
        Encoding Encoding { get; set; }

        /// <summary>
        /// Request headers sent with each call; WebClient may clear some of them after a request,
        /// so set them again before the next call.
        /// </summary>
        WebHeaderCollection Headers { get; set; }

        /// <summary>
        /// True while an Async or TaskAsync operation is in flight; WebClient rejects a second
        /// asynchronous call started before the first one completes.
        /// </summary>
        bool IsBusy { get; }

        IWebProxy Proxy { get; set; }

        /// <summary>
        /// Name and value pairs that are appended to the request address as a query string.
        /// </summary>
        NameValueCollection QueryString { get; set; }

        /// <summary>
        /// Headers of the most recent response; valid only after a request has finished.
        /// </summary>
        WebHeaderCollection ResponseHeaders { get; }

        /// <summary>
        /// When true, the credentials of the current Windows user are sent instead of the
        /// Credentials value.
        /// </summary>
        bool UseDefaultCredentials { get; set; }


        /// <summary>
        /// The Completed events below fire once for each matching Async call, carrying the result
        /// or error, a Cancelled flag and the caller's userToken.
        /// </summary>
        event DownloadDataCompletedEventHandler DownloadDataCompleted;

        event AsyncCompletedEventHandler DownloadFileCompleted;

        /// <summary>
        /// Raised repeatedly during DownloadXxxAsync calls with bytes received so far and total
        /// expected, when known.
        /// </summary>
        event DownloadProgressChangedEventHandler DownloadProgressChanged;

        event DownloadStringCompletedEventHandler DownloadStringCompleted;

        event OpenReadCompletedEventHandler OpenReadCompleted;

        event OpenWriteCompletedEventHandler OpenWriteCompleted;

        event UploadDataCompletedEventHandler UploadDataCompleted;

        event UploadFileCompletedEventHandler UploadFileCompleted;

        /// <summary>
        /// Upload counterpart of the download progress event, reporting bytes sent and received.
        /// </summary>
        event UploadProgressChangedEventHandler UploadProgressChanged;

        event UploadStringCompletedEventHandler UploadStringCompleted;

        event UploadValuesCompletedEventHandler UploadValuesCompleted;


        /// <summary>
        /// Cancels the pending asynchronous operation; its Completed event still fires, with
        /// Cancelled set, and a TaskAsync task ends as canceled.
        /// </summary>
        void CancelAsync();

        byte[] DownloadData(string address);

        byte[] DownloadData(Uri address);

        void DownloadDataAsync(Uri address);

        /// <summary>
        /// The userToken is handed back unchanged in the event arguments as UserState, letting a
        /// handler tell concurrent requests apart.
        /// </summary>
        void DownloadDataAsync(Uri address, object userToken);

        /// <summary>
        /// ComVisible(false) hides the Task-returning members from COM clients; the attribute is
        /// repeated on each TaskAsync overload.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> DownloadDataTaskAsync(Uri address);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> DownloadDataTaskAsync(string address);

        /// <summary>
        /// Writes the response body to fileName on the local disk, creating or overwriting it.
        /// </summary>
        void DownloadFile(string address, string fileName);

        void DownloadFile(Uri address, string fileName);

        void DownloadFileAsync(Uri address, string fileName);

        void DownloadFileAsync(Uri address, string fileName, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task DownloadFileTaskAsync(string address, string fileName);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task DownloadFileTaskAsync(Uri address, string fileName);

        string DownloadString(string address);

        string DownloadString(Uri address);

        void DownloadStringAsync(Uri address);

        void DownloadStringAsync(Uri address, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<string> DownloadStringTaskAsync(string address);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<string> DownloadStringTaskAsync(Uri address);

        /// <summary>
        /// Returns the response body as a stream; the caller must read and dispose it to release
        /// the connection.
        /// </summary>
        Stream OpenRead(string address);

        Stream OpenRead(Uri address);

        void OpenReadAsync(Uri address);

        void OpenReadAsync(Uri address, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<Stream> OpenReadTaskAsync(Uri address);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<Stream> OpenReadTaskAsync(string address);

        /// <summary>
        /// Returns a request stream; data written to it is sent only when the stream is closed.
        /// </summary>
        Stream OpenWrite(string address);

        Stream OpenWrite(Uri address);

        /// <summary>
        /// The method argument sets the HTTP verb; overloads without it use WebClient's default for
        /// uploads, POST.
        /// </summary>
        Stream OpenWrite(Uri address, string method);

        Stream OpenWrite(string address, string method);

        void OpenWriteAsync(Uri address);

        void OpenWriteAsync(Uri address, string method);

        void OpenWriteAsync(Uri address, string method, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<Stream> OpenWriteTaskAsync(Uri address);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<Stream> OpenWriteTaskAsync(string address);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<Stream> OpenWriteTaskAsync(string address, string method);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<Stream> OpenWriteTaskAsync(Uri address, string method);

        /// <summary>
        /// Sends the byte array as the request body and returns the raw response body.
        /// </summary>
        byte[] UploadData(Uri address, byte[] data);

        byte[] UploadData(string address, byte[] data);

        byte[] UploadData(Uri address, string method, byte[] data);

        byte[] UploadData(string address, string method, byte[] data);

        void UploadDataAsync(Uri address, byte[] data);

        void UploadDataAsync(Uri address, string method, byte[] data);

        void UploadDataAsync(Uri address, string method, byte[] data, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadDataTaskAsync(Uri address, byte[] data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadDataTaskAsync(string address, byte[] data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadDataTaskAsync(Uri address, string method, byte[] data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadDataTaskAsync(string address, string method, byte[] data);

        /// <summary>
        /// Sends the contents of the local file fileName as a multipart form upload and returns the
        /// response body.
        /// </summary>
        byte[] UploadFile(Uri address, string fileName);

        byte[] UploadFile(string address, string fileName);

        byte[] UploadFile(Uri address, string method, string fileName);

        byte[] UploadFile(string address, string method, string fileName);

        void UploadFileAsync(Uri address, string fileName);

        void UploadFileAsync(Uri address, string method, string fileName);

        void UploadFileAsync(Uri address, string method, string fileName, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadFileTaskAsync(string address, string fileName);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadFileTaskAsync(Uri address, string fileName);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadFileTaskAsync(Uri address, string method, string fileName);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadFileTaskAsync(string address, string method, string fileName);

        /// <summary>
        /// Encodes data with Encoding, sends it, and returns the response decoded to a string.
        /// </summary>
        string UploadString(string address, string data);

        string UploadString(Uri address, string data);

        string UploadString(string address, string method, string data);

        string UploadString(Uri address, string method, string data);

        void UploadStringAsync(Uri address, string data);

        void UploadStringAsync(Uri address, string method, string data);

        void UploadStringAsync(Uri address, string method, string data, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<string> UploadStringTaskAsync(Uri address, string data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<string> UploadStringTaskAsync(string address, string data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<string> UploadStringTaskAsync(string address, string method, string data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<string> UploadStringTaskAsync(Uri address, string method, string data);

        /// <summary>
        /// Sends the collection as an application/x-www-form-urlencoded body and returns the raw
        /// response bytes.
        /// </summary>
        byte[] UploadValues(string address, NameValueCollection data);

        byte[] UploadValues(Uri address, NameValueCollection data);

        byte[] UploadValues(string address, string method, NameValueCollection data);

        byte[] UploadValues(Uri address, string method, NameValueCollection data);

        void UploadValuesAsync(Uri address, NameValueCollection data);

        void UploadValuesAsync(Uri address, string method, NameValueCollection data);

        void UploadValuesAsync(Uri address, string method, NameValueCollection data, object userToken);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadValuesTaskAsync(string address, NameValueCollection data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadValuesTaskAsync(Uri address, NameValueCollection data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadValuesTaskAsync(string address, string method, NameValueCollection data);

        [System.Runtime.InteropServices.ComVisible(false)]
        Task<byte[]> UploadValuesTaskAsync(Uri address, string method, NameValueCollection data);
    }
}
