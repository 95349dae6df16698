/*
 * Picks the local service transport once per process. On Windows it uses a named-pipe address with
 * NetNamedPipeBinding and unlimited send and receive timeouts. Elsewhere it uses a fixed TCP port
 * on the loopback address with NetTcpBinding and one-day timeouts. Both bindings have security
 * mode None and allow up to 64 connections.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    public static class StandaloneWcfServiceConst
    {
        /// <summary>
        /// Mono（Windows 以外）の WCF には使える名前付きパイプが無いため、localhost の NetTcp を使う。
        /// </summary>
        private static readonly bool IsWindows = System.Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static readonly string ServiceBaseAddress = IsWindows
            ? "net.pipe://local/FidoStandaloneWcfService/"
            // Mono は "localhost" だと全インターフェースで待ち受けるため、ループバックを直接指定する
            : "net.tcp://" + System.Net.IPAddress.Loopback + ":50731/FidoStandaloneWcfService/";

        public static Binding Binding { get; } = IsWindows
            ? (Binding)new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                // TimeSpan.MaxValue means the binding itself never times out a send or receive on
                // Windows.
                MaxConnections = 64,
                SendTimeout = System.TimeSpan.MaxValue, 
                ReceiveTimeout = System.TimeSpan.MaxValue,
            }
            : new NetTcpBinding(SecurityMode.None)
            {
                MaxConnections = 64,
                // Mono は TimeSpan.MaxValue のタイムアウトで例外になるため有限値
                SendTimeout = System.TimeSpan.FromDays(1),
                ReceiveTimeout = System.TimeSpan.FromDays(1),
            };
    }
}
