using Misaria.Norterel.FidoStandalone.Service;

namespace TestSupport
{
    /// <summary>The service, started and stopped through its own OnStart and OnStop as the service control manager would.</summary>
    internal sealed class TestService : NorteRelWinLogonStandaloneService
    {
        public void RunStart() => OnStart(new string[0]);
        public void RunStop() => OnStop();
    }
}
