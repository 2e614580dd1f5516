/*
 * Runs DirectorySearcher queries against Active Directory and turns the matches into User or Group
 * objects, a raw DirectoryEntry, a bool or a group's cn. Each public method creates and disposes
 * its own searcher, so calls share no state beyond the fixed property lists and the page size.
 * Overloads funnel into a few worker methods: single-user lookups end in the four-argument
 * ForUser, multi-user lookups in the five-argument ForUsers, and group lookups in the
 * three-argument ForGroup or ForGroups. Each value placed into a filter built here is escaped
 * first by EscapeFilterValue. Without a search root, the searcher uses its default root, which is
 * the current domain.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace PelveTra.ActiveDirectory
{
    public class Search
    {
        /// <summary>
        /// A nonzero PageSize makes DirectorySearcher use paged results, so FindAll returns matches
        /// beyond the server's per-query limit, fetching 2000 entries per page.
        /// </summary>
        private const int DefaultPageSize = 2000;

        /// <summary>
        /// Builds a new list on each call, so callers can add to or change the returned list
        /// without affecting other searches. This is the default attribute set for user lookups,
        /// and the worker methods add their required attributes to whatever list they receive.
        /// </summary>
        protected static List<string> AllUserProperties()
        {
            List<string> retVal = new List<string>();

            retVal.Add("userAccountControl");
            retVal.Add("assistant");
            retVal.Add("mobile");
            retVal.Add("whenChanged");
            retVal.Add("l");
            retVal.Add("cn");
            retVal.Add("company");
            retVal.Add("whenCreated");
            retVal.Add("department");
            retVal.Add("description");
            retVal.Add("distinguishedName");
            retVal.Add("mail");
            retVal.Add("employeeId");
            retVal.Add("facsimileTelephoneNumber");
            retVal.Add("givenName");
            retVal.Add("displayName");
            retVal.Add("homeDirectory");
            retVal.Add("homeDrive");
            retVal.Add("homePhone");
            retVal.Add("sn");
            retVal.Add("logonCount");
            retVal.Add("memberOf");
            retVal.Add("primaryGroupID");
            retVal.Add("initials");
            retVal.Add("info");
            retVal.Add("objectSid");
            retVal.Add("objectGuid");
            retVal.Add("physicalDeliveryOfficeName");
            retVal.Add("pwdLastSet");
            retVal.Add("accountExpires");
            retVal.Add("postOfficeBox");
            retVal.Add("profilePath");
            retVal.Add("sAMAccountName");
            retVal.Add("scriptPath");
            retVal.Add("st");
            retVal.Add("streetAddress");
            retVal.Add("userPrincipalName");
            retVal.Add("postalCode");

            return retVal;
        }

        /// <summary>
        /// Default attribute set for group lookups. It requests both member and memberOf, so each
        /// group comes back with both directions of membership. A new list is built on each call.
        /// </summary>
        private static List<string> AllGroupProperties()
        {
            List<string> retVal = new List<string>();

            retVal.Add("whenChanged");
            retVal.Add("cn");
            retVal.Add("whenCreated");
            retVal.Add("distinguishedName");
            retVal.Add("member");
            retVal.Add("memberOf");
            retVal.Add("primaryGroupID");
            retVal.Add("objectGuid");
            retVal.Add("objectSid");
            retVal.Add("sAMAccountName");

            return retVal;
        }

        /// <summary>
        /// Writes each character that has special meaning in an LDAP filter value as a backslash
        /// plus two hex digits, so a*b(c) becomes a\2ab\28c\29. The backslash must be replaced
        /// first: if * went first, its \2a would then become \5c2a. Null is returned unchanged, and
        /// string.Format or concatenation then writes it as an empty value, giving a filter such as
        /// (cn=).
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null)
                return null;

            return value.Replace("\\", "\\5c")
                        .Replace("*", "\\2a")
                        .Replace("(", "\\28")
                        .Replace(")", "\\29")
                        .Replace("\0", "\\00");
        }

        /// <summary>
        /// Returns true when any object of any class matches Key=Value under the default root. For
        /// example, Key sAMAccountName with Value a*b gives (sAMAccountName=a\2ab), so the asterisk
        /// is matched literally rather than as a wildcard.
        /// </summary>
        public static bool Exists(string Key, string Value)
        {
            // The bare catch rethrows the original exception unchanged, so DirectoryServices
            // errors such as COMException reach the caller with their stack intact.
            try
            {
                SearchResult entry = null;

                using (DirectorySearcher searcher = new DirectorySearcher())
                {
                    searcher.Filter = string.Format("({0}={1})", Key, EscapeFilterValue(Value));
                    searcher.PageSize = DefaultPageSize;
                    entry = searcher.FindOne();
                }

                return (entry != null);
            }
            catch { throw; }
        }

        /// <summary>
        /// Returns null when nothing matches.
        /// </summary>
        public static DirectoryEntry ForDirectoryEntry(string Key, string Value)
        {
            try
            {
                SearchResult entry = null;

                using (DirectorySearcher searcher = new DirectorySearcher())
                {
                    searcher.Filter = string.Format("({0}={1})", Key, EscapeFilterValue(Value));
                    searcher.PageSize = DefaultPageSize;
                    entry = searcher.FindOne();
                }

                // GetDirectoryEntry creates a new DirectoryEntry bound to the matched object. The
                // caller owns that entry and should dispose it.
                return entry == null ? null : entry.GetDirectoryEntry();
            }
            catch { throw; }
        }

        /// <summary>
        /// Looks a user up by logon name (sAMAccountName), using the full default attribute list
        /// and the default root.
        /// </summary>
        public static User ForUser
            (string Value)
        {
            return ForUser("sAMAccountName", Value, AllUserProperties());
        }

        public static User ForUser
            (string Key, string Value)
        {
            return ForUser(Key, Value, AllUserProperties());
        }

        /// <summary>
        /// The four-argument overload enumerates the list directly, so it needs a non-null list. A
        /// null list is replaced with the default list here, and the null entry leaves the default
        /// root in place.
        /// </summary>
        public static User ForUser
            (string Key, string Value, List<string> PropertiesToLoad)
        {
            return ForUser(null, Key, Value, PropertiesToLoad ?? AllUserProperties());
        }

        /// <summary>
        /// Worker for single-user lookups. A null entry leaves the searcher at its default root;
        /// otherwise the search covers the subtree under entry. Returns the first match wrapped in
        /// a User, or null when nothing matches.
        /// </summary>
        public static User ForUser
            (DirectoryEntry entry, string Key, string Value, List<string> PropertiesToLoad)
        {
            SearchResult searchresult = null;
            User retVal = null;

            try
            {
                using (DirectorySearcher searcher = new DirectorySearcher())
                {
                    if (entry != null)
                    {
                        searcher.SearchRoot = entry;
                    }

                    // Computer accounts also carry objectClass user in Active Directory, so they
                    // are excluded explicitly. For example, Key mail with Value x*y gives
                    // (&(&(objectClass=user)(!(objectClass=computer)))(mail=x\2ay)).
                    searcher.Filter = "(&(&(objectClass=user)(!(objectClass=computer)))" + "(" + Key + "=" + EscapeFilterValue(Value)
                                      + "))";
                    searcher.PageSize = DefaultPageSize;
                    foreach (string Property in PropertiesToLoad)
                        searcher.PropertiesToLoad.Add(Property);

                    // These seven attributes are requested even when the caller's list leaves them
                    // out. Each Contains check keeps a name from being added twice when the caller
                    // already listed it.
                    if (!searcher.PropertiesToLoad.Contains("userAccountControl"))
                        searcher.PropertiesToLoad.Add("userAccountControl");

                    if (!searcher.PropertiesToLoad.Contains("cn"))
                        searcher.PropertiesToLoad.Add("cn");

                    if (!searcher.PropertiesToLoad.Contains("distinguishedName"))
                        searcher.PropertiesToLoad.Add("distinguishedName");

                    if (!searcher.PropertiesToLoad.Contains("objectGuid"))
                        searcher.PropertiesToLoad.Add("objectGuid");

                    if (!searcher.PropertiesToLoad.Contains("objectSid"))
                        searcher.PropertiesToLoad.Add("objectSid");

                    if (!searcher.PropertiesToLoad.Contains("pwdLastSet"))
                        searcher.PropertiesToLoad.Add("pwdLastSet");

                    if (!searcher.PropertiesToLoad.Contains("sAMAccountName"))
                        searcher.PropertiesToLoad.Add("sAMAccountName");

                    // FindOne returns only the first match. When several users share the value,
                    // this code does not decide which one comes back.
                    searchresult = searcher.FindOne();
                }

                if (searchresult != null)
                {
                    retVal = new User(searchresult.Properties);
                }
            }
            catch { throw; }

            return retVal;
        }
        
        public static List<User> ForUsers
            (string Key, string Value)
        {
            return ForUsers(Key, Value, AllUserProperties());
        }
        
        /// <summary>
        /// Matches every user with Key=Value, not just the first. The null root, zero SizeLimit and
        /// null sort pass through to the worker's defaults, so all matches come back ordered by
        /// sAMAccountName ascending.
        /// </summary>
        public static List<User> ForUsers
            (string Key, string Value, List<string> PropertiesToLoad)
        {
            string Filter = string.Format("(&(&(objectClass=user)(!(objectClass=computer)))({0}={1}))", Key, EscapeFilterValue(Value));
            return ForUsers(null,Filter,0,PropertiesToLoad,null);
        }

        /// <summary>
        /// Worker for multi-user searches. Filter is used as a complete LDAP filter rather than a
        /// value, so it is not escaped here, and callers must escape any values inside it
        /// themselves. Null or empty arguments are replaced with defaults before the searcher is
        /// configured.
        /// </summary>
        public static List<User> ForUsers
            (DirectoryEntry SearchRoot, string Filter, int SizeLimit, List<string> PropertiesToLoad, SortOption Sort)
        {
            SearchResultCollection searchresult = null;
            List<User> retVal = new List<User>();

            try
            {
                if (string.IsNullOrEmpty(Filter))
                {
                    // An empty filter selects every non-computer user under the root.
                    Filter = "(&(objectClass=user)(!(objectClass=computer)))";
                }
                if (PropertiesToLoad == null)
                {
                    PropertiesToLoad = AllUserProperties();
                }
                if (Sort == null)
                {
                    // Without an explicit sort, the server returns the results ordered by
                    // sAMAccountName ascending.
                    Sort = new SortOption("sAMAccountName", SortDirection.Ascending);
                }

                using (DirectorySearcher searcher = new DirectorySearcher())
                {
                    searcher.Filter = Filter;
                    searcher.Sort = Sort;
                    searcher.PageSize = DefaultPageSize;

                    if (SearchRoot != null)
                    {
                        searcher.SearchRoot = SearchRoot;
                    }
                    // A limit of zero or below leaves SizeLimit at its default of zero, which
                    // means only the server's own limit applies.
                    if (SizeLimit > 0)
                    {
                        searcher.SizeLimit = SizeLimit;
                    }

                    foreach (string Property in PropertiesToLoad)
                        searcher.PropertiesToLoad.Add(Property);

                    // These are the same seven required attributes the single-user worker adds.
                    if (!searcher.PropertiesToLoad.Contains("userAccountControl"))
                        searcher.PropertiesToLoad.Add("userAccountControl");

                    if (!searcher.PropertiesToLoad.Contains("cn"))
                        searcher.PropertiesToLoad.Add("cn");

                    if (!searcher.PropertiesToLoad.Contains("distinguishedName"))
                        searcher.PropertiesToLoad.Add("distinguishedName");

                    if (!searcher.PropertiesToLoad.Contains("objectGuid"))
                        searcher.PropertiesToLoad.Add("objectGuid");

                    if (!searcher.PropertiesToLoad.Contains("objectSid"))
                        searcher.PropertiesToLoad.Add("objectSid");

                    if (!searcher.PropertiesToLoad.Contains("pwdLastSet"))
                        searcher.PropertiesToLoad.Add("pwdLastSet");

                    if (!searcher.PropertiesToLoad.Contains("sAMAccountName"))
                        searcher.PropertiesToLoad.Add("sAMAccountName");

                    // FindAll starts the query, but results are read page by page while the
                    // collection is enumerated. That enumeration happens after the searcher is
                    // disposed, and the collection is disposed after it.
                    searchresult = searcher.FindAll();
                }

                using (searchresult)
                {
                    foreach (SearchResult result in searchresult)
                    {
                        // Adds one User per result, in the order the server sorted them.
                        retVal.Add(new User(result.Properties));
                    }
                }
            }
            catch { throw; }

            return retVal;
        }

        public static Group ForGroup
            (string Key, string Value)
        {
            return ForGroup(Key, Value, AllGroupProperties());
        }

        /// <summary>
        /// Follows the same pattern as the single-user worker, but for objects of class group,
        /// always searched from the default root. PropertiesToLoad must not be null, because it is
        /// enumerated directly. Five identifying attributes are always added.
        /// </summary>
        public static Group ForGroup
            (string Key, string Value, List<string> PropertiesToLoad)
        {
            SearchResult searchresult = null;
            Group retVal = null;

            try
            {
                using (DirectorySearcher searcher = new DirectorySearcher())
                {
                    // For example, Key cn with Value Sales (EU) gives
                    // (&(objectClass=group)(cn=Sales \28EU\29)).
                    searcher.Filter = "(&(objectClass=group)" + "(" + Key + "=" + EscapeFilterValue(Value) + "))";
                    searcher.PageSize = DefaultPageSize;
                    foreach (string Property in PropertiesToLoad)
                        searcher.PropertiesToLoad.Add(Property);

                    if (!searcher.PropertiesToLoad.Contains("cn"))
                        searcher.PropertiesToLoad.Add("cn");

                    if (!searcher.PropertiesToLoad.Contains("distinguishedName"))
                        searcher.PropertiesToLoad.Add("distinguishedName");

                    if (!searcher.PropertiesToLoad.Contains("objectGuid"))
                        searcher.PropertiesToLoad.Add("objectGuid");

                    if (!searcher.PropertiesToLoad.Contains("objectSid"))
                        searcher.PropertiesToLoad.Add("objectSid");

                    if (!searcher.PropertiesToLoad.Contains("sAMAccountName"))
                        searcher.PropertiesToLoad.Add("sAMAccountName");

                    searchresult = searcher.FindOne();
                }

                if (searchresult != null)
                {
                    retVal = new Group(searchresult.Properties);
                }
            }
            catch { throw; }

            return retVal;
        }

        public static List<Group> ForGroups
            (string Key, string Value)
        {
            return ForGroups(Key, Value, AllGroupProperties());
        }

        /// <summary>
        /// Returns every group matching Key=Value, unsorted and with no size limit; PageSize lets
        /// large result sets arrive over several pages.
        /// </summary>
        public static List<Group> ForGroups
            (string Key, string Value, List<string> PropertiesToLoad)
        {
            SearchResultCollection searchresult = null;
            List<Group> retVal = new List<Group>();

            try
            {
                using (DirectorySearcher searcher = new DirectorySearcher())
                {
                    searcher.Filter = "(&(objectClass=group)" + "(" + Key + "=" + EscapeFilterValue(Value) + "))";
                    searcher.PageSize = DefaultPageSize;
                    foreach (string Property in PropertiesToLoad)
                        searcher.PropertiesToLoad.Add(Property);

                    if (!searcher.PropertiesToLoad.Contains("cn"))
                        searcher.PropertiesToLoad.Add("cn");

                    if (!searcher.PropertiesToLoad.Contains("distinguishedName"))
                        searcher.PropertiesToLoad.Add("distinguishedName");

                    if (!searcher.PropertiesToLoad.Contains("objectGuid"))
                        searcher.PropertiesToLoad.Add("objectGuid");

                    if (!searcher.PropertiesToLoad.Contains("objectSid"))
                        searcher.PropertiesToLoad.Add("objectSid");

                    if (!searcher.PropertiesToLoad.Contains("sAMAccountName"))
                        searcher.PropertiesToLoad.Add("sAMAccountName");

                    // As in ForUsers, the pages are read while the collection is enumerated below,
                    // after the searcher is disposed.
                    searchresult = searcher.FindAll();
                }

                using (searchresult)
                {
                    foreach (SearchResult result in searchresult)
                    {
                        retVal.Add(new Group(result.Properties));
                    }
                }
            }
            catch { throw; }

            return retVal;
        }

        /// <summary>
        /// Resolves a group's cn from either a SID string or a distinguished name, and returns null
        /// when no group matches. The argument must not be null, because StartsWith is called on
        /// it.
        /// </summary>
        public static string ForGroupName(string ObjectSIDString)
        {
            try
            {
                SearchResult searchresult = null;

                using (DirectorySearcher searcher = new DirectorySearcher())
                {
                    // A value starting with S- is searched as objectSid; anything else is searched
                    // as a distinguished name, such as CN=Sales,OU=Groups,DC=corp. This StartsWith
                    // is case-sensitive, so a lowercase s- prefix takes the distinguished-name
                    // branch.
                    if (ObjectSIDString.StartsWith("S-"))
                        searcher.Filter = "(&(objectClass=group)" + "(" + "objectSid" + "=" + EscapeFilterValue(ObjectSIDString) + "))";
                    else
                        searcher.Filter = "(&(objectClass=group)" + "(" + "distinguishedName" + "=" + EscapeFilterValue(ObjectSIDString) + "))";
                
                    searcher.PageSize = DefaultPageSize;
                    if (!searcher.PropertiesToLoad.Contains("cn"))
                        searcher.PropertiesToLoad.Add("cn");
                    searchresult = searcher.FindOne();
                }

                if (searchresult != null)
                {
                    // Only the first cn value is returned, converted to text by Convert.ToString.
                    return Convert.ToString(searchresult.Properties["cn"][0]);
                }
            }
            catch { throw; }
            return null;
        }
    }
}
