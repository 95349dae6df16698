/*
 * Runs the HTTP side of WebAuthn registration and authentication. Each Start method posts a
 * subclass-serialized request for the user and turns the reply into options bundled with AppId,
 * Origin and a client data generator. Each Finish method posts the authenticator's response and
 * returns the subclass-deserialized result. Every call builds a fresh client through GetWebClient,
 * but all clients of one connector share cookieContainer, so cookies set by a Start reply go back
 * with the matching Finish request. ServerSetting must be assigned before any call, and failures
 * are wrapped in Fido2ServerCommunicateException by stage: building the request, the transfer, or
 * parsing the reply.
 */
using log4net;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Network.Data;
using System;
using System.Net;

namespace Misaria.Norterel.Fido2.Network
{
    /// <summary>
    /// TUser is bounded by PublicKeyCredentialUserEntity and is handed unchanged to every
    /// serializer and deserializer, so subclasses can read user fields when parsing replies.
    /// </summary>
    public abstract class WebAuthnServerConnector<TUser, TRegisterResult, TAuthenticateResult> : IServerConnector<TUser, TRegisterResult, TAuthenticateResult> where TUser : PublicKeyCredentialUserEntity
    {
        // Logger
        private static readonly ILog _Log = LogManager.GetLogger("WebAuthnServerConnector");

        // Cookieを使いまわすため、CookieContainer を保持して webClient を生成する
        protected CookieContainer cookieContainer = new CookieContainer();

        /// <summary>
        /// Static and shared by all connector instances; it holds no state beyond a constant, and
        /// GetClientDataGenerator returns it unless overridden.
        /// </summary>
        private static readonly IClientDataGenerator clientDataGenerator = new WebAuthnClientDataGenerators();

        // Web Serverにリクエストデータ送信時のContent-Type。デフォルトは上書きメソッドを使って変更する
        protected abstract string RequestContentType { get; }

        // WebServerへのリクエストデータ作成のための抽象メソッド
        protected abstract byte[] SerializeStartRegisterRequest(TUser userInfo);
        /// <summary>
        /// An exception from a Serialize method is reported as a parameter generation failure. One
        /// from a Deserialize method is wrapped as a parse failure, except that the Start methods
        /// let a Fido2Exception through unchanged.
        /// </summary>
        protected abstract PublicKeyCredentialCreationOptions DeserializeStartRegisterResponse(TUser userInfo, byte[] response);
        protected abstract byte[] SerializeFinishRegisterRequest(TUser userInfo, RegisterResponse regResp);
        protected abstract TRegisterResult DeserializeFinishRegisterResponse(TUser userInfo, byte[] response);
        protected abstract byte[] SerializeStartAuthenticateRequest(TUser userInfo);
        protected abstract PublicKeyCredentialRequestOptions DeserializeStartAuthenticateResponse(TUser userInfo, byte[] response);
        protected abstract byte[] SerializeFinishAuthenticateRequest(TUser userInfo, AuthenticateResponse authResp);
        protected abstract TAuthenticateResult DeserializeFinishAuthenticateResponse(TUser userInfo, byte[] response);

        // Web Server からの受信データが成功したか判定するための抽象メソッド
        public abstract bool IsRegisterCompleted(TRegisterResult result);
        /// <summary>
        /// The Finish methods return the deserialized result as is; deciding whether it means
        /// success is left to these subclass checks.
        /// </summary>
        public abstract bool IsAuthenticateCompleted(TAuthenticateResult result);

        #region クラスメソッド
        /// <summary>
        /// Null until assigned; every public exchange method throws InvalidOperationException while
        /// it is null, and GetWebClient reads it without a check, relying on that.
        /// </summary>
        public virtual WebAuthnServerSetting ServerSetting { get; set; }
        /// <summary>
        /// ServicePointManager settings apply to every later connection in the application domain,
        /// not only this connector's, and they are reassigned on each construction.
        /// </summary>
        public WebAuthnServerConnector()
        {
            // Web Serverにリクエストを送るために WebClient メソッドを使用しているが
            // IIS 7.5 ではリクエストバディを内部でチャンクしているようで そのままチャンクしたデータをおくると HTTP_BAD_REQUEST が返ってくる
            // よってチャンクした状態でサーバに送らないよう設定
            ServicePointManager.Expect100Continue = false;
            // Assigning replaces the whole enabled-protocol set, so only TLS 1.2 is offered
            // afterwards.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        // RegisterResponse を作成するための必要な情報を返す
        public RegisterParameter StartRegister(TUser userInfo)
        {
            // nullチェック
            if (ServerSetting == null)
            {
                // ServerSetting is checked before userInfo here; the Finish methods check their
                // arguments first, which changes the message a caller sees when both are missing.
                throw new InvalidOperationException("ServerSetting is null.");
            }
            if (userInfo == null)
            {
                throw new InvalidOperationException("userInfo is null.");
            }
            // TLSの暗号化条件/WebClientインスタンスの生成
            using (IWebClient webClient = GetWebClient())
            {
                // リクエストデータ（byte[]）シリアライズ
                byte[] requestData = null;
                // The header assignment sits inside this try, so a failure there is also reported
                // as a parameter generation failure.
                try
                {
                    // Web Serverにリクエストするときのリクエストヘッダのコンテントタイプを設定
                    webClient.Headers[HttpRequestHeader.ContentType] = RequestContentType;
                    // WebServerにリクエストするデータを作成
                    requestData = SerializeStartRegisterRequest(userInfo);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("Parameter generation failure. userInfo:" + userInfo.ToString(), e);
                }
                // Web Server への送受信
                byte[] responseData = null;
                try
                {
                    // Blocking call; a non-success HTTP status or a network error surfaces as a
                    // WebException from WebClient and is wrapped below with the original as inner
                    // exception.
                    responseData = webClient.UploadData(ServerSetting.StartRegisterUrl, "POST", requestData);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("WebClient request failure. userInfo:" + userInfo.ToString(), e);
                }

                try
                {
                    // BitConverter.ToString renders the whole body as dash-separated hex, e.g.
                    // bytes 0x7B 0x7D become "7B-7D"; the string is built even when debug logging
                    // is off.
                    _Log.Debug("Received:" + BitConverter.ToString(responseData));
                    // デリシリアライズ
                    PublicKeyCredentialCreationOptions creationOptions =
                       DeserializeStartRegisterResponse(userInfo, responseData);
                    // RegisterParameter を生成して returnする
                    return new RegisterParameter
                    {
                        AppId = ServerSetting.AppId,
                        ClientDataGenerator = GetClientDataGenerator(),
                        Origin = ServerSetting.Origin,
                        CreationOptions = creationOptions
                    };
                }
                catch (Exception e)
                {
                    // A Fido2Exception thrown by the deserializer keeps its type for the caller;
                    // anything else, including errors while building RegisterParameter, is
                    // wrapped.
                    if (e is Fido2Exception)
                    {
                        throw;
                    }

                    // ToString on a byte array yields its type name, not its contents; the bytes
                    // themselves appear only in the debug log above.
                    throw new Fido2ServerCommunicateException(
                        "Response parse failure. response:" + responseData?.ToString(), e);
                }
            }
        }

        // PublicKeyCredentialCreationResponse を作成する
        // 引数の userInfo は 応答の確認に必要になる情報を含む
        public TRegisterResult FinishRegister(TUser userInfo, RegisterResponse regResp)
        {
            // nullチェック
            if (userInfo == null)
            {
                // Argument checks come before the ServerSetting check here, the reverse of the
                // Start methods; all of them throw InvalidOperationException rather than an
                // argument exception.
                throw new InvalidOperationException("userInfo is null.");
            }
            if (regResp == null)
            {
                throw new InvalidOperationException("hidResp is null.");
            }
            if (ServerSetting == null)
            {
                throw new InvalidOperationException("ServerSetting is null.");
            }
            // TLSの暗号化条件/WebClientインスタンスの生成
            using (IWebClient webClient = GetWebClient())
            {
                // リクエストデータ（byte[]）のシリアライズ
                byte[] requestData = null;
                try
                {
                    // Web Serverにリクエストするときのリクエストヘッダのコンテントタイプを設定
                    webClient.Headers[HttpRequestHeader.ContentType] = RequestContentType;
                    // WebServerにリクエストするデータを作成
                    requestData = SerializeFinishRegisterRequest(userInfo, regResp);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("Parameter generation failure. id:" + userInfo?.ToString() + " / regResp:" + regResp.ToString(), e);
                }
                // Web Serverへの送受信
                byte[] responseData = null;
                try
                {
                    // Uses the overload without a method; WebClient then sends POST for HTTP,
                    // matching the explicit POST of the Start methods.
                    responseData = webClient.UploadData(ServerSetting.FinishRegisterUrl, requestData);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("WebClient request failure. userInfo:" + userInfo.ToString() + " / regResp:" + regResp.ToString(), e);
                }
                // Unlike the Start methods, no exception type passes through: a Fido2Exception
                // from DeserializeFinishRegisterResponse is also wrapped as a parse failure.
                try
                {
                    // TResult にデリシリアライズ & Web ServerからのレスポンスからPublicKeyCredentialCreationResponseを作成して返す
                    return DeserializeFinishRegisterResponse(userInfo, responseData);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException(
                        "Response parse failure. response:" + responseData?.ToString(), e);
                }
            }
        }

        // PublicKeyCredentialRequestOptions を作成するための必要な情報を返す
        public AuthenticateParameter StartAuthenticate(TUser userInfo)
        {
            // nullチェック
            if (ServerSetting == null)
            {
                throw new InvalidOperationException("ServerSetting is null.");
            }
            if (userInfo == null)
            {
                throw new InvalidOperationException("userInfo is null.");
            }
            // TLSの暗号化条件/WebClientインスタンスの生成
            using (IWebClient webClient = GetWebClient())
            {
                // リクエストデータ（byte[]）のシリアライズ
                byte[] requestData = null;
                // Mirrors StartRegister step for step, using the authenticate URL and serializer
                // and returning request options instead of creation options.
                try
                {
                    // Web Serverにリクエストするときのリクエストヘッダのコンテントタイプを設定
                    webClient.Headers[HttpRequestHeader.ContentType] = RequestContentType;
                    // WebServerにリクエストするデータを作成
                    requestData = SerializeStartAuthenticateRequest(userInfo);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("Parameter generation failure. userInfo:" + userInfo.ToString(), e);
                }
                // Web Server への送受信
                byte[] responseData = null;
                try
                {
                    responseData = webClient.UploadData(ServerSetting.StartAuthenticateUrl, "POST", requestData);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("WebClient request failure. userInfo:" + userInfo.ToString(), e);
                }

                try
                {
                    _Log.Debug("Received:" + BitConverter.ToString(responseData));
                    // デリシリアライズ
                    PublicKeyCredentialRequestOptions requestOptions =
                       DeserializeStartAuthenticateResponse(userInfo, responseData);
                    // AuthenticateParameter生成
                    return new AuthenticateParameter
                    {
                        AppId = ServerSetting.AppId,
                        ClientDataGenerator = GetClientDataGenerator(),
                        Origin = ServerSetting.Origin,
                        RequestOptions = requestOptions
                    };
                }
                catch (Exception e)
                {
                    // Same pass-through rule as StartRegister: a Fido2Exception from the
                    // deserializer keeps its type.
                    if (e is Fido2Exception)
                    {
                        throw;
                    }

                    throw new Fido2ServerCommunicateException(
                        "Response parse failure. response:" + responseData?.ToString(), e);
                }
            }
        }
        // PublicKeyCredentialRequestResponse を作成する
        // 引数の userInfo は 応答の確認に必要になる情報を含む
        public TAuthenticateResult FinishAuthenticate(TUser userInfo, AuthenticateResponse authResp)
        {
            // nullチェック
            if (userInfo == null)
            {
                throw new InvalidOperationException("userInfo is null.");
            }
            if (authResp == null)
            {
                throw new InvalidOperationException("authResp is null.");
            }
            if (ServerSetting == null)
            {
                throw new InvalidOperationException("ServerSetting is null.");
            }
            // TLSの暗号化条件/WebClientインスタンスの生成
            using (IWebClient webClient = GetWebClient())
            {
                // リクエストデータ（byte[]）のシリアライズ
                byte[] requestData = null;
                try
                {
                    // Web Serverにリクエストするときのリクエストヘッダのコンテントタイプを設定
                    webClient.Headers[HttpRequestHeader.ContentType] = RequestContentType;
                    // WebServerにリクエストするデータを作成
                    requestData = SerializeFinishAuthenticateRequest(userInfo, authResp);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("Parameter generation failure. id:" + userInfo?.ToString() + " / authResp:" + authResp.ToString(), e);
                }
                // Web Serverへの送受信
                byte[] responseData = null;
                try
                {
                    // Same default-POST overload as FinishRegister; cookies captured by
                    // StartAuthenticate on this connector are sent with it.
                    responseData = webClient.UploadData(ServerSetting.FinishAuthenticateUrl, requestData);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException("WebClient request failure. userInfo:" + userInfo.ToString() + " / authResp:" + authResp.ToString(), e);
                }
                // Every exception from the deserializer, Fido2Exception included, is wrapped here.
                try
                {
                    // TAuthenticateResult からデリシリアライズ
                    // Web ServerからのレスポンスからPublicKeyCredentialRequestOptionsを作成して返す
                    return DeserializeFinishAuthenticateResponse(userInfo, responseData);
                }
                catch (Exception e)
                {
                    throw new Fido2ServerCommunicateException(
                                                "Response parse failure. response:" + responseData?.ToString(), e);
                }
            }
        }
        /// <summary>
        /// Both Start methods put this generator into the parameters they return; an override can
        /// supply a different IClientDataGenerator.
        /// </summary>
        protected virtual IClientDataGenerator GetClientDataGenerator()
        {
            return clientDataGenerator;
        }

        #endregion

        #region WebClient周りメソッド
        // WebClientのインスタンス生成
        //   ServerSetting に Proxy が設定されていれば適用する
        protected virtual IWebClient GetWebClient()
        {
            // A new CookieWebClient is built per call and wrapped so callers get IWebClient.
            // Disposing it in a public method's using block leaves the cookies intact, since they
            // live in the shared cookieContainer.
            WebClientWrapper webClient = new WebClientWrapper(GetCookieWebClientImpl());
            // The proxy is applied only when one is set; otherwise the WebClient keeps its default
            // proxy.
            if (ServerSetting.Proxy != null)
            {
                webClient.Proxy = ServerSetting.Proxy;
            }

            return webClient;
        }
        /// <summary>
        /// Override point for the underlying client; an override that does not attach
        /// cookieContainer breaks cookie carry-over from Start to Finish.
        /// </summary>
        protected virtual WebClient GetCookieWebClientImpl()
        {
            return new CookieWebClient(cookieContainer);
        }
        #endregion
    }
}
