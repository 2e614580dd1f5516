// Stand-in for Windows' System.DirectoryServices: subtree searches over LDAP through Mono's
// Novell.Directory.Ldap. Search references are skipped, not followed, and no paging is asked
// for: the domain controller returns every entry in one answer.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Controls;

namespace System.DirectoryServices
{
	public enum SortDirection { Ascending, Descending }

	public class SortOption
	{
		public SortOption(string propertyName, SortDirection direction)
		{
			PropertyName = propertyName;
			Direction = direction;
		}

		public string PropertyName { get; set; }

		public SortDirection Direction { get; set; }
	}

	public class DirectorySearcher : IDisposable
	{
		StringCollection propertiesToLoad = new StringCollection();

		public DirectorySearcher()
		{
			Filter = "(objectClass=*)";
		}

		/// <summary>
		/// Without a root the search covers the defaultNamingContext, bound with the default
		/// account.
		/// </summary>
		public DirectoryEntry SearchRoot { get; set; }

		public string Filter { get; set; }

		public int PageSize { get; set; }

		public int SizeLimit { get; set; }

		/// <summary>
		/// Sent as the server-side sort control.
		/// </summary>
		public SortOption Sort { get; set; }

		public StringCollection PropertiesToLoad
		{
			get { return propertiesToLoad; }
		}

		/// <summary>
		/// Null when nothing matches.
		/// </summary>
		public SearchResult FindOne()
		{
			foreach (SearchResult result in FindAll())
				return result;
			return null;
		}

		public SearchResultCollection FindAll()
		{
			DirectoryEntry root = SearchRoot ?? new DirectoryEntry();
			string[] attributes = new string[propertiesToLoad.Count];
			propertiesToLoad.CopyTo(attributes, 0);
			LdapSearchConstraints constraints = new LdapSearchConstraints();
			constraints.MaxResults = 0;
			if (Sort != null)
				constraints.setControls(new LdapSortControl(new LdapSortKey(Sort.PropertyName, Sort.Direction == SortDirection.Descending), true));
			return new SearchResultCollection(root.Use(conn =>
			{
				List<SearchResult> found = new List<SearchResult>();
				LdapSearchResults results = conn.Search(root.DN, LdapConnection.SCOPE_SUB, Filter, attributes.Length > 0 ? attributes : null, false, constraints);
				while (results.hasMore() && (SizeLimit <= 0 || found.Count < SizeLimit))
				{
					try
					{
						LdapEntry entry = results.next();
						found.Add(new SearchResult(new DirectoryEntry(root, entry.DN), new ResultPropertyCollection(entry)));
					}
					catch (LdapReferralException)
					{
					}
					catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED)
					{
						break;
					}
				}
				return found;
			}));
		}

		public void Dispose() { }
	}

	public class SearchResult
	{
		DirectoryEntry entry;

		internal SearchResult(DirectoryEntry entry, ResultPropertyCollection properties)
		{
			this.entry = entry;
			Properties = properties;
		}

		public ResultPropertyCollection Properties { get; private set; }

		/// <summary>
		/// The entry on the same server, with the search's credentials.
		/// </summary>
		public DirectoryEntry GetDirectoryEntry()
		{
			return entry;
		}
	}

	public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
	{
		internal SearchResultCollection(List<SearchResult> results)
		{
			InnerList.AddRange(results);
		}

		public void Dispose() { }
	}
}
