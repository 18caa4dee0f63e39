/*
 * Builds the list of local Windows accounts for an account picker. It queries enabled users on the
 * local machine, drops built-in and service accounts, and marks each one as owner, known or
 * enabled using the entries returned by TrustedAccountsManager. The owner name is the designated
 * owner or, if there is none, the current process user. After the scan, that owner is added at the
 * front of the list if the scan did not produce it, so the list still names the owner when the
 * query throws or filters that account out.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using GardeVio.Contracts;

namespace GardeVio
{
    public class LocalAccountInfo
    {
        public string Username    { get; set; }
        public string DisplayName { get; set; }
        public bool   IsPrimary   { get; set; }   // true = the registered Windows owner
        /// <summary>
        /// True only when TrustedAccountsManager.GetAll has an entry with the same user name,
        /// compared case-insensitively; the fallback owner entry sets it to true regardless.
        /// </summary>
        public bool   IsKnown     { get; set; }
        /// <summary>
        /// Copied from the matching trusted entry, so a scanned account without such an entry gets
        /// false; the fallback owner entry defaults to true when no entry matches.
        /// </summary>
        public bool   IsEnabled   { get; set; }
    }

    public static class ManagedAccountsHelper
    {
        public static List<LocalAccountInfo> GetLocalAccounts()
        {
            var result  = new List<LocalAccountInfo>();
            try
            {
                string primaryOwner  = TrustedAccountsManager.GetDesignatedOwner()
                                       ?? Environment.UserName;
                var trustedAccounts  = TrustedAccountsManager.GetAll();

                // Using .NET framework's System.DirectoryServices.AccountManagement assembly
                using (var context = new PrincipalContext(ContextType.Machine))
                {
                    using (var filter = new UserPrincipal(context))
                    {
                        // Setting Enabled on the query-by-example principal limits the search to
                        // enabled accounts, so disabled users never appear in the result.
                        filter.Enabled = true;
                        
                        using (var searcher = new PrincipalSearcher(filter))
                        {
                            using (var results = searcher.FindAll())
                            foreach (var user in results)
                            using (user)
                            {
                                // .NET 4.x framework safety check for user principal
                                var userPrincipal = user as UserPrincipal;
                                // The search can return principals that are not UserPrincipal;
                                // those are skipped rather than cast.
                                if (userPrincipal == null) continue;
                                
                                var name = userPrincipal.SamAccountName;

                                // Skip built-in system/service accounts
                                if (name.Equals("Guest",              StringComparison.OrdinalIgnoreCase)) continue;
                                if (name.Equals("DefaultAccount",     StringComparison.OrdinalIgnoreCase)) continue;
                                if (name.Equals("WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase)) continue;
                                if (name.Equals("krbtgt",             StringComparison.OrdinalIgnoreCase)) continue;
                                if (name.StartsWith("sshd_",          StringComparison.OrdinalIgnoreCase)) continue;

                                bool isPrimary = primaryOwner != null &&
                                                 name.Equals(primaryOwner, StringComparison.OrdinalIgnoreCase);

                                // This is the first trusted entry whose Username matches
                                // case-insensitively, or null when the account has no entry.
                                var known = trustedAccounts
                                    .FirstOrDefault(a => a.Username.Equals(name, StringComparison.OrdinalIgnoreCase));

                                result.Add(new LocalAccountInfo
                                {
                                    Username    = name,
                                    DisplayName = string.IsNullOrEmpty(userPrincipal.DisplayName)
                                                  ? name : userPrincipal.DisplayName,
                                    IsPrimary   = isPrimary,
                                    IsKnown     = (known != null),
                                    IsEnabled   = (known != null) && known.IsEnabled
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Log("[ManagedAccountsHelper] GetLocalAccounts failed: " + ex.Message); }

            // Fallback: if no regular local accounts were returned and the registered
            // owner may be a Microsoft Account (or another non-filtered account type),
            // insert the current process account explicitly so the picker is not empty.
            var fallbackOwner = TrustedAccountsManager.GetDesignatedOwner()
                                ?? Environment.UserName;
            // This runs after the try block, so it also covers a scan that threw partway. Accounts
            // added before the failure are kept, and the owner is inserted in front of them at
            // index 0.
            if (fallbackOwner != null &&
                !result.Any(r => r.Username.Equals(fallbackOwner, StringComparison.OrdinalIgnoreCase)))
            {
                var known = TrustedAccountsManager.GetAll()
                    .FirstOrDefault(a => a.Username.Equals(fallbackOwner, StringComparison.OrdinalIgnoreCase));
                bool isEnabled = known != null ? known.IsEnabled : true;
                result.Insert(0, new LocalAccountInfo
                {
                    Username    = fallbackOwner,
                    DisplayName = TrustedAccountsManager.GetUserDisplayName(fallbackOwner),
                    IsPrimary   = true,
                    IsKnown     = true,
                    IsEnabled   = isEnabled
                });
            }

            return result;
        }
    }
}
