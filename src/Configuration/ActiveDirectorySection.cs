/*
 * Configuration section exposing an ldap settings collection; it also declares xmlns so the
 * section element may carry that attribute.
 */
namespace PelveTra.Configuration
{
	using System.Configuration;

	public class ActiveDirectorySection : ConfigurationSection
	{
		[ConfigurationProperty("ldap")]
		public LdapSettingsCollection LdapSettings
		{
			get { return this["ldap"] as LdapSettingsCollection; }
		}

		[ConfigurationProperty("xmlns", DefaultValue = "")]
		public string XmlNs
		{
			get { return this["xmlns"] as string; }
			set { this["xmlns"] = value; }
		}
	}
}
