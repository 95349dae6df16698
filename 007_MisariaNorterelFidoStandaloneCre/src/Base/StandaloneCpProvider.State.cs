using System.Collections.Generic;

namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Base
{
    /// <summary>
    /// Tiles built by SetUserArray.
    /// </summary>
    public partial class StandaloneCpProvider
    {
        private List<StandaloneCpCredential> _credentials;
    }
}
