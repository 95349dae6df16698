/*
 * Runs the domain lookup on a pool thread and waits at most timeoutMs for it, so a slow directory
 * cannot block the caller longer than that.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Threading.Tasks;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    /// <summary>
    /// コンピューターのドメインのドメインコントローラーに到達できるか調べる。
    /// </summary>
    public static class DomainControllerProbe
    {
        /// <summary>timeoutMs 以内に DC が見つかれば true。非ドメイン参加・失敗・タイムアウトは false。</summary>
        public static bool IsReachable(int timeoutMs)
        {
            var probe = Task.Run(() =>
            {
                using (var domain = Domain.GetComputerDomain())
                using (var dc = domain.FindDomainController())
                {
                    return dc != null;
                }
            });

            try
            {
                // On timeout Wait returns false and Result is never read, leaving the lookup
                // running in the background. A lookup that throws within the wait surfaces here as
                // AggregateException.
                return probe.Wait(timeoutMs) && probe.Result;
            }
            catch (AggregateException)
            {
                return false;
            }
        }
    }
}
