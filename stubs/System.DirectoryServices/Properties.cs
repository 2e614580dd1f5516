// Stand-in for Windows' System.DirectoryServices: the property caches of entries and search
// results, with values typed by attribute name as ADSI types them.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
	public class PropertyCollection : IEnumerable<KeyValuePair<string, PropertyValueCollection>>
	{
		Dictionary<string, PropertyValueCollection> properties = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// A property that the entry does not hold reads as an empty collection.
		/// </summary>
		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				if (!properties.ContainsKey(propertyName))
					properties.Add(propertyName, new PropertyValueCollection());
				return properties[propertyName];
			}
		}

		public bool Contains(string propertyName)
		{
			return properties.ContainsKey(propertyName) && properties[propertyName].Count > 0;
		}

		public IEnumerator<KeyValuePair<string, PropertyValueCollection>> GetEnumerator()
		{
			return properties.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Setting Value, Add and Clear mark the property for the next CommitChanges.
	/// </summary>
	public class PropertyValueCollection : CollectionBase
	{
		internal bool Changed { get; private set; }

		/// <summary>
		/// Null for no value, the value for one, an object[] for more.
		/// </summary>
		public object Value
		{
			get { return Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.ToArray(); }
			set
			{
				Clear();
				if (value is object[])
					InnerList.AddRange((object[])value);
				else if (value != null)
					InnerList.Add(value);
			}
		}

		public object this[int index]
		{
			get { return InnerList[index]; }
		}

		public int Add(object value)
		{
			Changed = true;
			return InnerList.Add(value);
		}

		protected override void OnClearComplete()
		{
			Changed = true;
		}

		internal void Load(object[] values)
		{
			InnerList.Clear();
			if (values != null)
				InnerList.AddRange(values);
			Changed = false;
		}
	}

	/// <summary>
	/// An entry's 64-bit value, split in two as ADSI's IADsLargeInteger holds it.
	/// </summary>
	internal class LargeInteger
	{
		internal LargeInteger(long value)
		{
			HighPart = (int)(value >> 32);
			LowPart = (int)value;
		}

		public int HighPart { get; }

		public int LowPart { get; }
	}

	public class ResultPropertyCollection
	{
		Dictionary<string, ResultPropertyValueCollection> properties = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		internal ResultPropertyCollection(LdapEntry entry)
		{
			foreach (LdapAttribute attribute in entry.getAttributeSet())
				properties[LdapAttribute.getBaseName(attribute.Name)] = new ResultPropertyValueCollection(Values(attribute));
		}

		public ResultPropertyValueCollection this[string name]
		{
			get { return Contains(name) ? properties[name] : new ResultPropertyValueCollection(new object[0]); }
		}

		public bool Contains(string propertyName)
		{
			return properties.ContainsKey(propertyName);
		}

		/// <summary>
		/// int for userAccountControl, primaryGroupID and logonCount; long for pwdLastSet and
		/// accountExpires; a UTC DateTime for whenCreated and whenChanged; byte[] for objectSid,
		/// objectGUID, tokenGroups and nTSecurityDescriptor; string for the rest.
		/// </summary>
		internal static object[] Values(LdapAttribute attribute)
		{
			List<object> values = new List<object>();
			string name = LdapAttribute.getBaseName(attribute.Name).ToLowerInvariant();
			string[] strings = attribute.StringValueArray;
			sbyte[][] bytes = attribute.ByteValueArray;
			for (int i = 0; i < strings.Length; i++)
			{
				switch (name)
				{
					case "useraccountcontrol":
					case "primarygroupid":
					case "logoncount":
						values.Add(int.Parse(strings[i], CultureInfo.InvariantCulture));
						break;
					case "pwdlastset":
					case "accountexpires":
						values.Add(long.Parse(strings[i], CultureInfo.InvariantCulture));
						break;
					case "whencreated":
					case "whenchanged":
						values.Add(DateTime.SpecifyKind(DateTime.ParseExact(strings[i].Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture), DateTimeKind.Utc));
						break;
					case "objectsid":
					case "objectguid":
					case "tokengroups":
					case "ntsecuritydescriptor":
						values.Add(Bytes(bytes[i]));
						break;
					default:
						values.Add(strings[i]);
						break;
				}
			}
			return values.ToArray();
		}

		internal static byte[] Bytes(sbyte[] value)
		{
			byte[] bytes = new byte[value.Length];
			Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
			return bytes;
		}
	}

	public class ResultPropertyValueCollection : ReadOnlyCollectionBase
	{
		internal ResultPropertyValueCollection(object[] values)
		{
			InnerList.AddRange(values);
		}

		public object this[int index]
		{
			get { return InnerList[index]; }
		}
	}
}
