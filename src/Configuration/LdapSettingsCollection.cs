namespace PelveTra.Configuration
{
	using System.Configuration;

	/// <summary>
	/// The &lt;add/&gt; entries of the "ldap" element, keyed by name.
	/// </summary>
	public class LdapSettingsCollection : ConfigurationElementCollection
	{
		/// <summary>
		/// Returns null for a name that is not configured.
		/// </summary>
		public new LdapSettings this[string name]
		{
			get { return BaseGet(name) as LdapSettings; }
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new LdapSettings();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((LdapSettings)element).Name;
		}
	}
}
