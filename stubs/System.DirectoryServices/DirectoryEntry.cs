// Stand-in for Windows' System.DirectoryServices (ADSI), which Linux lacks: a DirectoryEntry that
// binds and reads over plain LDAP through Mono's Novell.Directory.Ldap, as ADSI does for this
// library. Every connection goes to the host[:port] in ADSI_SERVER, in place of Windows' domain
// controller locator; an entry without a username binds with ADSI_USERNAME and ADSI_PASSWORD, in
// place of the account that the process runs as.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
	public enum AuthenticationTypes { None = 0, Secure = 1 }

	public class DirectoryEntry : IDisposable
	{
		string server;
		string dn;
		internal string schemaClassName;
		AuthenticationTypes authenticationType = AuthenticationTypes.Secure;
		PropertyCollection properties;
		ActiveDirectorySecurity objectSecurity;
		bool securityChanged;

		/// <summary>
		/// The domain root, bound with the default account.
		/// </summary>
		internal DirectoryEntry() { }

		internal DirectoryEntry(DirectoryEntry bindAs, string dn)
		{
			this.server = bindAs.server;
			this.dn = dn;
			this.Username = bindAs.Username;
			this.Password = bindAs.Password;
			this.authenticationType = bindAs.authenticationType;
		}

		public DirectoryEntry(string path) : this(path, null, null) { }

		public DirectoryEntry(string path, string username, string password)
			: this(path, username, password, AuthenticationTypes.Secure) { }

		/// <summary>
		/// Takes LDAP://[server[:port]/]DN, LDAP://RootDSE and LDAP://server for the domain root. A
		/// '/' in the DN is escaped as "\/".
		/// </summary>
		public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
		{
			string rest = path.Substring("LDAP://".Length);
			int equals = rest.IndexOf('=');
			int slash = rest.LastIndexOf('/', equals < 0 ? rest.Length - 1 : equals);
			if (slash >= 0)
			{
				server = rest.Substring(0, slash);
				dn = rest.Substring(slash + 1);
			}
			else if (rest.Contains("=") || rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
				dn = rest;
			else
				server = rest;
			if ("RootDSE".Equals(dn, StringComparison.OrdinalIgnoreCase))
				dn = "";
			dn = dn?.Replace("\\/", "/");
			this.Username = username;
			this.Password = password;
			this.authenticationType = authenticationType;
		}

		public string Username { get; set; }

		public string Password { get; set; }

		/// <summary>
		/// Binds there and then; a bad password throws.
		/// </summary>
		public object NativeObject
		{
			get { return Use(conn => this); }
		}

		internal string DN
		{
			get { return dn ?? Use(conn => dn); }
		}

		public PropertyCollection Properties
		{
			get
			{
				if (properties == null)
				{
					LdapEntry entry = schemaClassName == null ? Use(conn => conn.Read(dn)) : null;
					properties = new PropertyCollection();
					if (entry != null)
						Load(entry);
				}
				return properties;
			}
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		/// <summary>
		/// Reads only the DACL; CommitChanges writes a descriptor that was set back the same way.
		/// </summary>
		public ActiveDirectorySecurity ObjectSecurity
		{
			get
			{
				if (objectSecurity == null)
				{
					LdapEntry entry = Use(conn => conn.Read(dn, new[] { "nTSecurityDescriptor" }, DaclOnly()));
					objectSecurity = new ActiveDirectorySecurity();
					objectSecurity.SetSecurityDescriptorBinaryForm(ResultPropertyCollection.Bytes(entry.getAttribute("nTSecurityDescriptor").ByteValue));
				}
				return objectSecurity;
			}
			set
			{
				objectSecurity = value;
				securityChanged = true;
			}
		}

		/// <summary>
		/// Loads just the named attributes. A ranged name such as "member;range=1500-*" is stored
		/// under "member", and a named attribute that the server does not return is emptied.
		/// </summary>
		public void RefreshCache(string[] propertyNames)
		{
			if (properties == null)
				properties = new PropertyCollection();
			foreach (string name in propertyNames)
				properties[LdapAttribute.getBaseName(name)].Load(null);
			Load(Use(conn => conn.Read(dn, propertyNames)));
		}

		/// <summary>
		/// Adds an entry from Children.Add, else modifies the changed properties: a set or added
		/// value replaces all values, a cleared property is deleted.
		/// </summary>
		public void CommitChanges()
		{
			Use(conn =>
			{
				List<LdapModification> changes = new List<LdapModification>();
				foreach (KeyValuePair<string, PropertyValueCollection> property in properties ?? new PropertyCollection())
				{
					if (!property.Value.Changed)
						continue;
					LdapAttribute attribute = new LdapAttribute(property.Key);
					foreach (object value in property.Value)
					{
						if (value is byte[])
							attribute.addValue(Signed((byte[])value));
						else
							attribute.addValue(Convert.ToString(value, CultureInfo.InvariantCulture));
					}
					changes.Add(new LdapModification(attribute.size() > 0 ? LdapModification.REPLACE : LdapModification.DELETE, attribute));
				}
				if (schemaClassName != null)
				{
					LdapAttributeSet attributes = new LdapAttributeSet();
					attributes.Add(new LdapAttribute("objectClass", schemaClassName));
					foreach (LdapModification change in changes)
						if (change.Op == LdapModification.REPLACE)
							attributes.Add(change.Attribute);
					conn.Add(new LdapEntry(dn, attributes));
					schemaClassName = null;
				}
				else if (changes.Count > 0)
					conn.Modify(dn, changes.ToArray());
				if (securityChanged)
				{
					sbyte[] descriptor = Signed(objectSecurity.GetSecurityDescriptorBinaryForm());
					conn.Modify(dn, new LdapModification(LdapModification.REPLACE, new LdapAttribute("nTSecurityDescriptor", descriptor)), DaclOnly());
				}
				return dn;
			});
			properties = null;
			objectSecurity = null;
			securityChanged = false;
		}

		/// <summary>
		/// Renames within the same parent, e.g. Rename("CN=New Name").
		/// </summary>
		public void Rename(string newName)
		{
			string parent = DN.Substring(Math.Min(RdnLength(DN) + 1, DN.Length));
			Use(conn => { conn.Rename(dn, newName, true); return dn; });
			dn = newName + "," + parent;
			properties = null;
		}

		public void MoveTo(DirectoryEntry newParent)
		{
			string rdn = DN.Substring(0, RdnLength(DN));
			string parent = newParent.DN;
			Use(conn => { conn.Rename(dn, rdn, parent, true); return dn; });
			dn = rdn + "," + parent;
			properties = null;
		}

		/// <summary>
		/// SetPassword(password), and a group's Add(path) and Remove(path) of a member; each is
		/// written at once.
		/// </summary>
		public object Invoke(string methodName, params object[] args)
		{
			LdapAttribute attribute;
			int op = LdapModification.REPLACE;
			string method = methodName.ToLowerInvariant();
			switch (method)
			{
				case "setpassword":
					attribute = new LdapAttribute("unicodePwd", Signed(Encoding.Unicode.GetBytes("\"" + args[0] + "\"")));
					break;
				case "add":
				case "remove":
					attribute = new LdapAttribute("member", new DirectoryEntry((string)args[0]).DN);
					op = method == "add" ? LdapModification.ADD : LdapModification.DELETE;
					break;
				default:
					throw new NotSupportedException(methodName);
			}
			return Use(conn => { conn.Modify(dn, new LdapModification(op, attribute)); return (object)null; });
		}

		public void Dispose() { }

		/// <summary>
		/// As in ADSI, a 64-bit value is held as a large-integer object here, not as a long.
		/// </summary>
		internal void Load(LdapEntry entry)
		{
			foreach (LdapAttribute attribute in entry.getAttributeSet())
			{
				object[] values = ResultPropertyCollection.Values(attribute);
				for (int i = 0; i < values.Length; i++)
					if (values[i] is long)
						values[i] = new LargeInteger((long)values[i]);
				properties[LdapAttribute.getBaseName(attribute.Name)].Load(values);
			}
		}

		/// <summary>
		/// Connects and binds, runs the operation and closes the connection. A path without a DN
		/// gets the defaultNamingContext here.
		/// </summary>
		internal T Use<T>(Func<LdapConnection, T> operation)
		{
			string host = Environment.GetEnvironmentVariable("ADSI_SERVER");
			if (string.IsNullOrEmpty(host))
				host = string.IsNullOrEmpty(server) ? "localhost" : server;
			int colon = host.LastIndexOf(':');
			LdapConnection conn = new LdapConnection();
			conn.Connect(colon < 0 ? host : host.Substring(0, colon), colon < 0 ? 389 : int.Parse(host.Substring(colon + 1)));
			try
			{
				string username = Username, password = Password;
				if (string.IsNullOrEmpty(username))
				{
					username = Environment.GetEnvironmentVariable("ADSI_USERNAME");
					password = Environment.GetEnvironmentVariable("ADSI_PASSWORD");
				}
				if (!string.IsNullOrEmpty(username))
				{
					if ((authenticationType & AuthenticationTypes.Secure) != 0)
					{
						// A simple bind with an empty password is anonymous, where Negotiate fails.
						if (string.IsNullOrEmpty(password))
							throw new LdapException("Invalid Credentials", LdapException.INVALID_CREDENTIALS, "empty password");
						username = NegotiateName(conn, username);
					}
					conn.Bind(LdapConnection.Ldap_V3, username, password);
				}
				if (dn == null)
					dn = DefaultNamingContext(conn);
				return operation(conn);
			}
			finally
			{
				// Disconnect aborts the connection's reader thread, which can crash Mono in a test
				// host; after an unbind the server closes the connection and the reader ends.
				conn.SendRequest(new LdapUnbindRequest(null), null);
				for (int wait = 0; conn.Connected && wait < 100; wait++)
					Threading.Thread.Sleep(10);
			}
		}

		/// <summary>
		/// The name as Negotiate takes it: "dns.domain\user" and a bare "user" become
		/// "user@dns.domain"; "NETBIOS\user", "user@domain" and DNs go as they are.
		/// </summary>
		static string NegotiateName(LdapConnection conn, string username)
		{
			int slash = username.IndexOf('\\');
			if (slash > 0 && username.Substring(0, slash).Contains("."))
				return username.Substring(slash + 1) + "@" + username.Substring(0, slash);
			if (slash >= 0 || username.Contains("@") || username.Contains("="))
				return username;
			StringBuilder dns = new StringBuilder();
			foreach (string part in DefaultNamingContext(conn).Split(','))
				dns.Append(dns.Length > 0 ? "." : "").Append(part.Substring(part.IndexOf('=') + 1));
			return username + "@" + dns;
		}

		static string DefaultNamingContext(LdapConnection conn)
		{
			return conn.Read("", new[] { "defaultNamingContext" }).getAttribute("defaultNamingContext").StringValue;
		}

		static sbyte[] Signed(byte[] value)
		{
			sbyte[] signed = new sbyte[value.Length];
			Buffer.BlockCopy(value, 0, signed, 0, value.Length);
			return signed;
		}

		static int RdnLength(string dn)
		{
			for (int i = 0; i < dn.Length; i++)
			{
				if (dn[i] == '\\')
					i++;
				else if (dn[i] == ',')
					return i;
			}
			return dn.Length;
		}

		/// <summary>
		/// The SD-flags control, asking for the DACL only.
		/// </summary>
		static LdapSearchConstraints DaclOnly()
		{
			LdapSearchConstraints constraints = new LdapSearchConstraints();
			constraints.setControls(new LdapControl("1.2.840.113556.1.4.801", true, new sbyte[] { 0x30, 3, 2, 1, 4 }));
			return constraints;
		}
	}

	public class DirectoryEntries
	{
		DirectoryEntry parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			this.parent = parent;
		}

		/// <summary>
		/// A new child, written to the server by its first CommitChanges.
		/// </summary>
		public DirectoryEntry Add(string name, string schemaClassName)
		{
			DirectoryEntry child = new DirectoryEntry(parent, name + "," + parent.DN);
			child.schemaClassName = schemaClassName;
			return child;
		}
	}
}
