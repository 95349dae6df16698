using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Security.Principal;
using log4net;
using Misaria.Norterel.FidoStandalone.Common.Store;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    /// <summary>
    /// Enumerates Windows user accounts that are eligible for FIDO assignment.
    /// Starting from the OS profile list (Win32_UserProfile) and the assignment files (.cred.enc),
    /// this enumerates user profiles of local, AD-domain and Azure AD accounts.
    /// DirectoryEntry (System.DirectoryServices) is used only to restrict local accounts
    /// to "accounts enabled on this machine".
    /// Accounts are resolved in bulk with IdentityReferenceCollection.Translate; names that could
    /// not be resolved fall back to the persistent cache (SidNameCache) or the profile folder name.
    /// </summary>
    public static class LocalUserEnumerator
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LocalUserEnumerator));

        /// <summary>
        /// Bit in the WinNT "UserFlags" value that marks a disabled account; any account with this
        /// bit set is left out of EnabledSids.
        /// </summary>
        private const int UF_ACCOUNTDISABLE = 0x0002;

        /// <summary>
        /// Returns the list of users whose profile is available on this machine (local, AD-domain, or Azure AD).
        /// </summary>
        public static List<LocalUserInfo> GetUsersWithProfile(string credentialDir)
        {
            // Local accounts enabled on this machine, together with the machine domain SID.
            var localInfo = GetEnabledLocalAccountInfo();

            // Stage 1: OS profiles (WMI). No AD queries here.
            var candidates = new List<ProfileCandidate>();

            // Only SID and LocalPath are selected. A profile with a null SID is skipped, and a
            // null LocalPath is kept and later yields no folder-name fallback.
            using (var searcher = new ManagementObjectSearcher("SELECT SID, LocalPath FROM Win32_UserProfile"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    string sidStr = null;
                    try
                    {
                        // Each entry is handled in its own try block, so a malformed SID or a
                        // failed lookup drops only that profile and the rest are still enumerated.
                        sidStr = mo["SID"]?.ToString();
                        if (sidStr == null) continue;

                        var sid = new SecurityIdentifier(sidStr);

                        // Exclude profiles that are neither account-domain nor Azure AD.
                        if (sid.AccountDomainSid == null && !AzureAdIdentityHelper.IsAzureAdSid(sid)) continue;

                        // For local accounts of this machine, exclude accounts disabled on this machine.
                        if (sid.AccountDomainSid != null
                            && localInfo.MachineDomainSid != null
                            && sid.AccountDomainSid.Equals(localInfo.MachineDomainSid)
                            && !localInfo.EnabledSids.Contains(sidStr))
                        {
                            // This filter applies only when the machine domain SID is known. If
                            // local enumeration failed, MachineDomainSid is null and every local
                            // profile passes through.
                            logger.Debug($"Excluding disabled/non-user local account. SID={sidStr}");
                            continue;
                        }

                        candidates.Add(new ProfileCandidate
                        {
                            Sid       = sid,
                            LocalPath = mo["LocalPath"]?.ToString()
                        });
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to process profile entry. SID={sidStr}", ex);
                    }
                    finally
                    {
                        // Each ManagementObject is disposed as soon as it is handled rather than
                        // waiting for the searcher, including on the skip paths, since continue
                        // still runs finally.
                        mo.Dispose();
                    }
                }
            }

            // Stage 2: Name resolution (persistent cache + bulk SID translation, lazy DC probe in the worst case).
            var cache = SidNameCache.Load();
            // Keys are compared case-insensitively, the same way as the cache and the known-SID
            // set, so "s-1-5-..." and "S-1-5-..." count as one entry.
            var newlyResolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Whether the DC is reachable. Run the probe (up to 4s) at most once only when needed.
            bool? dcReachableCache = null;
            // The probe runs lazily and its result is memoised in the captured nullable. Both
            // stages share this delegate, so the 4 s timeout is paid at most once, and only if a
            // domain SID fails to resolve.
            Func<bool> dcReachable = () =>
            {
                if (dcReachableCache == null)
                {
                    dcReachableCache = DomainControllerProbe.IsReachable(4000);
                    logger.Info($"DC reachability probe: reachable={dcReachableCache.Value}");
                }
                return dcReachableCache.Value;
            };

            // The profile pass must finish before the orphan pass, because
            // AppendOrphanedCredentials skips every SID already in the result.
            var result = ResolveCandidates(
                candidates, credentialDir, localInfo.MachineDomainSid,
                cache, newlyResolved, dcReachable);

            // Stage 3: detect assignment files that have no matching profile.
            AppendOrphanedCredentials(
                result, credentialDir, localInfo.MachineDomainSid,
                cache, newlyResolved, dcReachable);

            // Write back newly resolved SID->name pairs to the cache
            // only if there is anything to update, avoiding unnecessary file writes.
            if (newlyResolved.Count > 0)
            {
                // The merge runs only after both stages have added their names. A run with no
                // successful translations leaves the cache file untouched.
                SidNameCache.Merge(newlyResolved);
            }

            // Sorting is by display name only. Entries with equal names keep no guaranteed
            // relative order, and a null UserName sorts first.
            result.Sort((a, b) => string.Compare(a.UserName, b.UserName, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        private class ProfileCandidate
        {
            public SecurityIdentifier Sid;
            public string LocalPath;
        }

        private class LocalAccountInfo
        {
            public SecurityIdentifier MachineDomainSid { get; set; }

            public HashSet<string> EnabledSids { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts profiles (SID + LocalPath) into a LocalUserInfo list.
        /// All SIDs are translated to NTAccount in one bulk call.
        /// A SID that could not be translated is classified as deleted when the translation ran and
        /// either the SID is local or the DC is reachable; otherwise it is left as unresolved.
        /// Its display name comes from the cache or the profile folder name.
        /// </summary>
        private static List<LocalUserInfo> ResolveCandidates(
            List<ProfileCandidate> candidates, string credentialDir,
            SecurityIdentifier machineDomainSid, Dictionary<string, string> cache,
            Dictionary<string, string> newlyResolved, Func<bool> dcReachable)
        {
            var result = new List<LocalUserInfo>(candidates.Count);
            // With no candidates, the bulk Translate call is skipped entirely.
            if (candidates.Count == 0) return result;

            var refs = new IdentityReferenceCollection();
            foreach (var c in candidates) refs.Add(c.Sid);

            IdentityReferenceCollection translated = null;
            try
            {
                // Passing false means unmapped SIDs come back as SecurityIdentifier instead of
                // throwing, so the output keeps index i aligned with candidates[i]. The "as
                // NTAccount" cast below relies on this.
                translated = refs.Translate(typeof(NTAccount), false);
            }
            catch (Exception ex)
            {
                // If the whole call throws, translated stays null and every candidate is treated
                // as unresolved instead of deleted.
                logger.Warn("Failed to resolve SIDs in bulk. Falling back to cache / profile names.", ex);
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                string sidStr = c.Sid.Value;

                // An entry that is not an NTAccount is a SID that could not be mapped.
                var resolved = (translated != null ? translated[i] as NTAccount : null);
                bool isDomainSidPre = IsDomainSid(c.Sid, machineDomainSid);

                if (resolved != null)
                {
                    string displayName = resolved.Value;
                    string listName = AzureAdIdentityHelper.FormatListDisplayName(sidStr, displayName);
                    // The successfully resolved name is queued for the cache under the formatted
                    // list name, so later offline runs show the same text.
                    newlyResolved[sidStr] = listName;
                    result.Add(MakeUserInfo(sidStr, listName, credentialDir,
                        isNameUnresolved: false, isOrphaned: false, isAccountDeleted: false));
                }
                else
                {
                    // Unresolved by Translate.
                    // If the bulk translation failed altogether, deletion cannot be decided.
                    // For domain SIDs, deletion is decided only when the DC is reachable;
                    // local SIDs that could not be translated are deleted.
                    bool deletedDecided;
                    // The order of these checks matters. A failed bulk call never marks anything
                    // deleted, and the DC probe runs only for domain SIDs that actually failed.
                    if (translated == null) deletedDecided = false;
                    else if (isDomainSidPre) deletedDecided = dcReachable();
                    else deletedDecided = true;

                    string displayDecided = LookupDisplayName(sidStr, c.LocalPath, cache);
                    string listDisplayDecided = AzureAdIdentityHelper.FormatListDisplayName(sidStr, displayDecided);

                    // A deleted account with an existing profile is flagged both orphaned and
                    // deleted, but its name is not marked unresolved, because the deletion itself
                    // has been confirmed.
                    if (deletedDecided)
                    {
                        result.Add(MakeUserInfo(sidStr, listDisplayDecided, credentialDir,
                            isNameUnresolved: false, isOrphaned: true, isAccountDeleted: true));
                    }
                    else
                    {
                        result.Add(MakeUserInfo(sidStr, listDisplayDecided, credentialDir,
                            isNameUnresolved: true, isOrphaned: false, isAccountDeleted: false));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Detects assignment files (*.cred.enc) left in the credential directory
        /// that were not covered by the OS profile enumeration, and appends each one to
        /// <paramref name="result" /> as an orphan entry.
        ///
        /// A .cred.enc file remains even after the account is deleted and its profile folder is removed.
        /// Without this, such an assignment would be invisible in the list and could not be cleared.
        ///
        /// Classification:
        /// <list type="bullet">
        /// <item>Domain SID while the DC is unreachable → unresolved</item>
        /// <item>SID resolves to an account → orphan (account exists / no profile)</item>
        /// <item>SID does not map to an account, or is not a valid SID → deleted</item>
        /// <item>Other resolution errors → unresolved</item>
        /// </list>
        /// </summary>
        private static void AppendOrphanedCredentials(
            List<LocalUserInfo> result, string credentialDir,
            SecurityIdentifier machineDomainSid, Dictionary<string, string> cache,
            Dictionary<string, string> newlyResolved, Func<bool> dcReachable)
        {
            // With no credential directory, no orphan entries are produced, even when profiles
            // were listed.
            if (string.IsNullOrEmpty(credentialDir) || !Directory.Exists(credentialDir)) return;

            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The seeded set also records SIDs taken from file names, so a case-variant duplicate
            // file yields a single entry.
            foreach (var u in result) known.Add(u.Sid);

            string[] files;
            try { files = Directory.GetFiles(credentialDir, "*.cred.enc"); }
            catch (Exception ex)
            {
                logger.Warn("Failed to enumerate the credential directory. Skipping orphaned assignment detection.", ex);
                return;
            }

            foreach (var file in files)
            {
                // Extract the SID part from the file name ({SID}.cred.enc).
                var fileName = Path.GetFileName(file);
                // This length check skips a file named exactly ".cred.enc". It guarantees the SID
                // part is at least one character.
                if (fileName.Length <= ".cred.enc".Length) continue;
                var sid = fileName.Substring(0, fileName.Length - ".cred.enc".Length);
                if (string.IsNullOrEmpty(sid) || known.Contains(sid)) continue;
                known.Add(sid);

                SecurityIdentifier sidObj = null;
                // A file name that is not a valid SID leaves sidObj null. Such an entry goes to
                // the "deleted" branch below, not the offline branch.
                try { sidObj = new SecurityIdentifier(sid); } catch { /* leave empty if not a SID */ }

                // An unparseable SID is treated like a domain SID here.
                bool isDomainSid = (sidObj == null) || IsDomainSid(sidObj, machineDomainSid);

                // A domain SID cannot be judged while the DC is unreachable (offline),
                // so it is shown as an unresolved entry.
                if (sidObj != null && isDomainSid && !dcReachable())
                {
                    string nameOffline = LookupDisplayName(sid, null, cache);
                    string listNameOffline = AzureAdIdentityHelper.FormatListDisplayName(sid, nameOffline);
                    result.Add(new LocalUserInfo
                    {
                        Sid = sid,
                        UserName = listNameOffline,
                        HasFidoCredential = true,
                        IsOrphaned = true,
                        IsNameUnresolved = true,
                        IsAccountDeleted = false
                    });
                    logger.Info($"Detected an orphaned assignment file (unresolved because offline). SID={sid}");
                    continue;
                }

                string accountName = null;
                bool accountDeleted = false;

                if (sidObj != null)
                {
                    try
                    {
                        // Each orphan is translated on its own. Translate throws
                        // IdentityNotMappedException for an unknown SID, and that exception is
                        // what separates "deleted" from a transient failure.
                        accountName = (sidObj.Translate(typeof(NTAccount)) as NTAccount)?.Value;
                    }
                    catch (IdentityNotMappedException)
                    {
                        // The account does not exist.
                        accountDeleted = true;
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("Failed to resolve orphaned SID (treated as unresolved). SID=" + sid + ": " + ex.Message);
                        // Transient error (timeout/RPC etc.), leave it unresolved
                    }
                }
                else
                {
                    // Not a parseable SID
                    accountDeleted = true;
                }

                // accountName and accountDeleted are never both set. If neither is set, the lookup
                // failed for some other reason.
                if (accountName != null)
                {
                    // Account still exists (no profile on this machine). The cache is updated
                    // after enumeration via Merge.
                    string listName = AzureAdIdentityHelper.FormatListDisplayName(sid, accountName);
                    newlyResolved[sid] = listName;

                    result.Add(new LocalUserInfo
                    {
                        Sid = sid,
                        UserName = listName,
                        HasFidoCredential = true,
                        IsOrphaned = true,
                        IsNameUnresolved = false,
                        IsAccountDeleted = false
                    });
                    logger.Info($"Detected an orphaned assignment file (account exists / no profile). SID={sid}");
                }
                else if (accountDeleted)
                {
                    // There is no profile path here, so the display name comes only from the cache
                    // and may be null.
                    string display = LookupDisplayName(sid, null, cache);
                    string listDisplay = AzureAdIdentityHelper.FormatListDisplayName(sid, display);
                    result.Add(new LocalUserInfo
                    {
                        Sid = sid,
                        UserName = listDisplay,
                        HasFidoCredential = true,
                        IsOrphaned = true,
                        IsNameUnresolved = false,
                        IsAccountDeleted = true
                    });
                    logger.Info($"Detected an orphaned assignment file (deleted). SID={sid}");
                }
                else
                {
                    // Transient error, leave it unresolved
                    string display = LookupDisplayName(sid, null, cache);
                    string listDisplay = AzureAdIdentityHelper.FormatListDisplayName(sid, display);
                    result.Add(new LocalUserInfo
                    {
                        Sid = sid,
                        UserName = listDisplay,
                        HasFidoCredential = true,
                        IsOrphaned = true,
                        IsNameUnresolved = true,
                        IsAccountDeleted = false
                    });
                }
            }
        }

        /// <summary>
        /// Determines whether the SID is a domain account.
        /// </summary>
        private static bool IsDomainSid(SecurityIdentifier sid, SecurityIdentifier machineDomainSid)
        {
            if (AzureAdIdentityHelper.IsAzureAdSid(sid)) return true;
            // Well-known SIDs have no account domain and count as local. Callers exclude these
            // before this point except for Azure AD SIDs.
            if (sid.AccountDomainSid == null) return false;   // Null for well-known SIDs
            // If local enumeration failed, every account-domain SID, including local ones, is
            // classed as domain.
            if (machineDomainSid == null) return true;        // Machine domain unknown: treat any account-domain SID as a domain account
            return !sid.AccountDomainSid.Equals(machineDomainSid);
        }

        /// <summary>
        /// Display name determination: the cached name first, the profile folder name otherwise.
        /// </summary>
        private static string LookupDisplayName(string sidStr, string localPath,
                                                Dictionary<string, string> cache)
        {
            string cached;
            if (cache != null && cache.TryGetValue(sidStr, out cached)
                && !string.IsNullOrEmpty(cached))
            {
                return cached;
            }
            return ProfileLeafName(localPath);
        }

        /// <summary>
        /// Last path element of the profile folder.
        /// Returns null if it cannot be determined.
        /// </summary>
        private static string ProfileLeafName(string localPath)
        {
            if (string.IsNullOrEmpty(localPath)) return null;
            try
            {
                // Trailing separators are trimmed first. For example, "C:\Users\alice\" gives
                // "alice" instead of an empty leaf.
                var leaf = Path.GetFileName(localPath.TrimEnd('\\', '/'));
                return string.IsNullOrEmpty(leaf) ? null : leaf;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a LocalUserInfo list item, determining HasFidoCredential by whether the assignment file exists.
        /// </summary>
        private static LocalUserInfo MakeUserInfo(string sidStr, string userName,
            string credentialDir, bool isNameUnresolved, bool isOrphaned, bool isAccountDeleted)
        {
            return new LocalUserInfo
            {
                Sid              = sidStr,
                UserName         = userName,
                HasFidoCredential = credentialDir != null && File.Exists(Path.Combine(credentialDir, sidStr + ".cred.enc")),
                IsNameUnresolved = isNameUnresolved,
                IsOrphaned       = isOrphaned,
                IsAccountDeleted = isAccountDeleted
            };
        }

        /// <summary>
        /// Enumerates the enabled local user accounts of this machine (WinNT provider)
        /// and derives the machine domain SID from them.
        /// On failure the returned info is empty, which disables the local account filter.
        /// </summary>
        private static LocalAccountInfo GetEnabledLocalAccountInfo()
        {
            var info = new LocalAccountInfo();
            try
            {
                // The WinNT provider lists the accounts of the local SAM. Each child is disposed
                // inside the loop.
                using (var machine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",computer"))
                {
                    foreach (DirectoryEntry child in machine.Children)
                    {
                        try
                        {
                            if (!string.Equals(child.SchemaClassName, "User", StringComparison.OrdinalIgnoreCase)) continue;

                            object flagsValue = child.Properties["UserFlags"].Value;
                            // A missing UserFlags value counts as 0, which means enabled.
                            int userFlags = flagsValue != null ? Convert.ToInt32(flagsValue) : 0;
                            if ((userFlags & UF_ACCOUNTDISABLE) != 0) continue;

                            var sidBytes = child.Properties["objectSid"].Value as byte[];
                            if (sidBytes == null) continue;

                            var sid = new SecurityIdentifier(sidBytes, 0);
                            info.EnabledSids.Add(sid.Value);
                            // The first enabled user's account domain is taken as the machine
                            // domain. All local users share it.
                            if (info.MachineDomainSid == null)
                            {
                                info.MachineDomainSid = sid.AccountDomainSid;
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Debug("Failed to process local account entry. Skipping.: " + ex.Message);
                        }
                        finally
                        {
                            child.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to enumerate local accounts. The local account filter will be disabled.", ex);
            }
            return info;
        }

        /// <summary>
        /// Resolves the SID of the qualified name (null if not resolvable) without a domain query (offline).
        /// The ProfileList registry key is searched for a profile whose folder name matches the account name
        /// ("name", "name.domain" or "name.digits"). Without a domain part, with "." or with this machine's
        /// name as domain part, only local accounts are considered; otherwise only domain accounts.
        /// The first matching profile wins.
        /// </summary>
        public static string ResolveSidByNameOffline(string qualifiedName)
        {
            if (string.IsNullOrWhiteSpace(qualifiedName)) return null;

            var trimmed = qualifiedName.Trim();
            string domainPart = null;
            string samPart = trimmed;
            int bs = trimmed.IndexOf('\\');
            if (bs >= 0)
            {
                domainPart = trimmed.Substring(0, bs);
                samPart = trimmed.Substring(bs + 1);
            }
            if (string.IsNullOrEmpty(samPart)) return null;

            // The machine domain SID is needed to tell local accounts from domain accounts.
            SecurityIdentifier machineDomainSid = null;
            // This enumerates local accounts on every call. GetEnabledLocalAccountInfo already
            // catches its own errors, so this catch is a second guard.
            try { machineDomainSid = GetEnabledLocalAccountInfo().MachineDomainSid; }
            catch { /* proceed without the machine domain SID */ }

            string machineName = System.Environment.MachineName;
            // "." and the machine name both mean local. Any other domain part restricts the search
            // to domain or Azure AD profiles.
            bool wantLocalSide = string.IsNullOrEmpty(domainPart)
                                 || domainPart == "."
                                 || domainPart.Equals(machineName, StringComparison.OrdinalIgnoreCase);

            try
            {
                using (var plKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (plKey == null)
                    {
                        logger.Warn(
                            @"Offline SID resolution: could not open the ProfileList key (SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList)."
                        );
                        return null;
                    }

                    // Subkeys are visited in registry order and the first match is returned. If
                    // two profiles share a folder name, the earlier subkey wins.
                    foreach (var sidStr in plKey.GetSubKeyNames())
                    {
                        try
                        {
                            SecurityIdentifier sid;
                            try { sid = new SecurityIdentifier(sidStr); }
                            catch { continue; }   // Skip subkeys that aren't SIDs

                            if (sid.AccountDomainSid == null && !AzureAdIdentityHelper.IsAzureAdSid(sid)) continue;

                            bool isDomain = IsDomainSid(sid, machineDomainSid);
                            // isDomain must be the opposite of wantLocalSide for a profile to be
                            // kept.
                            if (isDomain == wantLocalSide) continue;   // Exclude profiles of the other account scope

                            string leaf;
                            using (var slKey = plKey.OpenSubKey(sidStr))
                            {
                                var localPath = slKey?.GetValue("ProfileImagePath") as string;
                                leaf = ProfileLeafName(localPath);
                            }
                            // The match is done on the folder name only; the registry gives no
                            // account name. For example, "alice.CONTOSO" or "alice.001" both match
                            // "alice".
                            if (leaf == null || !ProfileLeafMatchesSam(leaf, samPart, domainPart)) continue;

                            logger.Info(
                                $"Offline SID resolution: '{trimmed}' -> sid={sidStr} (profile='{leaf}')"
                            );
                            return sidStr;
                        }
                        catch (Exception ex)
                        {
                            logger.Debug($"Failed to process profile during offline SID resolution (skipping): {sidStr}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Offline SID resolution (ProfileList enumeration) failed.", ex);
            }
            return null;
        }

        /// <summary>
        /// Whether the profile folder name matches the account name: exactly, as "name.domain",
        /// or as "name.digits" (the suffix Windows appends on folder collisions).
        /// </summary>
        private static bool ProfileLeafMatchesSam(string leaf, string samPart, string domainPart)
        {
            if (leaf.Equals(samPart, StringComparison.OrdinalIgnoreCase)) return true;

            if (!string.IsNullOrEmpty(domainPart)
                && leaf.Equals(samPart + "." + domainPart, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The suffix must be at least one character and all digits. For example, "bob.2"
            // matches "bob", while "bob." and "bob.x1" do not.
            string prefix = samPart + ".";
            if (leaf.Length > prefix.Length && leaf.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                for (int i = prefix.Length; i < leaf.Length; i++)
                {
                    if (!char.IsDigit(leaf[i])) return false;
                }
                return true;
            }
            return false;
        }
    }
}
