/*
 * Data shapes for the decrypted recovery-code payload. It holds a header with the hash algorithm
 * name, iteration count and issuer, and a list of entries, each with a salt, a hash and usage
 * fields.
 */
using System;
using System.Collections.Generic;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// リカバリーコード 1件
    /// </summary>
    public class StandaloneRecoveryCodeEntry
    {
        public string Id { get; set; }

        public string Salt { get; set; }

        public string Hash { get; set; }

        public DateTime? UsedAt { get; set; }

        public string UsedFromClient { get; set; }

        public string UsedByUserId { get; set; }
    }

    /// <summary>
    /// リカバリーコード保存ペイロード（復号後の JSON）
    /// </summary>
    public class StandaloneRecoveryCodes
    {
        public string Algorithm { get; set; } = "PBKDF2-SHA256";

        public int Iterations { get; set; } = 100000;

        public DateTime IssuedAt { get; set; }

        public string IssuedBy { get; set; }

        /// <summary>
        /// Initialized to an empty list so a newly built payload never has a null Codes.
        /// </summary>
        public List<StandaloneRecoveryCodeEntry> Codes { get; set; }
            = new List<StandaloneRecoveryCodeEntry>();
    }
}
