/*
 * Reads one named <add/> entry of the ldap configuration element: the LDAP path to bind to, an
 * optional account to bind with, and how to authenticate.
 */
namespace PelveTra.Configuration
{
	using System.Configuration;
	using System.DirectoryServices;

	/// <summary>
	/// One named connection: the LDAP path to bind to and the account to bind with.
	/// </summary>
	public class LdapSettings : ConfigurationElement
	{
		[ConfigurationProperty("name", IsKey = true, IsRequired = true)]
		public string Name
		{
			get { return this["name"] as string; }
		}

		[ConfigurationProperty("path", IsRequired = true)]
		public string Path
		{
			get { return this["path"] as string; }
		}

		[ConfigurationProperty("username")]
		public string Username
		{
			get { return this["username"] as string; }
		}

		[ConfigurationProperty("password")]
		public string Password
		{
			get { return this["password"] as string; }
		}

		[ConfigurationProperty("authenticationType", DefaultValue = AuthenticationTypes.Secure)]
		public AuthenticationTypes AuthenticationType
		{
			// The configuration system turns the attribute's text into the enum, so names such as
			// "None" or "Secure" are accepted; when the attribute is left out, the value is
			// Secure.
			get { return (AuthenticationTypes)this["authenticationType"]; }
		}
	}
}
