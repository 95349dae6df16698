using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    public static class StandaloneWcfServiceConst
    {
        public const string ServiceBaseAddress = "net.pipe://local/FidoStandaloneWcfService/";

        public static Binding Binding { get; } = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
        {
            MaxConnections = 64,
            SendTimeout = System.TimeSpan.MaxValue, 
            ReceiveTimeout = System.TimeSpan.MaxValue,
        };
    }
}
