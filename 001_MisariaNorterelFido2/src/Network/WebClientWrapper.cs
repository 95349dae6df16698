/*
 * Exposes a WebClient through IWebClient by forwarding each of its properties, events and methods
 * to one wrapped instance, so code such as the server connector can depend on the interface and
 * receive a client built elsewhere. The wrapper adds no behavior of its own: headers, proxy,
 * credentials and cookies set through it or directly on the inner client are the same state. Its
 * one ownership rule is disposal: disposing the wrapper disposes the wrapped WebClient. Every
 * member is virtual, so a subclass can intercept any single call.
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
    /// Implements IDisposable directly so using blocks, as in the connector, release the inner
    /// client.
    /// </summary>
    public class WebClientWrapper : IWebClient, IDisposable
    {
        /// <summary>
        /// Set once by the constructor and never replaced; Dispose releases it.
        /// </summary>
        private WebClient webClient;
        /// <summary>
        /// Rejects null up front, so every forwarding member can dereference webClient without a
        /// check.
        /// </summary>
        public WebClientWrapper(WebClient webClient)
        {
            if (webClient == null)
            {
                throw new ArgumentNullException("webClient is null.");
            }
            this.webClient = webClient;
        }
        /// <summary>
        /// WebClient resolves relative addresses passed to the request methods against this base.
        /// </summary>
        public virtual String BaseAddress
        {
            get { return webClient.BaseAddress; }
            set { webClient.BaseAddress = value; }
        }
        /// <summary>
        /// WebClient applies this cache policy to the requests it creates.
        /// </summary>
        public virtual RequestCachePolicy CachePolicy
        {
            get { return webClient.CachePolicy; }
            set { webClient.CachePolicy = value; }
        }
        /// <summary>
        /// Credentials sent for authentication; UseDefaultCredentials below switches to the
        /// process's default credentials instead.
        /// </summary>
        public virtual ICredentials Credentials
        {
            get { return webClient.Credentials; }
            set { webClient.Credentials = value; }
        }
        /// <summary>
        /// The string methods use this encoding to turn strings into request bytes and response
        /// bytes into strings.
        /// </summary>
        public virtual Encoding Encoding
        {
            get { return webClient.Encoding; }
            set { webClient.Encoding = value; }
        }
        /// <summary>
        /// The connector sets Content-Type through this getter's indexer before each upload;
        /// assigning a new collection replaces every header set earlier.
        /// </summary>
        public virtual WebHeaderCollection Headers
        {
            get { return webClient.Headers; }
            set { webClient.Headers = value; }
        }
        /// <summary>
        /// True while an asynchronous operation started through this wrapper is running; WebClient
        /// refuses to start another one meanwhile.
        /// </summary>
        public virtual Boolean IsBusy { get { return webClient.IsBusy; } }
        /// <summary>
        /// The connector assigns ServerSetting.Proxy here only when it is non-null, leaving
        /// WebClient's default otherwise.
        /// </summary>
        public virtual IWebProxy Proxy
        {
            get { return webClient.Proxy; }
            set { webClient.Proxy = value; }
        }
        /// <summary>
        /// WebClient appends these name/value pairs as a query string to each request address.
        /// </summary>
        public virtual NameValueCollection QueryString
        {
            get { return webClient.QueryString; }
            set { webClient.QueryString = value; }
        }
        /// <summary>
        /// Read-only headers of the most recent response, available after a request completes.
        /// </summary>
        public virtual WebHeaderCollection ResponseHeaders { get { return webClient.ResponseHeaders; } }
        public virtual Boolean UseDefaultCredentials
        {
            get { return webClient.UseDefaultCredentials; }
            set { webClient.UseDefaultCredentials = value; }
        }
        /// <summary>
        /// Event accessors store handlers on the inner WebClient, so handlers fire from it and the
        /// sender they receive is that client, not the wrapper.
        /// </summary>
        public virtual event DownloadDataCompletedEventHandler DownloadDataCompleted
        {
            add { webClient.DownloadDataCompleted += value; }
            remove { webClient.DownloadDataCompleted -= value; }
        }
        /// <summary>
        /// The event arguments carry no result; completion without error means the file has been
        /// written.
        /// </summary>
        public virtual event AsyncCompletedEventHandler DownloadFileCompleted
        {
            add { webClient.DownloadFileCompleted += value; }
            remove { webClient.DownloadFileCompleted -= value; }
        }
        /// <summary>
        /// Reports bytes received, and the total size where the server gives it, while an
        /// asynchronous download runs.
        /// </summary>
        public virtual event DownloadProgressChangedEventHandler DownloadProgressChanged
        {
            add { webClient.DownloadProgressChanged += value; }
            remove { webClient.DownloadProgressChanged -= value; }
        }
        /// <summary>
        /// The result in the event arguments is the response already decoded with Encoding.
        /// </summary>
        public virtual event DownloadStringCompletedEventHandler DownloadStringCompleted
        {
            add { webClient.DownloadStringCompleted += value; }
            remove { webClient.DownloadStringCompleted -= value; }
        }
        /// <summary>
        /// The result in the event arguments is a readable response stream.
        /// </summary>
        public virtual event OpenReadCompletedEventHandler OpenReadCompleted
        {
            add { webClient.OpenReadCompleted += value; }
            remove { webClient.OpenReadCompleted -= value; }
        }
        /// <summary>
        /// The result in the event arguments is a writable request stream.
        /// </summary>
        public virtual event OpenWriteCompletedEventHandler OpenWriteCompleted
        {
            add { webClient.OpenWriteCompleted += value; }
            remove { webClient.OpenWriteCompleted -= value; }
        }
        /// <summary>
        /// Raised when UploadDataAsync finishes; the response bytes or the error are in the event
        /// arguments.
        /// </summary>
        public virtual event UploadDataCompletedEventHandler UploadDataCompleted
        {
            add { webClient.UploadDataCompleted += value; }
            remove { webClient.UploadDataCompleted -= value; }
        }
        public virtual event UploadFileCompletedEventHandler UploadFileCompleted
        {
            add { webClient.UploadFileCompleted += value; }
            remove { webClient.UploadFileCompleted -= value; }
        }
        /// <summary>
        /// Reports bytes sent and received while an asynchronous upload runs.
        /// </summary>
        public virtual event UploadProgressChangedEventHandler UploadProgressChanged
        {
            add { webClient.UploadProgressChanged += value; }
            remove { webClient.UploadProgressChanged -= value; }
        }
        public virtual event UploadStringCompletedEventHandler UploadStringCompleted
        {
            add { webClient.UploadStringCompleted += value; }
            remove { webClient.UploadStringCompleted -= value; }
        }
        public virtual event UploadValuesCompletedEventHandler UploadValuesCompleted
        {
            add { webClient.UploadValuesCompleted += value; }
            remove { webClient.UploadValuesCompleted -= value; }
        }
        /// <summary>
        /// Cancels a pending asynchronous operation; its Completed event then reports cancellation.
        /// </summary>
        public virtual void CancelAsync()
        {
            webClient.CancelAsync();
        }
        /// <summary>
        /// Standard dispose pattern; the class has no finalizer, so SuppressFinalize only matters
        /// for a subclass that adds one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed WebClient is released, and only on the disposing path reached from
        /// Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (webClient != null)
                {
                    webClient.Dispose();
                }
            }
        }
        /// <summary>
        /// Synchronous downloads block until the whole response body is in memory and throw
        /// WebException on failure.
        /// </summary>
        public virtual Byte[] DownloadData(Uri address)
        {
            return webClient.DownloadData(address);
        }
        /// <summary>
        /// String addresses may be relative to BaseAddress.
        /// </summary>
        public virtual Byte[] DownloadData(String address)
        {
            return webClient.DownloadData(address);
        }
        /// <summary>
        /// Event-based variants return at once; the outcome arrives through DownloadDataCompleted,
        /// and userToken comes back in its arguments to identify the request.
        /// </summary>
        public virtual void DownloadDataAsync(Uri address)
        {
            webClient.DownloadDataAsync(address);
        }
        public virtual void DownloadDataAsync(Uri address, Object userToken)
        {
            webClient.DownloadDataAsync(address, userToken);
        }
        /// <summary>
        /// Task-based variants return a Task whose faults, such as WebException, surface when it is
        /// awaited.
        /// </summary>
        public virtual Task<Byte[]> DownloadDataTaskAsync(String address)
        {
            return webClient.DownloadDataTaskAsync(address);
        }
        public virtual Task<Byte[]> DownloadDataTaskAsync(Uri address)
        {
            return webClient.DownloadDataTaskAsync(address);
        }
        /// <summary>
        /// Writes the response body to the local file at fileName.
        /// </summary>
        public virtual void DownloadFile(Uri address, String fileName)
        {
            webClient.DownloadFile(address, fileName);
        }
        public virtual void DownloadFile(String address, String fileName)
        {
            webClient.DownloadFile(address, fileName);
        }
        /// <summary>
        /// Event-based file download; completion arrives through DownloadFileCompleted.
        /// </summary>
        public virtual void DownloadFileAsync(Uri address, String fileName)
        {
            webClient.DownloadFileAsync(address, fileName);
        }
        public virtual void DownloadFileAsync(Uri address, String fileName, Object userToken)
        {
            webClient.DownloadFileAsync(address, fileName, userToken);
        }
        public virtual Task DownloadFileTaskAsync(Uri address, String fileName)
        {
            return webClient.DownloadFileTaskAsync(address, fileName);
        }
        public virtual Task DownloadFileTaskAsync(String address, String fileName)
        {
            return webClient.DownloadFileTaskAsync(address, fileName);
        }
        /// <summary>
        /// Response bytes are decoded with the Encoding property.
        /// </summary>
        public virtual String DownloadString(Uri address)
        {
            return webClient.DownloadString(address);
        }
        public virtual String DownloadString(String address)
        {
            return webClient.DownloadString(address);
        }
        /// <summary>
        /// Completion and the decoded string arrive through DownloadStringCompleted.
        /// </summary>
        public virtual void DownloadStringAsync(Uri address)
        {
            webClient.DownloadStringAsync(address);
        }
        public virtual void DownloadStringAsync(Uri address, Object userToken)
        {
            webClient.DownloadStringAsync(address, userToken);
        }
        public virtual Task<String> DownloadStringTaskAsync(Uri address)
        {
            return webClient.DownloadStringTaskAsync(address);
        }
        public virtual Task<String> DownloadStringTaskAsync(String address)
        {
            return webClient.DownloadStringTaskAsync(address);
        }
        /// <summary>
        /// The returned stream reads the response body, and the caller must close it.
        /// </summary>
        public virtual Stream OpenRead(Uri address)
        {
            return webClient.OpenRead(address);
        }
        public virtual Stream OpenRead(String address)
        {
            return webClient.OpenRead(address);
        }
        /// <summary>
        /// OpenReadCompleted delivers the readable stream when it is ready.
        /// </summary>
        public virtual void OpenReadAsync(Uri address)
        {
            webClient.OpenReadAsync(address);
        }
        public virtual void OpenReadAsync(Uri address, Object userToken)
        {
            webClient.OpenReadAsync(address, userToken);
        }
        public virtual Task<Stream> OpenReadTaskAsync(String address)
        {
            return webClient.OpenReadTaskAsync(address);
        }
        public virtual Task<Stream> OpenReadTaskAsync(Uri address)
        {
            return webClient.OpenReadTaskAsync(address);
        }
        /// <summary>
        /// The returned stream carries the request body, and WebClient completes the request when
        /// the stream is closed.
        /// </summary>
        public virtual Stream OpenWrite(Uri address)
        {
            return webClient.OpenWrite(address);
        }
        public virtual Stream OpenWrite(String address)
        {
            return webClient.OpenWrite(address);
        }
        /// <summary>
        /// The method overloads choose the HTTP verb; without one, WebClient uses POST for HTTP
        /// addresses.
        /// </summary>
        public virtual Stream OpenWrite(String address, String method)
        {
            return webClient.OpenWrite(address, method);
        }
        public virtual Stream OpenWrite(Uri address, String method)
        {
            return webClient.OpenWrite(address, method);
        }
        /// <summary>
        /// OpenWriteCompleted delivers the writable stream when it is ready.
        /// </summary>
        public virtual void OpenWriteAsync(Uri address)
        {
            webClient.OpenWriteAsync(address);
        }
        public virtual void OpenWriteAsync(Uri address, String method)
        {
            webClient.OpenWriteAsync(address, method);
        }
        public virtual void OpenWriteAsync(Uri address, String method, Object userToken)
        {
            webClient.OpenWriteAsync(address, method, userToken);
        }
        public virtual Task<Stream> OpenWriteTaskAsync(String address)
        {
            return webClient.OpenWriteTaskAsync(address);
        }
        public virtual Task<Stream> OpenWriteTaskAsync(Uri address)
        {
            return webClient.OpenWriteTaskAsync(address);
        }
        public virtual Task<Stream> OpenWriteTaskAsync(Uri address, String method)
        {
            return webClient.OpenWriteTaskAsync(address, method);
        }
        public virtual Task<Stream> OpenWriteTaskAsync(String address, String method)
        {
            return webClient.OpenWriteTaskAsync(address, method);
        }
        /// <summary>
        /// The connector's Finish methods call this overload and its Start methods the
        /// explicit-method overload below; both send data as the raw request body and return the
        /// raw response bytes.
        /// </summary>
        public virtual Byte[] UploadData(String address, Byte[] data)
        {
            return webClient.UploadData(address, data);
        }
        public virtual Byte[] UploadData(Uri address, Byte[] data)
        {
            return webClient.UploadData(address, data);
        }
        public virtual Byte[] UploadData(String address, String method, Byte[] data)
        {
            return webClient.UploadData(address, method, data);
        }
        public virtual Byte[] UploadData(Uri address, String method, Byte[] data)
        {
            return webClient.UploadData(address, method, data);
        }
        /// <summary>
        /// Event-based upload; completion, result and errors arrive through UploadDataCompleted.
        /// </summary>
        public virtual void UploadDataAsync(Uri address, Byte[] data)
        {
            webClient.UploadDataAsync(address, data);
        }
        public virtual void UploadDataAsync(Uri address, String method, Byte[] data)
        {
            webClient.UploadDataAsync(address, method, data);
        }
        /// <summary>
        /// userToken is returned unchanged in the completion event arguments.
        /// </summary>
        public virtual void UploadDataAsync(Uri address, String method, Byte[] data, Object userToken)
        {
            webClient.UploadDataAsync(address, method, data, userToken);
        }
        /// <summary>
        /// Task-based upload; the bytes it yields match the synchronous overload's result.
        /// </summary>
        public virtual Task<Byte[]> UploadDataTaskAsync(String address, Byte[] data)
        {
            return webClient.UploadDataTaskAsync(address, data);
        }
        public virtual Task<Byte[]> UploadDataTaskAsync(Uri address, Byte[] data)
        {
            return webClient.UploadDataTaskAsync(address, data);
        }
        public virtual Task<Byte[]> UploadDataTaskAsync(String address, String method, Byte[] data)
        {
            return webClient.UploadDataTaskAsync(address, method, data);
        }
        public virtual Task<Byte[]> UploadDataTaskAsync(Uri address, String method, Byte[] data)
        {
            return webClient.UploadDataTaskAsync(address, method, data);
        }
        /// <summary>
        /// Sends the contents of the local file fileName and returns the response body.
        /// </summary>
        public virtual Byte[] UploadFile(String address, String fileName)
        {
            return webClient.UploadFile(address, fileName);
        }
        public virtual Byte[] UploadFile(Uri address, String fileName)
        {
            return webClient.UploadFile(address, fileName);
        }
        /// <summary>
        /// method replaces the default verb used for the file upload.
        /// </summary>
        public virtual Byte[] UploadFile(String address, String method, String fileName)
        {
            return webClient.UploadFile(address, method, fileName);
        }
        public virtual Byte[] UploadFile(Uri address, String method, String fileName)
        {
            return webClient.UploadFile(address, method, fileName);
        }
        /// <summary>
        /// Completion is reported through UploadFileCompleted.
        /// </summary>
        public virtual void UploadFileAsync(Uri address, String fileName)
        {
            webClient.UploadFileAsync(address, fileName);
        }
        public virtual void UploadFileAsync(Uri address, String method, String fileName)
        {
            webClient.UploadFileAsync(address, method, fileName);
        }
        public virtual void UploadFileAsync(Uri address, String method, String fileName, Object userToken)
        {
            webClient.UploadFileAsync(address, method, fileName, userToken);
        }
        public virtual Task<Byte[]> UploadFileTaskAsync(Uri address, String fileName)
        {
            return webClient.UploadFileTaskAsync(address, fileName);
        }
        public virtual Task<Byte[]> UploadFileTaskAsync(String address, String fileName)
        {
            return webClient.UploadFileTaskAsync(address, fileName);
        }
        public virtual Task<Byte[]> UploadFileTaskAsync(String address, String method, String fileName)
        {
            return webClient.UploadFileTaskAsync(address, method, fileName);
        }
        public virtual Task<Byte[]> UploadFileTaskAsync(Uri address, String method, String fileName)
        {
            return webClient.UploadFileTaskAsync(address, method, fileName);
        }
        /// <summary>
        /// The string is encoded with the Encoding property before sending, and the response is
        /// decoded the same way.
        /// </summary>
        public virtual String UploadString(Uri address, String data)
        {
            return webClient.UploadString(address, data);
        }
        public virtual String UploadString(String address, String data)
        {
            return webClient.UploadString(address, data);
        }
        public virtual String UploadString(Uri address, String method, String data)
        {
            return webClient.UploadString(address, method, data);
        }
        public virtual String UploadString(String address, String method, String data)
        {
            return webClient.UploadString(address, method, data);
        }
        /// <summary>
        /// Completion and the decoded response arrive through UploadStringCompleted.
        /// </summary>
        public virtual void UploadStringAsync(Uri address, String data)
        {
            webClient.UploadStringAsync(address, data);
        }
        public virtual void UploadStringAsync(Uri address, String method, String data)
        {
            webClient.UploadStringAsync(address, method, data);
        }
        public virtual void UploadStringAsync(Uri address, String method, String data, Object userToken)
        {
            webClient.UploadStringAsync(address, method, data, userToken);
        }
        public virtual Task<String> UploadStringTaskAsync(String address, String data)
        {
            return webClient.UploadStringTaskAsync(address, data);
        }
        public virtual Task<String> UploadStringTaskAsync(Uri address, String data)
        {
            return webClient.UploadStringTaskAsync(address, data);
        }
        public virtual Task<String> UploadStringTaskAsync(Uri address, String method, String data)
        {
            return webClient.UploadStringTaskAsync(address, method, data);
        }
        public virtual Task<String> UploadStringTaskAsync(String address, String method, String data)
        {
            return webClient.UploadStringTaskAsync(address, method, data);
        }
        /// <summary>
        /// Sends the pairs in data form-encoded and returns the response body.
        /// </summary>
        public virtual Byte[] UploadValues(Uri address, NameValueCollection data)
        {
            return webClient.UploadValues(address, data);
        }
        public virtual Byte[] UploadValues(String address, NameValueCollection data)
        {
            return webClient.UploadValues(address, data);
        }
        public virtual Byte[] UploadValues(Uri address, String method, NameValueCollection data)
        {
            return webClient.UploadValues(address, method, data);
        }
        public virtual Byte[] UploadValues(String address, String method, NameValueCollection data)
        {
            return webClient.UploadValues(address, method, data);
        }
        /// <summary>
        /// Completion is reported through UploadValuesCompleted.
        /// </summary>
        public virtual void UploadValuesAsync(Uri address, NameValueCollection data)
        {
            webClient.UploadValuesAsync(address, data);
        }
        public virtual void UploadValuesAsync(Uri address, String method, NameValueCollection data)
        {
            webClient.UploadValuesAsync(address, method, data);
        }
        public virtual void UploadValuesAsync(Uri address, String method, NameValueCollection data, Object userToken)
        {
            webClient.UploadValuesAsync(address, method, data, userToken);
        }
        /// <summary>
        /// Task-based form uploads; the overloads differ only in address type and whether a method
        /// is given.
        /// </summary>
        public virtual Task<Byte[]> UploadValuesTaskAsync(Uri address, NameValueCollection data)
        {
            return webClient.UploadValuesTaskAsync(address, data);
        }
        public virtual Task<Byte[]> UploadValuesTaskAsync(String address, NameValueCollection data)
        {
            return webClient.UploadValuesTaskAsync(address, data);
        }
        public virtual Task<Byte[]> UploadValuesTaskAsync(Uri address, String method, NameValueCollection data)
        {
            return webClient.UploadValuesTaskAsync(address, method, data);
        }
        public virtual Task<Byte[]> UploadValuesTaskAsync(String address, String method, NameValueCollection data)
        {
            return webClient.UploadValuesTaskAsync(address, method, data);
        }
    }


}
