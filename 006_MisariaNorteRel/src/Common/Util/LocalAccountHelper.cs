using Misaria.Norterel.Standalone.Common.ActiveDirectory;
using System;
using System.DirectoryServices.ActiveDirectory;

namespace Misaria.NorteRel.Common.Util
{
    /// <summary>
    /// ローカルアカウント操作クラス.
    /// </summary>
    public static class LocalAccountHelper
    {
        /// <summary>
        /// ログオン場所取得処理.
        /// </summary>
        /// <param name="userName">ユーザー名.</param>
        /// <returns>ログオン場所.</returns>
        public static string GetLogOnPlace(string userName)
        {
            string logonPlace = "";
            // A separator at index 0 does not count, so "\bob" and "@bob" fall through to the
            // bare-name branch; null makes both flags false.
            bool isDomainUser = userName != null && userName.IndexOf(@"\") > 0;
            bool isInternetUser = userName != null && userName.IndexOf("@") > 0;

            string computerDomainName = "";
            try
            {
                // If the lookup throws, computerDomainName stays empty and the machine is treated
                // as not joined.
                computerDomainName = ActiveDirectoryUtils.ComputerDomainName;
            }
            catch
            {
                // DC上では、ここは起きない想定。
            }

            // The backslash form wins over the @ form: "DOM\bob@x" gives "DOM".
            if (isDomainUser)
            {
                // ドメインアカウントの場合
                logonPlace = userName.Split('\\')[0];
                if (".".Equals(logonPlace))
                {
                    // 「.¥」はローカルドメイン
                    logonPlace = System.Environment.MachineName;
                }
            }
            else if (isInternetUser)
            {
                // ドメインアカウントの場合
                try
                {
                    logonPlace = userName.Split('@')[1];
                }
                catch
                {
                    // DC上では、ログオン場所はドメインとなる。
                }
            }
            else
            {
                // For a bare name on a joined machine, only "administrator" in any case maps to
                // the machine name; all other names, including null, get the domain name.
                if (!string.IsNullOrEmpty(computerDomainName))
                {
                    // 参加時
                    if (userName != null && userName.ToLower() == "administrator")
                    {
                        // ローカルAdministratorのログオン場所はコンピューター名
                        logonPlace = System.Environment.MachineName;
                    }
                    else
                    {
                        // ドメインアカウントの場合
                        logonPlace = computerDomainName;
                    }
                }
                else
                {
                    // 非参加時
                    // ローカルアカウントの場合
                    logonPlace = System.Environment.MachineName;
                }
            }

            return logonPlace;
        }

        /// <summary>
        /// アカウントの完全名（ドメイン\ユーザー名の形式）を取得します.
        /// </summary>
        /// <param name="userName">ユーザー名.</param>
        /// <returns>ユーザー名表示名.</returns>
        public static string GetAccountFullName(string userName)
        {
            string logonFullName = null;
            bool isDomainUser = userName != null && userName.IndexOf(@"\") > 0;
            bool isInternetUser = userName != null && userName.IndexOf("@") > 0;
            // userName must not be null, because Split runs before any null check.
            var splits = userName.Split('\\');
            string name = userName;

            // Only the part after the first backslash is kept: "A\b\c" gives "b".
            if (isDomainUser)
            {
                // ドメインアカウントの場合
                name = splits[1];
            }
            else if (isInternetUser)
            {
                // ドメインアカウントの場合、인터넷아이디는 그대로사용
                return name;
            }

            Domain computerDomain = null;
            string computerDomainName = "";
            try
            {
                // The using block disposes the Domain, but computerDomain keeps the reference, so
                // the non-null test below still marks a joined machine; on exception it stays
                // null.
                using (computerDomain = Domain.GetComputerDomain())
                {
                    computerDomainName = computerDomain.Name;
                }
            }
            catch
            {
                // DC上では、ここは起きない想定。
            }

            if (isDomainUser)
            {
                // ドメインアカウントの場合
                logonFullName = splits[0];
                if (".".Equals(logonFullName))
                {
                    // 「.¥」はローカルドメイン
                    logonFullName = System.Environment.MachineName;
                }
            }
            else if (computerDomain != null)
            {
                // 参加時
                // ドメインアカウントの場合
                logonFullName = computerDomainName;
            }
            else
            {
                // 非参加時
                // ローカルアカウントの場合
                logonFullName = System.Environment.MachineName;
            }

            // 셋팅.
            name = logonFullName + "\\" + name;

            // For example, bare "bob" on non-joined machine "PC1" gives "PC1\bob", and ".\bob"
            // gives the same.
            return name;
        }

        /// <summary>
        /// アカウントの表示名を取得します.
        /// </summary>
        /// <param name="userName">ユーザー名.</param>
        /// <returns>ユーザー名表示名.</returns>
        public static string GetAccountDisplayName(string userName)
        {
            string logonFullName = null;
            bool isDomainUser = userName != null && userName.IndexOf(@"\") > 0;
            bool isInternetUser = userName != null && userName.IndexOf("@") > 0;
            // Same null precondition and splitting as GetAccountFullName; only the final prefix
            // rule differs.
            var splits = userName.Split('\\');
            string name = userName;

            if (isDomainUser)
            {
                // ドメインアカウントの場合
                name = splits[1];
            }
            else if (isInternetUser)
            {
                // ドメインアカウントの場合、인터넷아이디는 그대로사용
                return name;
            }

            Domain computerDomain = null;
            string computerDomainName = "";
            try
            {
                using (computerDomain = Domain.GetComputerDomain())
                {
                    computerDomainName = computerDomain.Name;
                }
            }
            catch
            {
                // DC上では、ここは起きない想定。
            }

            if (isDomainUser)
            {
                // ドメインアカウントの場合
                logonFullName = splits[0];
                if (".".Equals(logonFullName))
                {
                    // 「.¥」はローカルドメイン
                    logonFullName = System.Environment.MachineName;
                }
            }
            else if (computerDomain != null)
            {
                // 参加時
                // ドメインアカウントの場合
                logonFullName = computerDomainName;
            }
            else
            {
                // 非参加時
                // ローカルアカウントの場合
                logonFullName = System.Environment.MachineName;
            }

            // 셋팅.
            if (computerDomain != null || !logonFullName.Equals(System.Environment.MachineName, System.StringComparison.CurrentCultureIgnoreCase))
            {
                // The prefix is added when the machine is joined or the place differs from the
                // machine name, ignoring case. Off a domain, "bob" and ".\bob" stay "bob", while
                // "OTHER\bob" stays "OTHER\bob".
                name = logonFullName + "\\" + name;
            }

            return name;
        }
    }
}
