/*
 * Opens and closes client channels to the local standalone WCF service, using the binding and
 * address from StandaloneWcfServiceConst. CreateClient builds a new ChannelFactory on each call
 * and returns one channel from it. CloseClient closes such a channel and falls back to Abort when
 * Close throws a communication or timeout error, so the channel does not stay half-open.
 */
using log4net;
using Misaria.Norterel.FidoStandalone.Common;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    public static class StandaloneServiceAccessHelper
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(StandaloneServiceAccessHelper));

        public static IStandaloneWcfService CreateClient()
        {
            var factory = new ChannelFactory<IStandaloneWcfService>(
                StandaloneWcfServiceConst.Binding,
                new EndpointAddress(StandaloneWcfServiceConst.ServiceBaseAddress)
            );
            return factory.CreateChannel();
        }
        /// <summary>
        /// <para>STAからの呼び出し完了後に呼ばないとデッドロックする。</para> 
        /// </summary>
        /// <param name="client"></param>
        public static void CloseClient(IStandaloneWcfService client)
        {
            // Objects that are not WCF communication objects are ignored; exception types other
            // than the two caught below propagate from Close.
            var comm = client as ICommunicationObject;
            if (comm == null) return;
            try
            {
                comm.Close();
            }
            catch (CommunicationException ex)
            {
                logger.Warn("WCF Close failed, aborting.", ex);
                comm.Abort();
            }
            catch (TimeoutException ex)
            {
                logger.Warn("WCF Close timeout, aborting.", ex);
                comm.Abort();
            }
        }
    }
}
