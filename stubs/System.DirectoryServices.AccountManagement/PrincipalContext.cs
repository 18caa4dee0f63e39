// Stand-in for System.DirectoryServices.AccountManagement (the Windows local account store; Mono
// has no such assembly). The machine context is this Linux machine's own accounts: the login users
// of /etc/passwd (root and the UID_MIN..UID_MAX range of /etc/login.defs), and ValidateCredentials
// checks a password against the account's /etc/shadow hash through libc's crypt(3). Reading
// /etc/shadow needs root, as the runs here are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// Only the machine store exists here, so 0 is the only defined value. The real ContextType
    /// also has Domain and ApplicationDirectory, and the constructor below refuses any value other
    /// than Machine.
    /// </summary>
    public enum ContextType
    {
        Machine = 0
    }

    public class PrincipalContext : IDisposable
    {
        private const string PasswdFile = "/etc/passwd";
        private const string ShadowFile = "/etc/shadow";
        private const string LoginDefsFile = "/etc/login.defs";
        private static readonly object cryptLock = new object();

        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
                throw new ArgumentException("Only the machine context is available.", nameof(contextType));
            ContextType = contextType;
        }

        public ContextType ContextType { get; }

        /// <summary>True when the password is the account's own; an unknown or locked account gives false.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName)) return false;
            if (!ReadShadow().TryGetValue(userName, out string hash)) return false;
            if (hash.Length == 0) return string.IsNullOrEmpty(password);
            if (hash.StartsWith("!") || hash.StartsWith("*")) return false;

            lock (cryptLock)
            {
                IntPtr result = crypt(password ?? string.Empty, hash);
                if (result == IntPtr.Zero) return false;
                return string.Equals(Marshal.PtrToStringAnsi(result), hash, StringComparison.Ordinal);
            }
        }

        /// <summary>The login accounts of this machine.</summary>
        internal IEnumerable<UserPrincipal> LocalUsers()
        {
            int uidMin = LoginDef("UID_MIN", 1000), uidMax = LoginDef("UID_MAX", 60000);
            Dictionary<string, string> shadow = null;
            try { shadow = ReadShadow(); } catch (UnauthorizedAccessException) { }

            foreach (var line in File.ReadAllLines(PasswdFile))
            {
                // name:password:uid:gid:gecos:home:shell
                var f = line.Split(':');
                if (f.Length < 7 || !int.TryParse(f[2], out int uid)) continue;
                if (uid != 0 && (uid < uidMin || uid > uidMax)) continue;

                string shell = f[6];
                bool canLogIn = !shell.EndsWith("/nologin") && !shell.EndsWith("/false");
                bool locked = shadow != null && shadow.TryGetValue(f[0], out string hash) && hash.StartsWith("!");

                yield return new UserPrincipal(this)
                {
                    SamAccountName = f[0],
                    DisplayName = f[4].Split(',')[0],
                    Enabled = canLogIn && !locked
                };
            }
        }

        private static Dictionary<string, string> ReadShadow()
        {
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines(ShadowFile))
            {
                var f = line.Split(':');
                if (f.Length >= 2) hashes[f[0]] = f[1];
            }
            return hashes;
        }

        private static int LoginDef(string name, int fallback)
        {
            try
            {
                foreach (var line in File.ReadAllLines(LoginDefsFile))
                {
                    var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 2 && f[0] == name && int.TryParse(f[1], out int value)) return value;
                }
            }
            catch (IOException) { }
            return fallback;
        }

        [DllImport("libcrypt.so.1", EntryPoint = "crypt")]
        private static extern IntPtr crypt(string key, string setting);

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        protected Principal(PrincipalContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public PrincipalContext Context { get; }
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        /// <summary>Whether the account can sign in (a login shell, no locked password).</summary>
        public bool? Enabled { get; set; }
    }

    /// <summary>Finds the principals that match a query-by-example filter.</summary>
    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter ?? throw new ArgumentNullException(nameof(queryFilter));
        }

        /// <summary>
        /// Only SamAccountName and Enabled are used as filters, and every other property of the
        /// example is ignored. A name matches only in full and without regard to case. The real
        /// query-by-example also filters on other properties and accepts * wildcards, but here a
        /// pattern such as "adm*" matches no account.
        /// </summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            var filter = queryFilter as UserPrincipal;
            var found = queryFilter.Context.LocalUsers().Where(u =>
                (queryFilter.SamAccountName == null || string.Equals(u.SamAccountName, queryFilter.SamAccountName, StringComparison.OrdinalIgnoreCase)) &&
                (filter?.Enabled == null || u.Enabled == filter.Enabled));
            return new PrincipalSearchResult<Principal>(found.Cast<Principal>().ToList());
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal PrincipalSearchResult(List<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }
}
