/*
 * Wraps one directory group as an in-memory bag of attribute values keyed by LDAP attribute name,
 * filled by a constructor from a search result, a property collection or an entry. Population
 * copies the single-valued attributes and derives GUID and SID strings from them. It then pages
 * through member and memberOf, using the SID string to find the entry again. Callers queue
 * membership changes with AddMember and RemoveMember, which only edit MemberActions; SaveChanges
 * replays them on the live entry, commits, then reconciles the queue. The loaded-key list records
 * which attributes were read or set, and SaveChanges writes sAMAccountName and cn back only when
 * they are in it.
 */
namespace PelveTra.ActiveDirectory
{
	using System;
	using System.Collections.Generic;
	using System.DirectoryServices;

	public class Group
	{
		#region Private Members
		/// <summary>
		/// Backing store for every mapped property; the typed properties are views over this
		/// dictionary through the indexer.
		/// </summary>
		private Dictionary<string, object> _Values = new Dictionary<string, object>();
		/// <summary>
		/// Keys that have been assigned through the indexer at least once, whether from the
		/// directory or by a caller; SaveChanges checks it before writing a name attribute back.
		/// </summary>
		private List<string> _PropertiesLoaded = new List<string>();
		/// <summary>
		/// Number of values the paging loops in GetRangedValues treat as a full page; a page
		/// returning exactly this many triggers another request.
		/// </summary>
		private const int RangedPageSize = 1500; 
		#endregion

		#region Constructor
		/// <summary>
		/// Leaves the value bag empty, so MemberActions is null until something assigns it.
		/// </summary>
		protected Group() { }

		public Group(ResultPropertyCollection Collection)
		{
			PopulateFields(Collection);
		}
		public Group(PropertyCollection Collection)
		{
			PopulateFields(Collection);
		}
		public Group(DirectoryEntry UserDirectoryEntry)
		{
			PopulateFields(UserDirectoryEntry.Properties);
		}
		#endregion
		#region Public

		#region Properties
		/// <summary>
		/// Reads return null for a missing key instead of throwing; writes insert or overwrite and
		/// mark the key loaded, so even a null assignment counts as loaded.
		/// </summary>
		public object this[string Key]
		{
			get
			{
				if (_Values.ContainsKey(Key))
					return _Values[Key];
				else
					return null;
			}
			set
			{
				if (_Values.ContainsKey(Key))
					_Values[Key] = value;
				else
					_Values.Add(Key, value);
				SetPropertyLoaded(Key);
			}
		}
		#endregion

		#region Mapped
        public DateTime Changed
        {
            get
            {
                // The stored value is a boxed DateTime set by PopulateFields; an absent key yields
                // DateTime.MinValue rather than null.
                DateTime? Value = (DateTime?)this["whenChanged"];
                if (Value == null)
                    return DateTime.MinValue;
                else
                    return Value.GetValueOrDefault();
            }
            private set
            {
                this["whenChanged"] = value;
            }
        }
        public string CommonName
        {
            get
            {
                return this["cn"] as string;
            }
            set
            {
                this["cn"] = value;
            }
        }

        public DateTime Created
        {
            get
            {
                DateTime? Value = (DateTime?)this["whenCreated"];
                if (Value == null)
                    return DateTime.MinValue;
                else
                    return Value.GetValueOrDefault();
            }
            private set
            {
                this["whenCreated"] = value;
            }
        }

        public string DistinguishedName
        {
            get
            {
                return this["distinguishedName"] as string;
            }
            private set
            {
                this["distinguishedName"] = value;
            }
        }

        public List<string> MemberOf
        {
            get
            {
                // Returns a fresh empty list when memberOf was never populated, and adding to that
                // list stores nothing.
                return this["memberOf"] as List<string> ?? new List<string>();
            }
			private set
			{
				this["memberOf"] = value;
			}
        }

		public List<string> Members
		{
			get
			{
				// Copies the keys rather than returning the live map, so the list is in sorted DN
				// order and also holds entries whose pending action is Remove.
				List<string> members = new List<string>();
				foreach (string key in MemberActions.Keys)
				{
					members.Add(key);
				}
				return members;
			}
		}

        /// <summary>
        /// Member distinguished name mapped to its pending change; None means present in the
        /// directory with nothing queued.
        /// </summary>
        public SortedDictionary<string, MemberAction> MemberActions
        {
            get
            {
                return this["MemberActions"] as SortedDictionary<string, MemberAction>;
            }
            private set
            {
                this["MemberActions"] = value;
            }
        }

        public byte[] ObjectGUID
        {
            get
            {
                return this["objectGuid"] as byte[];
            }
            private set
            {
                this["objectGuid"] = value;
            }
        }

        public string ObjectGUIDString
        {
            get
            {
                return this["objectGuidString"] as string;
            }
            private set
            {
                this["objectGuidString"] = value;
            }
        }

        public byte[] ObjectSID
        {
            get
            {
                return this["objectSid"] as byte[];
            }
            private set
            {
                this["objectSid"] = value;
            }
        }

        public string ObjectSIDString
        {
            get
            {
                return this["objectSidString"] as string;
            }
            private set
            {
                this["objectSidString"] = value;
            }
        }

        public string SAMAccountName
        {
            get
            {
                return this["sAMAccountName"] as string;
            }
            set
            {
                this["sAMAccountName"] = value;
            }
        }
		#endregion
		#endregion

		#region Public Methods
		public bool IsPropertyLoaded(string Key)
		{
			return _PropertiesLoaded.Contains(Key);
		}

		public bool AddMember(string DistinguishedName)
		{
			// A DN already in the map, whatever its action, is left unchanged and false is
			// returned.
			if (MemberActions.ContainsKey(DistinguishedName) == false)
			{
				MemberActions.Add(DistinguishedName, MemberAction.Add);
				return true;
			}
			else
				return false;
		}

		public bool RemoveMember(string DistinguishedName)
		{
			// Only a DN already tracked can be queued for removal; it stays in the map until
			// SaveChanges commits it.
			if (MemberActions.ContainsKey(DistinguishedName) == true)
			{
				MemberActions[DistinguishedName] = MemberAction.Remove;
				return true;
			}
			else
				return false;
		}

		public void SaveChanges()
		{
			// Keys are gathered here and the map is updated only after the loop, since changing a
			// SortedDictionary while enumerating its keys would throw.
			List<string> AddKeys = new List<string>();
			List<string> RemoveKeys = new List<string>();
			try
			{
				// The entry is looked up afresh by SID string, so ObjectSIDString must have been
				// populated.
				using (DirectoryEntry groupEntry = Search.ForDirectoryEntry("objectSid", this.ObjectSIDString))
				{
					// Written only when the local value was loaded or set and differs from the
					// directory's value.
					if ((!object.Equals(this.SAMAccountName, groupEntry.Properties["sAMAccountName"].Value)) && (_PropertiesLoaded.Contains("sAMAccountName")))
					{
						groupEntry.Properties["sAMAccountName"].Value = this.SAMAccountName;
					}
					foreach (string key in this.MemberActions.Keys)
					{
						if (MemberActions[key] == MemberAction.Add)
						{
							// Members are passed as LDAP paths built from their distinguished
							// names, in which a '/' is escaped as "\/".
							groupEntry.Invoke("Add", "LDAP://" + key.Replace("/", "\\/"));
							AddKeys.Add(key);
						}
						else if (MemberActions[key] == MemberAction.Remove)
						{
							groupEntry.Invoke("Remove", "LDAP://" + key.Replace("/", "\\/"));
							RemoveKeys.Add(key);
						}
					}
					// One commit covers the name change and all queued adds and removes; the queue
					// is reconciled only after this returns, so an exception here leaves every
					// pending action in the map.
					groupEntry.CommitChanges();
					foreach (string key in AddKeys)
					{
						// Added members become ordinary tracked members.
						this.MemberActions[key] = MemberAction.None;
					}
					foreach (string key in RemoveKeys)
					{
						// Removed members leave the map entirely.
						this.MemberActions.Remove(key);
					}
					// The rename happens after the membership commit and is committed separately;
					// the new relative name is always built with a CN= prefix.
					if ((_PropertiesLoaded.Contains("cn")) && (!object.Equals(groupEntry.Properties["cn"].Value, this.CommonName)))
					{
						groupEntry.Rename("CN=" + this.CommonName);
						groupEntry.CommitChanges();
					}
				}
			}
			catch (Exception exc)
			{
				// Any failure, including the lookup or either commit, surfaces as a generic
				// exception with the original as InnerException.
				throw new Exception("Save Error.", exc);
			}
		}
		#endregion

		#region private methods
		private void SetPropertyLoaded(string Key)
		{
			if (!_PropertiesLoaded.Contains(Key))
				_PropertiesLoaded.Add(Key);
		}

		/// <summary>
		/// Rebuilds MemberActions and MemberOf from scratch by reading both multi-valued attributes
		/// in ranged pages, each request asking for values from rangeBase onward. For 3200 members,
		/// page 0 starts at 0 and returns 1500, page 1 starts at 1500 and returns 1500, and page 2
		/// starts at 3000 and returns 200. That short page stops the loop.
		/// </summary>
		private void GetRangedValues()
		{
			this.MemberActions = new SortedDictionary<string, MemberAction>();
			this.MemberOf = new List<string>();

			int currentRange = RangedPageSize;
			int currentPage = 0;
			int rangeBase = 0;
			int resultCount = 0;
			using (DirectoryEntry groupEntry = Search.ForDirectoryEntry("objectSid", this.ObjectSIDString))
			{
				currentPage = 0;
				do {
					// Reset on each pass so a page with no values ends the loop.
					resultCount = 0;
					rangeBase = currentPage * currentRange;
					groupEntry.RefreshCache(new string[] { 
						string.Format("member;range={0}-*", rangeBase)
					});
					if (groupEntry.Properties["member"] != null)
					{
						resultCount = groupEntry.Properties["member"].Count;
						foreach (string member in groupEntry.Properties["member"])
						{
							// Every member starts with action None; Add throws if the same DN
							// appears twice across pages.
							this.MemberActions.Add(member, MemberAction.None);
						}
					}
					currentPage++;
				}
				while (resultCount == currentRange);
				// The page counter is reset so memberOf paging starts again at index zero.
				currentPage = 0; 
				do {
					resultCount = 0;
					rangeBase = currentPage * currentRange;
					groupEntry.RefreshCache(new string[] { 
						string.Format("memberOf;range={0}-*", rangeBase)
					});
					if (groupEntry.Properties["memberOf"] != null)
					{
						resultCount = groupEntry.Properties["memberOf"].Count;
						foreach (string memberOf in groupEntry.Properties["memberOf"])
						{
							this.MemberOf.Add(memberOf);
						}
					}
					currentPage++;
				}
				while (resultCount == currentRange);
			}
			// Members come out sorted through the dictionary; memberOf is sorted explicitly here.
			this.MemberOf.Sort();
		}
		#endregion
		#region Populate Methods

		/// <summary>
		/// Copies the first value of each attribute present, converting timestamps to local time
		/// and deriving the GUID and SID strings from their byte forms.
		/// </summary>
		private void PopulateFields(ResultPropertyCollection Collection)
		{
			if (Collection.Contains(Properties.CHANGED))
				this.Changed = Convert.ToDateTime(Collection[Properties.CHANGED][0]).ToLocalTime();

			if (Collection.Contains(Properties.COMMONNAME))
				this.CommonName = Collection[Properties.COMMONNAME][0] as string;

			if (Collection.Contains(Properties.CREATED))
				this.Created = Convert.ToDateTime(Collection[Properties.CREATED][0]).ToLocalTime();

			if (Collection.Contains(Properties.DISTINGUISHEDNAME))
				this.DistinguishedName = Collection[Properties.DISTINGUISHEDNAME][0] as string;

			if (Collection.Contains(Properties.OBJECTGUID))
			{
				this.ObjectGUID = Collection[Properties.OBJECTGUID][0] as byte[];
				this.ObjectGUIDString = Methods.ConvertBytesToStringGUID(this.ObjectGUID);
			}

			if (Collection.Contains(Properties.OBJECTSID))
			{
				this.ObjectSID = Collection[Properties.OBJECTSID][0] as byte[];
				this.ObjectSIDString = Methods.ConvertBytesToStringSid(this.ObjectSID);
			}

			if (Collection.Contains(Properties.SAMACCOUNTNAME))
				this.SAMAccountName = Collection[Properties.SAMACCOUNTNAME][0] as string;


			// Must run last: it locates the entry with the ObjectSIDString set just above, and
			// replaces any MemberActions or MemberOf already stored.
			GetRangedValues();
		}

		/// <summary>
		/// Same sequence as the ResultPropertyCollection overload, applied to a DirectoryEntry's
		/// own property cache.
		/// </summary>
		private void PopulateFields(PropertyCollection Collection)
		{
			if (Collection.Contains(Properties.CHANGED))
				this.Changed = Convert.ToDateTime(Collection[Properties.CHANGED][0]).ToLocalTime();

			if (Collection.Contains(Properties.COMMONNAME))
				this.CommonName = Collection[Properties.COMMONNAME][0] as string;

			if (Collection.Contains(Properties.CREATED))
				this.Created = Convert.ToDateTime(Collection[Properties.CREATED][0]).ToLocalTime();

			if (Collection.Contains(Properties.DISTINGUISHEDNAME))
				this.DistinguishedName = Collection[Properties.DISTINGUISHEDNAME][0] as string;

			if (Collection.Contains(Properties.OBJECTGUID))
			{
				this.ObjectGUID = Collection[Properties.OBJECTGUID][0] as byte[];
				this.ObjectGUIDString = Methods.ConvertBytesToStringGUID(this.ObjectGUID);
			}

			if (Collection.Contains(Properties.OBJECTSID))
			{
				this.ObjectSID = Collection[Properties.OBJECTSID][0] as byte[];
				this.ObjectSIDString = Methods.ConvertBytesToStringSid(this.ObjectSID);
			}

			if (Collection.Contains(Properties.SAMACCOUNTNAME))
				this.SAMAccountName = Collection[Properties.SAMACCOUNTNAME][0] as string;


			GetRangedValues();
		}
		#endregion
		#region Internal/Public Classes
		/// <summary>
		/// Pending change for one member DN; None means nothing is queued.
		/// </summary>
		public enum MemberAction { None, Add, Remove }
		/// <summary>
		/// LDAP attribute names used as keys, plus three keys (the two derived strings and
		/// MemberActions) that this class only sets locally.
		/// </summary>
		public class Properties
		{
			public const string CHANGED = "whenChanged";
			public const string COMMONNAME = "cn";
			public const string CREATED = "whenCreated";
			public const string DISTINGUISHEDNAME = "distinguishedName";
			public const string MEMBER = "member";
			public const string MEMBEROF = "memberOf";
			public const string OBJECTGUID = "objectGuid";
			public const string OBJECTSID = "objectSid";
			public const string SAMACCOUNTNAME = "sAMAccountName";
			public const string TOKENGROUPS = "tokenGroups";
			public const string OBJECTGUIDSTRING = "objectGuidString";
			public const string OBJECTSIDSTRING = "objectSidString";
			public const string MEMBERACTIONS = "MemberActions";
		}
		#endregion
	}
}
