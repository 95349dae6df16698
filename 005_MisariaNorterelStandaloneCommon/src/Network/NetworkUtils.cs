/*
 * Resolves host names to IP strings through a static, lock-guarded cache whose entries expire, and
 * finds the local address used by an established TCP connection. The static constructor subscribes
 * to network change events, and both events empty the cache so later lookups query DNS again.
 * Successful lookups are kept for an hour and failed ones for a minute.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Misaria.Norterel.Standalone.Common.Network
{
    public static class NetworkUtils
    {

        /// <summary>
        /// Shared by lookups and the network event handlers, which can run on other threads, so
        /// every access locks on this dictionary.
        /// </summary>
        private static Dictionary<string, HostIpTableInfo> hostIpTable = new Dictionary<string, HostIpTableInfo>();

        static NetworkUtils()
        {
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }
        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            resetHostIpTable();
        }

        private static void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            resetHostIpTable();
        }

        private static void resetHostIpTable()
        {
            lock (hostIpTable)
            {
                hostIpTable.Clear();
            }
        }

        /// <summary>
        /// Returns the local address of the first established TCP connection whose remote address
        /// string and port match, or null. The address text must match IPAddress.ToString exactly,
        /// so IPv6 forms must be written the same way.
        /// </summary>
        public static string GetSourceIpAddress(string distIp, int distPort)
        {
            // アクティブなTCP/UDPコネクションの一覧情報を持つオブジェクトを取得する。
            IPGlobalProperties ip = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipendpoint = ip.GetActiveTcpListeners();

            // TCPのアクティブなコネクションの詳細情報を取得する。 
            TcpConnectionInformation[] tcp = ip.GetActiveTcpConnections();

            foreach (TcpConnectionInformation info in tcp)
            {
                // リモートエンドの情報を見て、指定したIPアドレスを持つリモートエンドのコネクションを探す。
                if ((info.RemoteEndPoint.Address.ToString() == distIp)
                    && info.State == TcpState.Established
                    && info.RemoteEndPoint.Port == distPort)
                {
                    return info.LocalEndPoint.Address.ToString();
                }
            }

            return null;
        }

        public static string ConvertHostToIp(string host)
        {
            lock (hostIpTable)
            {
                var now = DateTime.Now;

                if (hostIpTable.ContainsKey(host))
                {
                    HostIpTableInfo cacheInfo = hostIpTable[host];

                    // An expired entry is not removed here; the code falls through and its slot is
                    // overwritten by the new result.
                    if (cacheInfo.Expiration > now)
                    {
                        return cacheInfo.Ip;
                    }
                }

                HostIpTableInfo info = new HostIpTableInfo();
                info.Host = host;
                info.Ip = null;

                try
                {
                    // Throws for unknown hosts; the empty catch leaves Ip null, so the failure is
                    // cached like an empty result.
                    IPAddress[] addresses = Dns.GetHostAddresses(host);

                    if (addresses != null && addresses.Length > 0)
                    {
                        // Only the first returned address is kept, IPv4 or IPv6 in whatever order
                        // the resolver gives.
                        info.Ip = addresses[0].ToString();

                        info.Expiration = now + TimeSpan.FromHours(1);

                        hostIpTable[host] = info;
                    }
                }
                catch (Exception)
                {
                }

                if (info.Ip == null)
                {
                    // Negative caching: a host that fails at 10:00 returns null without a DNS
                    // query until 10:01, while a success at 10:00 is served until 11:00.
                    info.Expiration = now + TimeSpan.FromMinutes(1);
                }

                hostIpTable[host] = info;

                return info.Ip;
            }
        }


        private class HostIpTableInfo
        {
            public string Host { get; set; }
            public string Ip { get; set; }
            public DateTime Expiration { get; set; }
        }
    }
}
