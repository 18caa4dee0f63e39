using System.DirectoryServices.AccountManagement;

namespace GardeVio
{
    /// <summary>
    /// Checks a local Windows account's password with the operating system. The password is only
    /// passed on, never kept. Errors reach the caller, which shows them instead of counting a
    /// failed attempt.
    /// </summary>
    public static class AccountCredentialValidator
    {
        public static bool ValidateCredentials(string username, string password)
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            {
                return context.ValidateCredentials(username, password);
            }
        }
    }
}
