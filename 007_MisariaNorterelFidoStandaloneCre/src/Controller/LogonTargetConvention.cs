using Misaria.Norterel.FidoStandalone.CredentialProvider.Properties;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.Standalone.Common.ActiveDirectory;
using Misaria.Norterel.Standalone.Common.Util;
using log4net;
using System;

namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Controller
{
    /// <summary>
    /// Centralized convention for resolving the logon target
    /// (the domain/AAD/local-machine that an FIDO authentication should
    /// target) and for qualifying the account name entered by the user.
    ///
    /// The Credential Provider may receive a bare account name without a
    /// domain or computer qualifier (e.g. just "administrator"). To
    /// compensate we:
    ///   1. Resolve the target to show as the "Sign in to" tile label.
    ///   2. Translate bare account forms into the
    ///      DOMAIN\User / COMPUTER\User / MicrosoftAccount\Email / AzureAD\User
    ///      form used for authentication.
    /// </summary>
    internal static class LogonTargetConvention
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LogonTargetConvention));
        private const string AzureAdDomainLabel = "AzureAD";
        private const string MicrosoftAccountLabel = "MicrosoftAccount";

        // Captured ONCE per Credential Provider DLL load.
        private static readonly bool _isDomainJoined;
        private static readonly bool _isAzureAdJoined;
        private static readonly bool _preferAzureAd;
        private static readonly string _domainNetBios;  // null if not domain-joined
        private static readonly string _computerName;

        /// <summary>
        /// Runs once per load; a lookup that throws only logs a warning, so a later change in join
        /// state is not seen until the DLL is loaded again.
        /// </summary>
        static LogonTargetConvention()
        {
            _computerName = System.Environment.MachineName;

            // Domain-join status.
            bool isDomainJoined = false;
            string domainNetBios = null;
            try
            {
                isDomainJoined = ActiveDirectoryUtils.IsDomainJoinedComputer;
                if (isDomainJoined)
                {
                    domainNetBios = ActiveDirectoryUtils.ComputerDomainNetBiosName;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to get domain information. Treating as local.", e);
            }
            // A domain join whose NetBIOS name comes back null or empty counts as not joined, so
            // _domainNetBios is never empty while _isDomainJoined is true.
            _isDomainJoined = isDomainJoined && !string.IsNullOrEmpty(domainNetBios);
            _domainNetBios = _isDomainJoined ? domainNetBios : null;

            // AAD-join status.
            bool isAzureAdJoined = false;
            try
            {
                isAzureAdJoined = AzureAdIdentityHelper.IsAzureAdJoinedComputer();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to get EntraID join information. Treating as not joined.", e);
            }
            _isAzureAdJoined = isAzureAdJoined;

            // Join-state policy: when both AAD-joined and domain-joined we
            // default to domain (the conventional case). When AAD-joined
            // only, we default to AzureAD for unqualified accounts.
            _preferAzureAd = _isAzureAdJoined && !_isDomainJoined;

            logger.Info(string.Format(@"LogonTargetConvention initialization: isDomainJoined={0}, domainNetBios={1}, isAzureAdJoined={2}, computer={3}",
                _isDomainJoined, _domainNetBios ?? "(none)", _isAzureAdJoined, _computerName));
        }

        /// <summary>True if the computer is domain-joined or Azure AD-joined.</summary>
        public static bool ShouldShow
        {
            get
            {
                return _isDomainJoined || _isAzureAdJoined;
            }
        }

        /// <summary>
        /// Resolves the human-readable "Sign in to" target for the tile.
        /// If the input explicitly carries a qualifier, the qualifier is parsed
        /// and the intent is returned as the target label. The local
        /// administrator and local Microsoft accounts resolve to the computer
        /// name; other bare names resolve to Azure AD on Azure AD-only
        /// computers, else to the UPN suffix or the domain NetBIOS name.
        /// Returns null when the computer is neither domain-joined nor
        /// Azure AD-joined.
        /// </summary>
        public static string GetSignInToPlace(string input)
        {
            if (!ShouldShow)
            {
                return null;
            }

            string s = (input ?? string.Empty).Trim();
            int bsIdx = s.IndexOf('\\');
            if (bsIdx > 0)
            {
                string prefix = s.Substring(0, bsIdx);
                if (prefix == ".")
                {
                    return _computerName;
                }

                if (prefix.Equals(AzureAdDomainLabel, StringComparison.OrdinalIgnoreCase))
                {
                    return Misaria.Norterel.FidoStandalone.CredentialProvider.Properties.CpStrings.SignInToAzureAd;
                }

                // MicrosoftAccount accounts sign in to this computer, so the tile shows the
                // computer name, not the label.
                if (prefix.Equals(MicrosoftAccountLabel, StringComparison.OrdinalIgnoreCase))
                {
                    return _computerName;
                }

                return prefix;
            }

            // Checked before the AzureAD preference so the local administrator stays on the
            // computer even on AzureAD-only machines.
            if (s.Equals("administrator", StringComparison.OrdinalIgnoreCase))
            {
                return _computerName;
            }

            if (IsLocalMicrosoftAccountBareMail(s))
            {
                return _computerName;
            }

            // On AzureAD-only computers every other bare name, including empty input, shows the
            // AzureAD label.
            if (_preferAzureAd)
            {
                return Misaria.Norterel.FidoStandalone.CredentialProvider.Properties.CpStrings.SignInToAzureAd;
            }

            if (s.Length == 0)
            {
                return _domainNetBios;
            }

            int atIdx = s.IndexOf('@');
            if (atIdx > 0)
            {
                return s.Substring(atIdx + 1);
            }

            // Null when not domain-joined.
            return _domainNetBios;
        }

        /// <summary>
        /// Qualifies a raw account input into the DOMAIN\User form
        /// used for authentication, using the join status.
        ///
        /// Priority (already-qualified input always wins):
        ///   * Explicit .\ local label                   -> computer\User
        ///   * Other backslash-qualified input           -> as-is
        ///   * User literally "administrator"            -> computer\administrator
        ///   * Bare email if local MicrosoftAccount SID  -> MicrosoftAccount\Email
        ///   * AzureAD-only environment                  -> AzureAD\User
        ///   * No backslash, contains @ (bare UPN)       -> as-is
        ///   * Domain-joined, no backslash/@             -> domain NetBIOS\user
        ///   * Not domain-joined                         -> computer\User
        ///
        /// Returns the trimmed input if it is empty, or if it already contains
        /// a qualifier other than .\ (e.g. MicrosoftAccount\foo@bar.com,
        /// COMPUTER\user, DOMAIN\user).
        /// </summary>
        public static string QualifyName(string input)
        {
            // Null and whitespace-only input both become the empty string and return without
            // qualification.
            string s = (input ?? string.Empty).Trim();
            if (s.Length == 0)
            {
                return s;
            }

            int bsIdx = s.IndexOf('\\');
            if (bsIdx > 0)
            {
                // User explicitly picked domain/mode in input; trust it.
                string prefix = s.Substring(0, bsIdx);
                string tail = s.Substring(bsIdx + 1);
                // ".\bob" becomes "PC01\bob" when the computer is PC01; any other prefix is
                // returned unchanged, even if not a known domain.
                if (prefix == ".")
                {
                    return _computerName + "\\" + tail;
                }
                return s;
            }

            if (s.Equals("administrator", StringComparison.OrdinalIgnoreCase))
            {
                // Keep local Administrator on the local computer even
                // when the computer is Azure AD-joined, or the login would
                // be re-directed to the AzureAD tenant.
                return _computerName + "\\" + s;
            }

            // Runs a stored-identity lookup for each bare mail; on failure the name falls through
            // to the rules below.
            if (IsLocalMicrosoftAccountBareMail(s))
            {
                return "MicrosoftAccount\\" + s;
            }

            if (_preferAzureAd)
            {
                return "AzureAD\\" + s;
            }
            // A bare UPN is left for the authentication step to resolve; a leading '@' does not
            // count.
            if (s.IndexOf('@') > 0)
            {
                return s;
            }

            // For input "bob" in domain CORP this gives "CORP\bob".
            if (_isDomainJoined)
            {
                return _domainNetBios + "\\" + s;
            }

            // Reached when neither domain- nor AzureAD-joined, so "bob" becomes "PC01\bob" on
            // computer PC01.
            return _computerName + "\\" + s;
        }

        /// <summary>
        /// Prefixes a bare name with AzureAD\ when the computer is Azure
        /// AD-joined only. Returns name unchanged if it is empty, already
        /// qualified, the local administrator, or the computer is not
        /// Azure AD-only.
        /// </summary>
        public static string QualifyForAzureAd(string name)
        {
            // Unlike QualifyName, the name is not trimmed, so surrounding spaces are kept in the
            // result.
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            if (!_preferAzureAd)
            {
                return name;
            }
            // Any backslash, even at index 0, counts as qualified here, which differs from the
            // index > 0 test in QualifyName.
            if (name.IndexOf('\\') >= 0)
            {
                return name;
            }
            if (name.Equals("administrator", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
            return "AzureAD\\" + name;
        }

        /// <summary>
        /// True when the bare mail address maps to a local Microsoft account
        /// SID. Always false on Azure AD-only computers, for qualified names
        /// and for names that are not mail addresses.
        /// </summary>
        private static bool IsLocalMicrosoftAccountBareMail(string name)
        {
            // Skips the stored-identity lookup on AzureAD-only computers, where such names go to
            // AzureAD anyway.
            if (_preferAzureAd)
            {
                return false;
            }
            // Needs a bare name with '@' after at least one character; "\" or a leading '@'
            // returns false without a lookup.
            if (string.IsNullOrEmpty(name) || name.IndexOf('\\') >= 0 || name.IndexOf('@') <= 0)
            {
                return false;
            }

            try
            {
                return StoredIdentitiesUtils.GetLocalSidByInternetName(name) != null;
            }
            catch (Exception e)
            {
                // Only the message is logged at debug level; a failed lookup is treated the same
                // as no match.
                logger.Debug("Microsoft account bare-mail lookup failed (treated as non-MSA): " + e.Message);
                return false;
            }
        }
    }
}
