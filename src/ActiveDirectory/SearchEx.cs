/*
 * Extends Search with a per-instance search root, so user lookups and the login check run against
 * a chosen directory location instead of the default domain. The root comes from a caller-supplied
 * entry, a named entry in the activedirectory configuration section, or a path with credentials,
 * and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using PelveTra.Configuration;

namespace PelveTra.ActiveDirectory
{
    public class SearchEx : Search, IDisposable
    {
        /// <summary>
        /// Set only by the named-configuration constructor; it stays null otherwise.
        /// </summary>
        LdapSettings ldap;
        /// <summary>
        /// When null, every lookup uses the searcher's default root.
        /// </summary>
        DirectoryEntry searchRoot;

        /// <summary>
        /// The instance takes ownership of the entry: Dispose disposes it as well.
        /// </summary>
        public SearchEx(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public SearchEx(string name)
        {
            ActiveDirectorySection configSection = ConfigurationManager.GetSection("activedirectory") as ActiveDirectorySection;
            if (configSection == null)
            {
                throw new ConfigurationErrorsException("AD Ldap have not been setting in web.cofig.");
            }
            this.ldap = configSection.LdapSettings[name];
            if (this.ldap == null)
            {
                throw new KeyNotFoundException(name + " have not found in your settings.");
            }
            // The entry carries the configured path, credentials and authentication type. No bind
            // happens until the entry is first used.
            this.searchRoot = new DirectoryEntry(this.ldap.Path, this.ldap.Username, this.ldap.Password, this.ldap.AuthenticationType);
        }

        public SearchEx(string path, string username, string password)
        {
            // An empty path leaves the root null, so searches go to the default domain and the
            // credentials are ignored.
            if (string.IsNullOrEmpty(path))
            {
                this.searchRoot = null;
            }
            else
            {
                if (!path.StartsWith("LDAP://", StringComparison.InvariantCultureIgnoreCase))
                {
                    path = "LDAP://" + path;
                }
                this.searchRoot = new DirectoryEntry(path, username, password);
            }
        }

        public User ForUser(string username)
        {
            return ForUser(searchRoot, "sAMAccountName", username, AllUserProperties());
        }

        /// <summary>
        /// Validates the password and then loads the user. With a root set, the root's credentials
        /// are replaced and reading NativeObject forces a bind, which fails on a bad password. The
        /// root then keeps the user's credentials for later searches, or gets its own back after a
        /// failed login. Without a root,
        /// Methods.Authenticate checks the login instead. Returns null when the login fails.
        /// </summary>
        public User ForUser(string username,string password)
        {
            if (searchRoot != null)
            {
                string rootUsername = searchRoot.Username;
                string rootPassword = searchRoot.Password;
                searchRoot.Username = username;
                searchRoot.Password = password;
                try
                {
                    // The value read is discarded; only the bind it forces matters.
                    object o = searchRoot.NativeObject;
                }
                catch
                {
                    searchRoot.Username = rootUsername;
                    searchRoot.Password = rootPassword;
                    return null;
                }
            }
            else
            {
                if (!Methods.Authenticate(username, password)) return null;
            }
            
            // With no root, this searches the default domain. With a root, it now runs under the
            // user's credentials.
            return ForUser(searchRoot, "sAMAccountName", username, AllUserProperties());
        }

        /// <summary>
        /// Returns every non-computer user under the root, sorted by sAMAccountName, with the full
        /// default attribute list.
        /// </summary>
        public IList<User> ForAllUser()
        {
            return ForUsers(searchRoot, null, 0, AllUserProperties(), null);
        }

        #region IDisposable Members

        public void Dispose()
        {
            lock (this)
            {
                if (searchRoot != null)
                    searchRoot.Dispose();

                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
