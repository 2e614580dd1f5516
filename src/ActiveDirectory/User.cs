using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PelveTra.ActiveDirectory {
	/// <summary>
	/// Represents an Active Directory user
	/// </summary>
	[Serializable()]
	public class User {
		/// <summary>
		/// Each attribute value lives in _Values under its directory attribute name.
		/// _PropertiesLoaded records every key that has ever been set through the indexer, and keys
		/// are never removed from it. SaveChanges writes only the keys in that list, so an
		/// attribute that was never loaded or assigned is left untouched on the server.
		/// </summary>
		private List<string> _Groups;
		private Dictionary<string, object> _Values = new Dictionary<string, object>();
		private List<string> _PropertiesLoaded = new List<string>();

		/// <summary>
		/// Default constructor that sets the features of this user object
		/// </summary>
		public User() {
			// Setting AccountControl here puts "userAccountControl" into the loaded list from the
			// start, so a new object carries the normal-account flag value.
			this.AccountControl = Properties.FLAG_NORMALACCOUNT; // This sets the user account to an account that is enabled and that requires a password initially to access.  ref. http://support.microsoft.com/kb/305144
		}
		/// <summary>
		/// Constructor that takes an ActiveDirectory.ResultPropertyCollection - Passed with
		/// create a user search results and uses it to populate the user object
		/// </summary>
		/// <param name="Collection">ResultPropertyCollection</param>
		public User(ResultPropertyCollection Collection) {
			PopulateFields(Collection);
		}
		/// <summary>
		/// Constructor that takes an ActiveDirectory.PropertyCollection and uses it to
		/// populate the user object
		/// </summary>
		/// <param name="Collection">PropertyCollection</param>
		public User(PropertyCollection Collection) {
			PopulateFields(Collection);
		}
		/// <summary>
		/// Constructor that takes a DirectoryEntry and passes the properties straight through - User search results
		/// and uses it to populate the user object
		/// </summary>
		/// <param name="UserDirectoryEntry">DirectoryEntry</param>
		public User(DirectoryEntry UserDirectoryEntry) {
			PopulateFields(UserDirectoryEntry.Properties);
		}
		/// <summary>
		/// Indexer to store/retrieve values based on string key name.
		/// </summary>
		/// <param name="Key">Key name string for Dictionary storage.</param>
		/// <returns>Property value stored for Dictionary.</returns>
		public object this[string Key] {
			get {
				// A missing key returns null instead of throwing, and every typed getter relies on
				// this to apply its own default.
				if (!_Values.ContainsKey(Key)) {
					return null;
				}

				return _Values[Key];
			}
			set {
				if (_Values.ContainsKey(Key)) {
					_Values[Key] = value;
				} else {
					_Values.Add(Key, value);
				}

				// The key is marked as loaded even when the value is null. This is what lets
				// setting a property to null or "" later clear the attribute on save.
				SetPropertyLoaded(Key);
			}
		}
		/// <summary>
		/// Gets a list of the current loaded properties as Key strings.  This list contains all
		/// the key strings for any properties set to their default values or any values set from 
		/// the indexed set.
		/// </summary>
		public List<string> PropertiesLoaded {
			get {
				return _PropertiesLoaded;
			}
		}
		/// <summary>
		/// Gets or sets the account control setting.
		/// </summary>
		public int AccountControl {
			get {
				// The stored value must be a boxed int, because a direct cast of any other boxed
				// type throws. An absent value gives 0.
				return (int)(this["userAccountControl"] ?? 0);
			}

			set {
				this["userAccountControl"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the name of the assistant responsible for the user represented by this user account.
		/// </summary>
		/// <value>The value assigned to the assistant AD attribute.</value>
		public string Assistant {
			get {
				return this["assistant"] as string;
			}

			set {
				this["assistant"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the cell phone number of the user represented by this user account.
		/// </summary>
		public string CellPhone  {
			get {
				return this["mobile"] as string;
			}

			set {
				this["mobile"] = value;
			}
		}
		/// <summary>
		/// Gets the last time this account was Changed.
		/// </summary>
		public DateTime Changed {
			get {
				// The nullable cast maps a missing value to DateTime.MinValue; a stored value must
				// be a boxed DateTime.
				return (DateTime?)this["whenChanged"] ?? DateTime.MinValue;
			}

			private set {
				this["whenChanged"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the city for the user represented by this user account.
		/// </summary>
		public string City {
			get {
				return this["l"] as string;
			}

			set {
				this["l"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the common name of the user represented by this user account.
		/// </summary>
		public string CommonName {
			get {
				return this["cn"] as string;
			}

			set {
				this["cn"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the company name for the user represented by this user account.
		/// </summary>
		public string Company {
			get {
				return this["company"] as string;
			}

			set {
				this["company"] = value;
			}
		}
		/// <summary>
		/// Gets the date and time that this account was created.
		/// </summary>
		public DateTime Created {
			get {
				// Same rule as Changed: a missing value reads as DateTime.MinValue.
				return (DateTime?)this["whenCreated"] ?? DateTime.MinValue;
			}

			private set {
				this["whenCreated"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the department name for the user represented by this user account.
		/// </summary>
		public string Department {
			get {
				return this["department"] as string;
			}

			set {
				this["department"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the description for the user represented by this user account.
		/// </summary>
		public string Description {
			get {
				return this["description"] as string;
			}

			set {
				this["description"] = value;
			}
		}
		/// <summary>
		/// Gets the distinguished name of the user.
		/// </summary>
		public string DistinguishedName {
			get {
				return this["distinguishedName"] as string;
			}

			private set {
				this["distinguishedName"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the e-mail address for the user represented by this user account.
		/// </summary>
		public string EmailAddress {
			get {
				return this["mail"] as string;
			}

			set {
				this["mail"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the Employee ID for the user represented by this user account.
		/// </summary>
		public string EmployeeID {
			get {
				return this["employeeId"] as string;
			}

			set {
				this["employeeId"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the fax number for the user represented by this user account.
		/// </summary>
		public string FaxNumber {
			get {
				return this["facsimileTelephoneNumber"] as string;
			}

			set {
				this["facsimileTelephoneNumber"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the first name for the user represented by this user account.
		/// </summary>
		public string FirstName {
			get {
				return this["givenName"] as string;
			}

			set {
				this["givenName"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the full display name for the user represented by this user account.
		/// </summary>
		public string FullDisplayName {
			get {
				return this["displayName"] as string;
			}

			set {
				this["displayName"] = value;
			}
		}
		/// <summary>
		/// Gets the full name for the user represented by this user account.  It includes
		/// a concatenation of the first name, middle initial, and last name.
		/// </summary>
		public string FullName {
			get {
				StringBuilder fullname = new StringBuilder();
				
				fullname.Append(FirstName);
				// A space is added only when something is already in the builder and the next part
				// is non-empty, so there is never a leading or doubled space. For example, "Ann",
				// "B", "Lee" gives "Ann B Lee"; null, "B", "Lee" gives "B Lee"; "Ann", null, "Lee"
				// gives "Ann Lee".
				fullname.Append((fullname.Length > 0 && !string.IsNullOrEmpty(MiddleInitial)) ?  " " : null);
				fullname.Append(MiddleInitial);
				fullname.Append((fullname.Length > 0 && !string.IsNullOrEmpty(LastName)) ? " " : null);
				fullname.Append(LastName);
				
				return fullname.ToString();
			}
		}
		/// <summary>
		/// Gets a list of the user's groups that this user is a member of, including those
		/// that are not directly stated.
		/// </summary>
		public List<string> TokenGroups {
			get {
				// This gets loaded on-demand instead of during search population.  This way if the
				// token groups aren't needed they don't take too much overhead.
				if (this["tokenGroups"] == null) {
					// The result is cached in _Values, which also marks "tokenGroups" as loaded.
					// SaveChanges never writes that key. The lookup uses ObjectSIDString, so that
					// value must have been populated first.
					this["tokenGroups"] = GetTokenGroups(this.ObjectSIDString);
				}

				return (List<string>)this["tokenGroups"];
			}
			private set {
				this["tokenGroups"] = value;
			}
		}
		/// <summary>
		/// Gets a list of the user's groups that this user is a member of.
		/// </summary>
		public List<string> Groups {
			get {
				// The list is built once and cached in _Groups. Later changes to MemberOf are not
				// reflected until a new User object is made.
				if (_Groups == null) {
					_Groups = new List<string>();

					foreach (string group in this.MemberOf) {
						List<string> nestedGroups = PopulateMemberOf(group, new List<string>());

						foreach (string nestedGroup in nestedGroups) {
							if (!_Groups.Contains(nestedGroup)) {
								_Groups.Add(nestedGroup);
							}
						}
					}
				}
				return _Groups;
			}
		}
		/// <summary>
		/// Gets the name of the primary group for this user.
		/// </summary>
		public string PrimaryGroup {
			get {
				// Each read runs a directory search, built from the SID bytes and PrimaryGroupID;
				// nothing is cached.
				return Search.ForGroupName(Methods.CreatePrimaryGroupStringSid(ObjectSID, this.PrimaryGroupID));
			}
		}
		/// <summary>
		/// Gets or sets the home directory path for the user represented by this user account.
		/// </summary>
		public string HomeDirectory {
			get {
				return this["homeDirectory"] as string;
			}

			set {
				this["homeDirectory"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the home drive for the user represented by this user account.
		/// </summary>
		public string HomeDrive {
			get {
				return this["homeDrive"] as string;
			}

			set {
				this["homeDrive"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the home phone number for the user represented by this user account.
		/// </summary>
		public string HomePhone {
			get {
				return this["homePhone"] as string;
			}

			set {
				this["homePhone"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the last name for the user represented by this user account.
		/// </summary>
		public string LastName {
			get {
				return this["sn"] as string;
			}

			set {
				this["sn"] = value;
			}
		}
		/// <summary>
		/// Gets the number of times this user account has been logged on.
		/// </summary>
		public int LogonCount {
			get {
				// -1 means the attribute was not loaded, as distinct from a real count of 0.
				return (int)(this["logonCount"] ?? -1);
			}

			private set {
				this["logonCount"] = value;
			}
		}
		/// <summary>
		/// Gets a list of groups that this user is a member of.
		/// </summary>
		public List<string> MemberOf {
			get {
				// If it's empty, create a new empty list
				return (List<string>)this["memberOf"] ?? new List<string>();
			}

			private set {
				this["memberOf"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the middle initial for the user represented by this user account.
		/// </summary>
		public string MiddleInitial {
			get {
				return this["initials"] as string;
			}

			set {
				this["initials"] = value;
			}
		}
		/// <summary>
		/// Gets or sets any notes about the user represented by this user account.
		/// </summary>
		public string Notes {
			get {
				return this["info"] as string;
			}

			set {
				this["info"] = value;
			}
		}
		/// <summary>
		/// Gets the object GUID of the user.
		/// </summary>
		public byte[] ObjectGUID {
			get {
				return this["objectGuid"] as byte[];
			}
			private set {
				this["objectGuid"] = value;
			}
		}
		/// <summary>
		/// Gets the object GUID of the user in string format.
		/// </summary>
		public string ObjectGUIDString {
			get {
				return this["objectGuidString"] as string;
			}

			private set {
				this["objectGuidString"] = value;
			}
		}
		/// <summary>
		/// Gets the object SID of the user.
		/// </summary>
		public byte[] ObjectSID {
			get {
				return this["objectSid"] as byte[];
			}

			private set {
				this["objectSid"] = value;
			}
		}
		/// <summary>
		/// Gets the object SID of the user in string format.
		/// </summary>
		public string ObjectSIDString {
			get {
				return this["objectSidString"] as string;
			}

			private set {
				this["objectSidString"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the office location for the user represented by this user account.
		/// </summary>
		public string Office {
			get {
				return this["physicalDeliveryOfficeName"] as string;
			}

			set {
				this["physicalDeliveryOfficeName"] = value;
			}
		}
		/// <summary>
		/// Gets the password last set value of the user in an enumerated integer format.
		/// Only a value of 0 or -1 is returned.
		/// </summary>
		public int PasswordLastSet {
			get {
				// PasswordLastSet holds only 0 or -1 locally, because population collapses every
				// non-zero directory value to -1.
				return (int?)this["pwdLastSet"] ?? 0;
			}

			private set {
				this["pwdLastSet"] = value;
			}
		}
		/// <summary>
		/// Gets the date on which the account expires.
		/// </summary>
		public DateTime AccountExpires {
			get {
				// A missing value reads as DateTime.MaxValue, which is the same value used for
				// accounts that never expire.
				return (DateTime?)this["accountExpires"] ?? DateTime.MaxValue;
			}
			private set {
				this["accountExpires"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the post office box number for the user represented by this user account.
		/// </summary>
		public string POBox  {
			get {
				return this["postOfficeBox"] as string;
			}

			set {
				this["postOfficeBox"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the profile path for the user represented by this user account.
		/// </summary>
		public string ProfilePath {
			get {
				return this["profilePath"] as string;
			}

			set {
				this["profilePath"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the SAM account name for the user represented by this user account.
		/// </summary>
		public string SAMAccountName {
			get {
				return this["sAMAccountName"] as string;
			}

			set {
				this["sAMAccountName"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the script path for the user represented by this user account.
		/// </summary>
		public string ScriptPath  {
			get {
				return this["scriptPath"] as string;
			}

			set {
				this["scriptPath"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the state for the user represented by this user account.
		/// </summary>
		public string State {
			get {
				return this["st"] as string;
			}

			set {
				this["st"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the street address for the user represented by this user account.
		/// </summary>
		public string StreetAddress {
			get {
				return this["streetAddress"] as string;
			}

			set {
				this["streetAddress"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the user principal name for the user represented by this user account.
		/// </summary>
		public string UserPrincipalName {
			get {
				return this["userPrincipalName"] as string;
			}
			set {
				this["userPrincipalName"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the pin pointed to by the ZIP code section attribute.
		/// </summary>
		public string ZipCode {
			get {
				return this["postalCode"] as string;
			}

			set {
				this["postalCode"] = value;
			}
		}
		/// <summary>
		/// Gets or sets the enabled state of the user.
		/// </summary>
		public bool Enabled {
			get {
				// The flag is tested bit by bit. For example, 512 reads as enabled and 514 (512|2)
				// reads as disabled.
				return !((this.AccountControl & Properties.FLAG_DISABLEACCOUNT) == Properties.FLAG_DISABLEACCOUNT);
			}

			set {
				if (value) {
					// Only the disable bit changes, for example 514 & ~2 = 512 and 512 | 2 = 514.
					// All other flags are kept.
					this.AccountControl = (this.AccountControl & ~Properties.FLAG_DISABLEACCOUNT);
				} else {
					this.AccountControl = (this.AccountControl | Properties.FLAG_DISABLEACCOUNT);
				}
			}
		}
		/// <summary>
		/// Gets or sets whether the password of the user expires automatically.
		/// </summary>
		public bool PasswordNeverExpires {
			get {
				return (this.AccountControl & Properties.FLAG_DONTEXPIREPASSWORD) == Properties.FLAG_DONTEXPIREPASSWORD;
			}
			set {
				if (!value) {
					// Only the no-expiry bit changes, for example 512 | 65536 = 66048 and 66048 &
					// ~65536 = 512.
					this.AccountControl = (this.AccountControl & ~Properties.FLAG_DONTEXPIREPASSWORD);
				} else {
					this.AccountControl = (this.AccountControl | Properties.FLAG_DONTEXPIREPASSWORD);
				}
			}
		}
		/// <summary>
		/// Gets or sets the require password change state of the user.
		/// </summary>
		public bool MustChangePasswordOnNextLogon {
			get {
				return this.PasswordLastSet == 0;
			}
			set {
				// true is stored as 0 and false as -1. These are the only two values SaveChanges
				// will write for pwdLastSet.
				this.PasswordLastSet = value ? 0 : -1;
			}
		}
		/// <summary>
		/// Gets the path of the user.
		/// </summary>
		public string Path {
			get {
				return this["Path"] as string;
			}

			private set {
				this["Path"] = value;
			}
		}
		/// <summary>
		/// Function to determine if a specified key has been loaded, either specifically
		/// or with a default value by the User Object initalization process.
		/// </summary>
		/// <param name="Key">
		/// Name of the key to check for loaded state in the User object.  This key is generally
		/// the property value name specific to what you are referencing (as an AD Attribute).
		/// Example: to check for the user's display name being loaded enter "displayName".
		/// </param>
		/// <returns>
		/// <b>TRUE</b> = User object has loaded state for the key named.
		/// <br/>
		/// <b>FALSE</b> = User object does not have loaded state for the key named.
		/// </returns>
		public bool IsPropertyLoaded(string Key) {
			// This returns true for keys set with null values too, and for keys set only as
			// defaults by the constructor.
			return _PropertiesLoaded.Contains(Key);
		}

		/// <summary>
		/// Saves all the changes made to this user.
		/// </summary>
		public void SaveChanges() {
			try {
				using (DirectoryEntry deUser = Search.ForDirectoryEntry("objectSid", this.ObjectSIDString)) {

					//Set Account Control setting
					if (_PropertiesLoaded.Contains("userAccountControl")) {
						// Only changed values are written. The raw directory value is compared
						// with the local value using object.Equals on the boxed values, so an int
						// is equal to an int and a string to a string. An unchanged value causes
						// no write.
						if (!object.Equals(deUser.Properties["userAccountControl"].Value, AccountControl)) {
							SetPropertyValue(deUser, "userAccountControl", AccountControl);
						}
					}

					// Assistant
					if (_PropertiesLoaded.Contains("assistant") && !object.Equals(deUser.Properties["assistant"].Value, this.Assistant)) {
						this.SetPropertyValue(deUser, "assistant", this.Assistant);
					}

					// CellPhone
					if (_PropertiesLoaded.Contains("mobile") && !object.Equals(deUser.Properties["mobile"].Value, this.CellPhone)) {
						this.SetPropertyValue(deUser, "mobile", this.CellPhone);
					}

					// City
					if (_PropertiesLoaded.Contains("l") && !object.Equals(deUser.Properties["l"].Value, this.City)) {
						this.SetPropertyValue(deUser, "l", this.City);
					}

					// CommonName
					// NOTE: Rename function needs to happen AFTER other properties are updated
					//       in order for rename to work properly.

					//  Company
					if (_PropertiesLoaded.Contains("company") && !object.Equals(deUser.Properties["company"].Value, this.Company)) {
						this.SetPropertyValue(deUser, "company", this.Company);
					}

					// Department
					if (_PropertiesLoaded.Contains("department") && !object.Equals(deUser.Properties["department"].Value, this.Department)) {
						this.SetPropertyValue(deUser, "department", this.Department);
					}

					// Description
					if (_PropertiesLoaded.Contains("description") && !object.Equals(deUser.Properties["description"].Value, this.Description)) {
						this.SetPropertyValue(deUser, "description", this.Description);
					}

					// DistinguishedName
					// Ignore - Not Editable

					// EmailAddress
					if (_PropertiesLoaded.Contains("mail") && !object.Equals(deUser.Properties["mail"].Value, this.EmailAddress)) {
						this.SetPropertyValue(deUser, "mail", this.EmailAddress);
					}

					// EmployeeID
					if (_PropertiesLoaded.Contains("employeeId") && !object.Equals(deUser.Properties["employeeId"].Value, this.EmployeeID)) {
						this.SetPropertyValue(deUser, "employeeId", this.EmployeeID);
					}

					// FaxNumber
					if (_PropertiesLoaded.Contains("facsimileTelephoneNumber") && !object.Equals(deUser.Properties["facsimileTelephoneNumber"].Value, this.FaxNumber)) {
						this.SetPropertyValue(deUser, "facsimileTelephoneNumber", this.FaxNumber);
					}

					// FirstName
					if (_PropertiesLoaded.Contains("givenName") && !object.Equals(deUser.Properties["givenName"].Value, this.FirstName)) {
						this.SetPropertyValue(deUser, "givenName", this.FirstName);
					}

					// FullDisplayName
					if (_PropertiesLoaded.Contains("displayName") && !object.Equals(deUser.Properties["displayName"].Value, this.FullDisplayName)) {
						this.SetPropertyValue(deUser, "displayName", this.FullDisplayName);
					}

					// FullName
					// Ignore - Not Editable

					// MemberOf
					// Ignore - Set Directly On Group Objects

					// HomeDirectory
					if (_PropertiesLoaded.Contains("homeDirectory") && !object.Equals(deUser.Properties["homeDirectory"].Value, this.HomeDirectory)) {
						this.SetPropertyValue(deUser, "homeDirectory", this.HomeDirectory);
					}

					// HomeDrive
					if (_PropertiesLoaded.Contains("homeDrive") && !object.Equals(deUser.Properties["homeDrive"].Value, this.HomeDrive)) {
						this.SetPropertyValue(deUser, "homeDrive", this.HomeDrive);
					}

					// HomePhone
					if (_PropertiesLoaded.Contains("homePhone") && !object.Equals(deUser.Properties["homePhone"].Value, this.HomePhone)) {
						this.SetPropertyValue(deUser, "homePhone", this.HomePhone);
					}

					// LastName
					if (_PropertiesLoaded.Contains("sn") && !object.Equals(deUser.Properties["sn"].Value, this.LastName)) {
						this.SetPropertyValue(deUser, "sn", this.LastName);
					}

					// LogonCount
					// Ignore - Not Editable

					// MiddleInitial
					if (_PropertiesLoaded.Contains("initials") && !object.Equals(deUser.Properties["initials"].Value, this.MiddleInitial)) {
						this.SetPropertyValue(deUser, "initials", this.MiddleInitial);
					}

					// Notes
					if (_PropertiesLoaded.Contains("info") && !object.Equals(deUser.Properties["info"].Value, this.Notes)) {
						this.SetPropertyValue(deUser, "info", this.Notes);
					}

					// ObjectGUID
					// Ignore - Not Editable

					// ObjectSID
					// Ignore - Not Editable

					// Office
					if (_PropertiesLoaded.Contains("physicalDeliveryOfficeName") && !object.Equals(deUser.Properties["physicalDeliveryOfficeName"].Value, this.Office)) {
						this.SetPropertyValue(deUser, "physicalDeliveryOfficeName", this.Office);
					}

					// PasswordLastSet - Set Expire the Password
					// The directory value is collapsed to 0 or -1 as on load, so an unchanged state is
					// not written back; writing -1 would restart the password's age.
					if (_PropertiesLoaded.Contains("pwdLastSet") && ((LargeIntegerToInt64(deUser.Properties["pwdLastSet"].Value) == 0) ? 0 : -1) != this.PasswordLastSet) {
						// Reset only uses values 0 or -1.  0 requires a change at next login, and -1 sets it to the current time to reset.
						if (this.PasswordLastSet == 0 || this.PasswordLastSet == -1) {
							this.SetPropertyValue(deUser, "pwdLastSet", PasswordLastSet);
						}
					}

					// POBox
					if (_PropertiesLoaded.Contains("postOfficeBox") && !object.Equals(deUser.Properties["postOfficeBox"].Value, this.POBox)) {
						this.SetPropertyValue(deUser, "postOfficeBox", this.POBox);
					}

					// ProfilePath
					if (_PropertiesLoaded.Contains("profilePath") && !object.Equals(deUser.Properties["profilePath"].Value, this.ProfilePath)) {
						this.SetPropertyValue(deUser, "profilePath", this.ProfilePath);
					}

					// SAMAccountName
					if (_PropertiesLoaded.Contains("sAMAccountName") && !object.Equals(deUser.Properties["sAMAccountName"].Value, this.SAMAccountName)) {
						this.SetPropertyValue(deUser, "sAMAccountName", this.SAMAccountName);
					}

					// ScriptPath
					if (_PropertiesLoaded.Contains("scriptPath") && !object.Equals(deUser.Properties["scriptPath"].Value, this.ScriptPath)) {
						this.SetPropertyValue(deUser, "scriptPath", this.ScriptPath);
					}

					// State
					if (_PropertiesLoaded.Contains("st") && !object.Equals(deUser.Properties["st"].Value, this.State)) {
						this.SetPropertyValue(deUser, "st", this.State);
					}

					// StreetAddress
					if (_PropertiesLoaded.Contains("streetAddress") && !object.Equals(deUser.Properties["streetAddress"].Value, this.StreetAddress)) {
						this.SetPropertyValue(deUser, "streetAddress", this.StreetAddress);
					}

					// UserPrincipalName
					if (_PropertiesLoaded.Contains("userPrincipalName") && !object.Equals(deUser.Properties["userPrincipalName"].Value, this.UserPrincipalName)) {
						this.SetPropertyValue(deUser, "userPrincipalName", this.UserPrincipalName);
					}

					// ZipCode
					if (_PropertiesLoaded.Contains("postalCode") && !object.Equals(deUser.Properties["postalCode"].Value, this.ZipCode)) {
						this.SetPropertyValue(deUser, "postalCode", this.ZipCode);
					}

					// The ordinary attribute changes are committed first, before any rename. If
					// the rename later fails, these changes have already been saved on the server.
					deUser.CommitChanges();


					// CommonName 
					// Has to be last to properly rename. Other options will
					// generate an access denied error.
					if (_PropertiesLoaded.Contains("cn") && !object.Equals(deUser.Properties["cn"].Value, this.CommonName)) {
						deUser.Rename("CN=" + this.CommonName);
						deUser.CommitChanges();
					}
				}
			} catch (Exception ex) {
				// Any failure here, whether in the lookup, a property write, the commit or the
				// rename, is wrapped, and the real cause is kept in the inner exception.
				throw new Exception("Save Error.", ex);
			}
		}

		/// <summary>
		/// Function to move the current user object to another container object.
		/// </summary>
		/// <param name="NewContainer">
		/// DirectoryEntry
		///  = Container to move the current user object to.
		/// </param>
		public void MoveTo(DirectoryEntry NewContainer) {
			try {
				// The entry is found again by SID string. That string must have been loaded, which
				// needs objectSid in the source collection. MoveTo is followed by a commit.
				using (DirectoryEntry deUser = Search.ForDirectoryEntry("objectSid", this.ObjectSIDString)) {
					deUser.MoveTo(NewContainer);
					deUser.CommitChanges();
				}
			} catch {
				throw;
			}
		}

		/// <summary>
		/// Local Use Only Function for saving properties loaded.
		/// </summary>
		/// <param name="Key">Property loaded.</param>
		private void SetPropertyLoaded(string Key) {
			// The check keeps each key listed only once, however often it is set.
			if (!_PropertiesLoaded.Contains(Key)) {
				_PropertiesLoaded.Add(Key);
			}
		}
		/// <summary>
		/// Local Use Only Function to save the new values loaded to a ActiveDirectory.DirectoryEntry (user object reference).
		/// </summary>
		/// <param name="deUser">DirectoryEntry</param>
		/// <param name="Key">string</param>
		/// <param name="Value">object</param>
		private void SetPropertyValue(DirectoryEntry deUser, string Key, object Value) {
			try {
				// Standard Setter for Setting values in the.
				// Handles clearing when blank string or null is used.
				if (Value != null
						&& Value.GetType() == typeof(string)
						&& string.IsNullOrEmpty(Convert.ToString(Value).Trim())) {
					Value = null;
				}

				// This is the correct way to pass a null value to DirectoryEntry object.
				if (deUser.Properties.Contains(Key)) {
					if (Value != null) {
						deUser.Properties[Key].Value = Value;
					} else {
						deUser.Properties[Key].Clear();
					}
				} else {
					if (Value != null) {
						deUser.Properties[Key].Add(Value);
					}
				}
			} catch (Exception ex) {
				// The message carries the key and the value after the blank-to-null conversion,
				// and the original error is kept as the inner exception.
				throw new Exception(string.Format("Set Key/Value Failed ({0},{1})", Key, Value), ex);
			}
		}

		/// <summary>
		/// Local Use Only Function to read a 64-bit directory value. Search results hold it as a long,
		/// but a DirectoryEntry holds it as an IADsLargeInteger object, which Convert cannot read, so
		/// its two halves are joined instead.
		/// </summary>
		/// <param name="Value">long, IADsLargeInteger or null (read as 0)</param>
		private static long LargeIntegerToInt64(object Value) {
			if (Value == null || Value is IConvertible) {
				return Convert.ToInt64(Value);
			}
			Type type = Value.GetType();
			long high = (int)type.InvokeMember("HighPart", BindingFlags.GetProperty, null, Value, null);
			uint low = (uint)(int)type.InvokeMember("LowPart", BindingFlags.GetProperty, null, Value, null);
			return (high << 32) | low;
		}

		#region Helper Functions
		/// <summary>
		/// Local Use Only Function to preset a group from a ActiveDirectory.ResultPropertyCollection for assignment
		/// to the internal this[...] dictionary values for the user object.
		/// </summary>
		/// <param name="Collection">ActiveDirectory.ResultPropertyCollection</param>
		internal void PopulateFields(ResultPropertyCollection Collection) {
			if (Collection.Contains("userAccountControl")) {
				// The directory value must be an int for this unboxing to work; a null value
				// becomes 0.
				AccountControl = (int?)Collection["userAccountControl"][0] ?? 0;
			}
			if (Collection.Contains("assistant")) {
				this.Assistant = Collection["assistant"][0] as string;
			}
			if (Collection.Contains("mobile")) {
				this.CellPhone = Collection["mobile"][0] as string;
			}
			if (Collection.Contains("whenChanged")) {
				// The value is converted to local time before it is stored, so Changed and Created
				// are local times, not UTC.
				this.Changed = Convert.ToDateTime(Collection["whenChanged"][0]).ToLocalTime();
			}
			if (Collection.Contains("l")) {
				this.City = Collection["l"][0] as string;
			}
			if (Collection.Contains("cn")) {
				this.CommonName = Collection["cn"][0] as string;
			}
			if (Collection.Contains("company")) {
				this.Company = Collection["company"][0] as string;
			}
			if (Collection.Contains("whenCreated")) {
				this.Created = Convert.ToDateTime(Collection["whenCreated"][0]).ToLocalTime();
			}
			if (Collection.Contains("department")) {
				this.Department = Collection["department"][0] as string;
			}
			if (Collection.Contains("description")) {
				this.Description = Collection["description"][0] as string;
			}
			if (Collection.Contains("distinguishedName")) {
				this.DistinguishedName = Collection["distinguishedName"][0] as string;
				// Calculate the path (distinguished name - domain name converted to path)
				this.Path = CalculatePath();
			}
			if (Collection.Contains("mail")) {
				this.EmailAddress = Collection["mail"][0] as string;
			}
			if (Collection.Contains("employeeId")) {
				this.EmployeeID = Collection["employeeId"][0] as string;
			}
			if (Collection.Contains("facsimileTelephoneNumber")) {
				this.FaxNumber = Collection["facsimileTelephoneNumber"][0] as string;
			}
			if (Collection.Contains("givenName")) {
				this.FirstName = Collection["givenName"][0] as string;
			}
			if (Collection.Contains("displayName")) {
				this.FullDisplayName = Collection["displayName"][0] as string;
			}
			if (Collection.Contains("homeDirectory")) {
				this.HomeDirectory = Collection["homeDirectory"][0] as string;
			}
			if (Collection.Contains("homeDrive")) {
				this.HomeDrive = Collection["homeDrive"][0] as string;
			}
			if (Collection.Contains("homePhone")) {
				this.HomePhone = Collection["homePhone"][0] as string;
			}
			if (Collection.Contains("sn")) {
				this.LastName = Collection["sn"][0] as string;
			}
			if (Collection.Contains("logonCount")) {
				this.LogonCount = (int?)Collection["logonCount"][0] ?? -1;
			}
			if (Collection.Contains("memberOf")) {
				this.MemberOf = new List<string>();
				foreach (string s in Collection["memberOf"]) {
					// Only the value of the first name component is kept. For example,
					// "CN=Sales,OU=Groups,DC=example,DC=com" gives start = 3 and the first comma
					// at 8, so length = 5 and the result is "Sales". The search starts at index 1.
					// An escaped comma is part of the value, and the escapes are taken off, so
					// "CN=Team\, East,OU=Groups,..." gives "Team, East".
					int start = s.IndexOf("=", 1) + 1;
					int length = Regex.Match(s, @"(?<!\\),").Index - start;
					MemberOf.Add(Regex.Replace(s.Substring(start, length), @"\\(.)", "$1"));
				}
			}
			if (Collection.Contains("initials")) {
				this.MiddleInitial = Collection["initials"][0] as string;
			}
			if (Collection.Contains("info")) {
				this.Notes = Collection["info"][0] as string;
			}
			if (Collection.Contains("objectGuid")) {
				this.ObjectGUID = Collection["objectGuid"][0] as byte[];
				// Calculate the object guid for the user.
				this.ObjectGUIDString = Methods.ConvertBytesToStringGUID(ObjectGUID);
			}
			if (Collection.Contains("objectSid")) {
				this.ObjectSID = Collection["objectSid"][0] as byte[];
				// Calculate the object SID
				this.ObjectSIDString = Methods.ConvertBytesToStringSid(ObjectSID);
			}
			if (Collection.Contains("physicalDeliveryOfficeName")) {
				this.Office = Collection["physicalDeliveryOfficeName"][0] as string;
			}
			if (Collection.Contains("pwdLastSet")) {
				// Any non-zero value, including a real timestamp, is recorded as -1. Only 0, read
				// as the directory's 64-bit large integer, maps to 0.
				this.PasswordLastSet = (Convert.ToInt64(Collection["pwdLastSet"][0]) == 0) ? 0 : -1;
			}
			if (Collection.Contains("accountExpires")) {   //IF members dictionary contains the accountExpires
				long longaccountexpires = Convert.ToInt64(Collection["accountExpires"][0]);
				// Zero, negative values and values above the upper bound all become
				// DateTime.MaxValue, since 0 also means never expires. In-range values are
				// converted from file time to local time, and .Date drops the time of day.
				if (longaccountexpires <= 0 || longaccountexpires > 2650467743999999999) {
					this.AccountExpires = DateTime.MaxValue;
				} else {
					this.AccountExpires = DateTime.FromFileTime(longaccountexpires).Date;
				}
			}

			if (Collection.Contains("postOfficeBox")) {
				this.POBox = Collection["postOfficeBox"][0] as string;
			}
			if (Collection.Contains("primaryGroupID")) {
				this.PrimaryGroupID = (int?)Collection["primaryGroupID"][0] ?? 0;
			}
			if (Collection.Contains("profilePath")) {
				this.ProfilePath = Collection["profilePath"][0].ToString();
			}
			if (Collection.Contains("sAMAccountName")) {
				this.SAMAccountName = Collection["sAMAccountName"][0] as string;
			}
			if (Collection.Contains("scriptPath")) {
				this.ScriptPath = Collection["scriptPath"][0] as string;
			}
			if (Collection.Contains("st")) {
				this.State = Collection["st"][0] as string;
			}
			if (Collection.Contains("streetAddress")) {
				this.StreetAddress = Collection["streetAddress"][0] as string;
			}
			if (Collection.Contains("userPrincipalName")) {
				this.UserPrincipalName = Collection["userPrincipalName"][0] as string;
			}
			if (Collection.Contains("postalCode")) {
				this.ZipCode = Collection["postalCode"][0] as string;
			}
		}
		/// <summary>
		/// Local Use Only Function to preset a group from a ActiveDirectory.PropertyCollection for assignment
		/// to the internal this[...] dictionary values for the user object.
		/// </summary>
		/// <param name="Collection">ActiveDirectory.PropertyCollection</param>
		private void PopulateFields(PropertyCollection Collection) {
			if (Collection.Contains("userAccountControl")) {
				AccountControl = (int?)Collection["userAccountControl"][0] ?? 0;
			}
			if (Collection.Contains("assistant")) {
				this.Assistant = Collection["assistant"][0] as string;
			}
			if (Collection.Contains("mobile")) {
				this.CellPhone = Collection["mobile"][0] as string;
			}
			if (Collection.Contains("whenChanged")) {
				this.Changed = Convert.ToDateTime(Collection["whenChanged"][0]).ToLocalTime();
			}
			if (Collection.Contains("l")) {
				this.City = Collection["l"][0] as string;
			}
			if (Collection.Contains("cn")) {
				this.CommonName = Collection["cn"][0] as string;
			}
			if (Collection.Contains("company")) {
				this.Company = Collection["company"][0] as string;
			}
			if (Collection.Contains("whenCreated")) {
				this.Created = Convert.ToDateTime(Collection["whenCreated"][0]).ToLocalTime();
			}
			if (Collection.Contains("department")) {
				this.Department = Collection["department"][0] as string;
			}
			if (Collection.Contains("description")) {
				this.Description = Collection["description"][0] as string;
			}
			if (Collection.Contains("distinguishedName")) {
				this.DistinguishedName = Collection["distinguishedName"][0] as string;
				// Calculate the path (distinguished name - domain name converted to path)
				this.Path = CalculatePath();
			}
			if (Collection.Contains("mail")) {
				this.EmailAddress = Collection["mail"][0] as string;
			}
			if (Collection.Contains("employeeId")) {
				this.EmployeeID = Collection["employeeId"][0] as string;
			}
			if (Collection.Contains("facsimileTelephoneNumber")) {
				this.FaxNumber = Collection["facsimileTelephoneNumber"][0] as string;
			}
			if (Collection.Contains("givenName")) {
				this.FirstName = Collection["givenName"][0] as string;
			}
			if (Collection.Contains("displayName")) {
				this.FullDisplayName = Collection["displayName"][0] as string;
			}
			if (Collection.Contains("homeDirectory")) {
				this.HomeDirectory = Collection["homeDirectory"][0] as string;
			}
			if (Collection.Contains("homeDrive")) {
				this.HomeDrive = Collection["homeDrive"][0] as string;
			}
			if (Collection.Contains("homePhone")) {
				this.HomePhone = Collection["homePhone"][0] as string;
			}
			if (Collection.Contains("sn")) {
				this.LastName = Collection["sn"][0] as string;
			}
			if (Collection.Contains("logonCount")) {
				this.LogonCount = (int?)Collection["logonCount"][0] ?? -1;
			}
			if (Collection.Contains("memberOf")) {
				this.MemberOf = new List<string>();
				foreach (string s in Collection["memberOf"]) {
					// Same first-component parsing as the search-result overload:
					// "CN=Sales,OU=Groups,..." gives "Sales".
					int start = s.IndexOf("=", 1) + 1;
					int length = Regex.Match(s, @"(?<!\\),").Index - start;
					MemberOf.Add(Regex.Replace(s.Substring(start, length), @"\\(.)", "$1"));
				}
			}
			if (Collection.Contains("initials")) {
				this.MiddleInitial = Collection["initials"][0] as string;
			}
			if (Collection.Contains("info")) {
				this.Notes = Collection["info"][0] as string;
			}
			if (Collection.Contains("objectGuid")) {
				this.ObjectGUID = Collection["objectGuid"][0] as byte[];
				// Calculate the object guid for the user.
				this.ObjectGUIDString = Methods.ConvertBytesToStringGUID(ObjectGUID);
			}
			if (Collection.Contains("objectSid")) {
				this.ObjectSID = Collection["objectSid"][0] as byte[];
				// Calculate the object SID
				this.ObjectSIDString = Methods.ConvertBytesToStringSid(ObjectSID);
			}
			if (Collection.Contains("physicalDeliveryOfficeName")) {
				this.Office = Collection["physicalDeliveryOfficeName"][0] as string;
			}
			if (Collection.Contains("pwdLastSet")) {
				// Same collapse as above: only 0 stays 0, and everything else becomes -1.
				this.PasswordLastSet = (LargeIntegerToInt64(Collection["pwdLastSet"][0]) == 0) ? 0 : -1;
			}
			if (Collection.Contains("accountExpires")) {   //IF members dictionary contains the accountExpires
				long longaccountexpires = LargeIntegerToInt64(Collection["accountExpires"][0]);
				// Same range rule as above: values out of range mean no expiry.
				if (longaccountexpires <= 0 || longaccountexpires > 2650467743999999999) {
					this.AccountExpires = DateTime.MaxValue;
				} else {
					this.AccountExpires = DateTime.FromFileTime(longaccountexpires).Date;
				}
			}

			if (Collection.Contains("postOfficeBox")) {
				this.POBox = Collection["postOfficeBox"][0] as string;
			}
			if (Collection.Contains("primaryGroupID")) {
				this.PrimaryGroupID = (int?)Collection["primaryGroupID"][0] ?? 0;
			}
			if (Collection.Contains("profilePath")) {
				this.ProfilePath = Collection["profilePath"][0] as string;
			}
			if (Collection.Contains("sAMAccountName")) {
				this.SAMAccountName = Collection["sAMAccountName"][0] as string;
			}
			if (Collection.Contains("scriptPath")) {
				this.ScriptPath = Collection["scriptPath"][0] as string;
			}
			if (Collection.Contains("st")) {
				this.State = Collection["st"][0] as string;
			}
			if (Collection.Contains("streetAddress")) {
				this.StreetAddress = Collection["streetAddress"][0] as string;
			}
			if (Collection.Contains("userPrincipalName")) {
				this.UserPrincipalName = Collection["userPrincipalName"][0] as string;
			}
			if (Collection.Contains("postalCode")) {
				this.ZipCode = Collection["postalCode"][0] as string;
			}
		}
		/// <summary>
		/// Local Use Only Function to calculate the user account "path" based on the DN String value and
		/// returns it to the caller for saving and assigning in the object.
		/// </summary>
		/// <returns>
		/// string string_path 
		///  = String value of the path from the Distinguished Name.
		/// </returns>
		private string CalculatePath() {
			StringBuilder path = new StringBuilder();
			List<string> splitPath = new List<string>();
			if (!string.IsNullOrEmpty(DistinguishedName)) {

				// split into seperate components to reformat them
				splitPath.AddRange(DistinguishedName.Split(','));

				// need to be sorted in REVERSE (why? because microsoft)
				splitPath.Reverse();

				// split on the '=' to just return a flat domain\xxxxx\xxxxxx path (dn to path conversion)
				foreach (string splitItem in splitPath) {
					if (path.Length > 0) {
						path.Append(@"\");
					}
					path.Append(splitItem.Trim().Substring(splitItem.IndexOf('=') + 1));
				}

			}

			return path.ToString();
		}
		/// <summary>
		/// Local Use Only Function to collect the named group together with all the groups
		/// it is nested in, recursively.
		/// </summary>
		/// <param name="GroupName">Common name of the group to start from.</param>
		/// <param name="Visited">Groups already expanded, so a nesting cycle ends there.</param>
		private List<string> PopulateMemberOf(string GroupName, List<string> Visited) {
			List<string> groupMembers = new List<string>();

			// Groups are looked up by cn. Each parent group is expanded depth-first before the
			// group itself is added, and duplicates are skipped, so the list is ordered from the
			// outermost groups to the starting group. A group that cannot be found, or that was
			// already expanded, gives an empty list.
			if (Visited.Contains(GroupName)) {
				return groupMembers;
			}
			Visited.Add(GroupName);
			Group group = Search.ForGroup("cn", GroupName);
			if (group == null) {
				return groupMembers;
			}
			foreach (string groupMember in group.MemberOf) {
				List<string> nestedGroups = PopulateMemberOf(Search.ForGroupName(groupMember), Visited);
				foreach (string nestedGroup in nestedGroups) {
					if (!groupMembers.Contains(nestedGroup)) {
						groupMembers.Add(nestedGroup);
					}
				}
			}

			// The starting group is added last. It is already visited, so no nested list holds it.
			groupMembers.Add(GroupName);

			return groupMembers;
		}

		/// <summary>
		/// Gets the relative identifier of the primary group of the user.
		/// </summary>
		internal int PrimaryGroupID {
			get {
				return (int)(this["primaryGroupID"] ?? 0);
			}

			private set {
				this["primaryGroupID"] = value;
			}
		}

		/// <summary>
		/// Constant strings for use in retrieving and assigning values to and from the user object and the
		/// ActiveDirectory through methods in User Class, Search Class, and Methods Class.
		/// </summary>
		public class Properties {
			/// <summary>
			/// AD Equiv.: <b>userAccountControl</b> (int)
			/// </summary>
			public const string ACCOUNTCONTROL = "userAccountControl";
			/// <summary>
			/// AD Equiv.: <b>assistant</b> (string)
			/// </summary>
			public const string ASSISTANT = "assistant";
			/// <summary>
			/// AD Equiv.: <b>mobile</b> (string)
			/// </summary>
			public const string CELLPHONE = "mobile";
			/// <summary>
			/// AD Equiv.: <b>whenChanged</b> (DateTime)
			/// </summary>
			public const string CHANGED = "whenChanged";
			/// <summary>
			/// AD Equiv.: <b>l</b> (string)
			/// </summary>
			public const string CITY = "l";
			/// <summary>
			/// AD Equiv.: <b>cn</b> (string)
			/// </summary>
			public const string COMMONNAME = "cn";
			/// <summary>
			/// AD Equiv.: <b>company</b> (string)
			/// </summary>
			public const string COMPANY = "company";
			/// <summary>
			/// AD Equiv.: <b>whenCreated</b> (DateTime)
			/// </summary>
			public const string CREATED = "whenCreated";
			/// <summary>
			/// AD Equiv.: <b>department</b> (string)
			/// </summary>
			public const string DEPARTMENT = "department";
			/// <summary>
			/// AD Equiv.: <b>description</b> (string)
			/// </summary>
			public const string DESCRIPTION = "description";
			/// <summary>
			/// AD Equiv.: <b>distinguishedName</b> (string)
			/// </summary>
			public const string DISTINGUISHEDNAME = "distinguishedName";
			/// <summary>
			/// AD Equiv.: <b>mail</b> (string)
			/// </summary>
			public const string EMAILADDRESS = "mail";
			/// <summary>
			/// AD Equiv.: <b>employeeId</b> (string)
			/// </summary>
			public const string EMPLOYEEID = "employeeId";
			/// <summary>
			/// AD Equiv.: <b>facsimileTelephoneNumber</b> (string)
			/// </summary>
			public const string FAXNUMBER = "facsimileTelephoneNumber";
			/// <summary>
			/// AD Equiv.: <b>givenName</b> (string)
			/// </summary>
			public const string FIRSTNAME = "givenName";
			/// <summary>
			/// AD Equiv.: <b>displayName</b> (string)
			/// </summary>
			public const string FULLDISPLAYNAME = "displayName";
			/// <summary>
			/// AD Equiv.: <b>homeDirectory</b> (string)
			/// </summary>
			public const string HOMEDIRECTORY = "homeDirectory";
			/// <summary>
			/// AD Equiv.: <b>homeDrive</b> (string)
			/// </summary>
			public const string HOMEDRIVE = "homeDrive";
			/// <summary>
			/// AD Equiv.: <b>homePhone</b> (string)
			/// </summary>
			public const string HOMEPHONE = "homePhone";
			/// <summary>
			/// AD Equiv.: <b>sn</b> (string)
			/// </summary>
			public const string LASTNAME = "sn";
			/// <summary>
			/// AD Equiv.: <b>logonCount</b> (int)
			/// </summary>
			public const string LOGONCOUNT = "logonCount";
			/// <summary>
			/// AD Equiv.: <b>primaryGroupID</b> (int)
			/// </summary>
			public const string PRIMARYGROUPID = "primaryGroupID";
			/// <summary>
			/// AD Equiv.: <b>memberOf</b> (List&lt;string&gt;)
			/// </summary>
			public const string MEMBEROF = "memberOf";
			/// <summary>
			/// AD Equiv.: <b>initials</b> (string)
			/// </summary>
			public const string MIDDLEINITAL = "initials";
			/// <summary>
			/// AD Equiv.: <b>info</b> (string)
			/// </summary>
			public const string NOTES = "info";
			/// <summary>
			/// AD Equiv.: <b>objectGuid</b> (byte[])
			/// </summary>
			public const string OBJECTGUID = "objectGuid";
			/// <summary>
			/// AD Equiv.: <b>objectSid</b> (byte[])
			/// </summary>
			public const string OBJECTSID = "objectSid";
			/// <summary>
			/// AD Equiv.: <b>physicalDeliveryOfficeName</b> (string)
			/// </summary>
			public const string OFFICE = "physicalDeliveryOfficeName";
			/// <summary>
			/// AD Equiv.: <b>pwdLastSet</b> (int [either 0|-1])
			/// </summary>
			public const string PASSWORDLASTSET = "pwdLastSet";
			/// <summary>
			/// AD Equiv.: <b>accountExpires</b> (int)
			/// </summary>
			public const string ACCOUNTEXPIRES = "accountExpires";
			/// <summary>
			/// AD Equiv.: <b>postOfficeBox</b> (string)
			/// </summary>
			public const string POBOX = "postOfficeBox";
			/// <summary>
			/// AD Equiv.: <b>profilePath</b> (string)
			/// </summary>
			public const string PROFILEPATH = "profilePath";
			/// <summary>
			/// AD Equiv.: <b>sAMAccountName</b> (string)
			/// </summary>
			public const string SAMACCOUNTNAME = "sAMAccountName";
			/// <summary>
			/// AD Equiv.: <b>scriptPath</b> (string)
			/// </summary>
			public const string SCRIPTPATH = "scriptPath";
			/// <summary>
			/// AD Equiv.: <b>st</b> (string)
			/// </summary>
			public const string STATE = "st";
			/// <summary>
			/// AD Equiv.: <b>streetAddress</b> (string)
			/// </summary>
			public const string STREETADDRESS = "streetAddress";
			/// <summary>
			/// AD Equiv.: <b>tokenGroups</b> (List&lt;string&gt;)
			/// </summary>
			public const string TOKENGROUPS = "tokenGroups";
			/// <summary>
			/// AD Equiv.: <b>userPrincipalName</b> (string)
			/// </summary>
			public const string USERPRINCIPALNAME = "userPrincipalName";
			/// <summary>
			/// AD Equiv.: <b>postalCode</b> (string)
			/// </summary>
			public const string ZIPCODE = "postalCode";
			/// <summary>
			/// AD Equiv.: <b>FLAG_DISABLEACCOUNT</b> Account Control Flag.
			/// </summary>
			public const int FLAG_DISABLEACCOUNT = 2;
			/// <summary>
			/// AD Equiv.: <b>FLAG_NORMALACCOUNT</b> Account Control Flag.
			/// </summary>
			public const int FLAG_NORMALACCOUNT = 512;
			/// <summary>
			/// AD Equiv.: <b>FLAG_DONTEXPIREPASSWORD</b> Account Control Flag.
			/// </summary>
			public const int FLAG_DONTEXPIREPASSWORD = 65536;
			/// <summary>
			/// <b>Derived</b> From: OBJECTGUID
			/// </summary>
			public const string OBJECTGUIDSTRING = "objectGuidString";
			/// <summary>
			/// <b>Derived</b> From: OBJECTSID
			/// </summary>
			public const string OBJECTSIDSTRING = "objectSidString";
			/// <summary>
			/// <b>Derived</b> From: DISTINGUISHEDNAME and Domain Forest Extracted Path
			/// </summary>
			public const string PATH = "Path";
		}
		#endregion

		#region Static Helper Functions
		/// <summary>
		/// Function to get a list of the user's groups that this user is a member of, including those
		///  that are not directly stated.
		/// </summary>
		/// <param name="ObjectSIDString">
		/// string
		///  = Object SID string of the user account to check.
		/// </param>
		/// <returns>
		/// List&lt;string&gt; returnGroups
		///  = List of Group Names for the user.
		/// </returns>
		public static List<string> GetTokenGroups(string ObjectSIDString) {
			List<string> returnGroups = new List<string>();
			try {
				using (DirectoryEntry deUser = Search.ForDirectoryEntry("objectSid", ObjectSIDString)) {
					// Need to refresh the cache to load the TokenGroups Collection Property.
					deUser.RefreshCache(new string[] { "tokenGroups" });

					if (deUser.Properties.Contains("tokenGroups")
							&& deUser.Properties["tokenGroups"] != null) {
						foreach (byte[] bGroup in deUser.Properties["tokenGroups"]) {
							string sidString = Methods.ConvertBytesToStringSid(bGroup);
							string groupName = Search.ForGroupName(sidString);
							// SIDs that cannot be resolved to a group name are dropped from the
							// result rather than reported.
							if (!string.IsNullOrEmpty(groupName)) {
								returnGroups.Add(groupName);
							}
						}
					}
				}
			} catch {
				throw;
			}
			return returnGroups;
		}
		/// <summary>
		/// Function to set a new password for the user.  Runs under the credentials of the current
		/// hosting process and will return an exception to the caller on any detected failure.
		/// The password policy is checked server side.
		/// </summary>
		/// <param name="ObjectSIDString">
		/// string
		///  = User object SID string in order to re-base the user instance from reloading the DirectoryEntry.
		/// </param>
		/// <param name="NewPassword">
		/// string
		///  = New password to set for the user represented by the user object SID above.
		/// </param>
		public static void SetPassword(string ObjectSIDString, string NewPassword) {
			try {
				// An empty or null password is rejected before any directory lookup is made.
				if (!string.IsNullOrEmpty(NewPassword)) {
					using (DirectoryEntry deUser = Search.ForDirectoryEntry("objectSid", ObjectSIDString)) {
						if (deUser == null) {
							throw new Exception("System Error: Reloading User Object Failed.");
						}
						// Sets the password.
						deUser.Invoke("SetPassword", new object[] { NewPassword });
						deUser.CommitChanges();
					}
				} else {
					throw new Exception("Password Cannot Be Null");
				}
			} catch {
				throw;
			}
		}
		/// <summary>
		/// Function to set the flag for the user to allow/disallow password changes by anyone.
		/// </summary>
		/// <param name="ObjectSIDString">
		/// string
		///  = Object SID String for the user  account to refresh it in case of updates not pushed to the server
		///  by the last saved changeset by the caller.
		/// </param>
		/// <param name="Value">
		/// bool
		///  = TRUE/FALSE to disallow/allow.
		/// </param>
		public static void SetFlag_CannotChangePassword(string ObjectSIDString, bool Value) {
			Guid changePasswordGuid = new Guid("{AB721A53-1E2F-11D0-9819-00AA0040529B}");
			bool isModified = false;
			try {
				using (DirectoryEntry deUser = Search.ForDirectoryEntry("objectSid", ObjectSIDString)) {
					ActiveDirectorySecurity sec = deUser.ObjectSecurity;
					// Both explicit and inherited rules are read, with identities translated to
					// account names, so the comparisons below can match "Everyone", in any case,
					// and "NT AUTHORITY\SELF".
					AuthorizationRuleCollection rules = sec.GetAccessRules(true, true, typeof(NTAccount));
					foreach (ActiveDirectoryAccessRule ace in rules) {
						// Only the ACEs for the change password right are of interest.
						if (ace.ObjectType == changePasswordGuid) {
							// If the ACE for the user object has the Deny of the objectType for change password
							// we change the accesscontrol type based on the Value parameter / boolean setting
							// from TRUE/FALSE.
							if (string.Equals(ace.IdentityReference.Value, "EVERYONE", StringComparison.OrdinalIgnoreCase) || ace.IdentityReference.Value == @"NT AUTHORITY\SELF") {
								// A Deny rule is rebuilt with the same identity, rights, object
								// type and inheritance as the matched rule. Value true adds that
								// Deny, and false removes it.
								ActiveDirectoryAccessRule modifiedRule = new ActiveDirectoryAccessRule(
														ace.IdentityReference,
														ace.ActiveDirectoryRights,
														AccessControlType.Deny,
														ace.ObjectType,
														ace.InheritanceType);

								if (!sec.ModifyAccessRule(
										Value ? AccessControlModification.Add : AccessControlModification.Remove,
										modifiedRule,
										out isModified)) {
									// When this throws, the security descriptor is never written
									// back, because the commit below is not reached.
									throw new Exception("ACE Not Modified: (" + ace.IdentityReference.Value + ")");
								}
							}
						}
					}
					// The modified descriptor has to be assigned back to ObjectSecurity before the
					// commit, or the change is not saved.
					deUser.ObjectSecurity = sec;
					deUser.CommitChanges();
				}
			} catch {
				throw;
			}
		}
		/// <summary>
		/// Function to create a user inside Active Directory.
		/// </summary>
		/// <param name="Container">
		/// DirectoryEntry
		///  = DirectoryEntry for Container you are querying for adding this user.
		/// </param>
		/// <param name="CommonName">
		/// string
		///  = Common Name to set the user instance to of the object.
		/// </param>
		/// <param name="NewPassword">
		/// string
		///  = Initial password to set for the new user.
		/// </param>
		/// <returns>
		/// User userObject
		///  = User object instance of the User that was created in Active Directory.
		/// </returns>
		public static User Create(DirectoryEntry Container, string CommonName, string NewPassword) {
			string objectSID = null;
			try {
				// All three inputs are checked before anything is created in the directory.
				if (Container == null) {
					throw new Exception("Must specify a Container OU for User Creation.");
				}
				if (string.IsNullOrEmpty(CommonName)) {
					throw new Exception("Must specify a 'CommonName' for User Creation.");
				}
				if (string.IsNullOrEmpty(NewPassword)) {
					throw new Exception("Must specify a 'NewPassword' for User Creation.");
				}
				// The new child is named "CN=" plus CommonName and has the "User" class. It is
				// committed first, since SetPassword needs the entry to exist on the server.
				using (DirectoryEntry deUser = Container.Children.Add("CN=" + CommonName, "User")) {
					deUser.CommitChanges();
					deUser.Invoke("SetPassword", new object[] { NewPassword });
					deUser.CommitChanges();
					// objectSid is assigned by the server, so the cache is refreshed after the
					// commit to read it back.
					deUser.RefreshCache(new string[] { "objectSid" });
					objectSID = Methods.ConvertBytesToStringSid((byte[])deUser.Properties["objectSid"].Value);
				}
				// The user is reloaded through a search by SID, so the returned object holds the
				// server's values, not local defaults.
				User userObject = Search.ForUser("objectSid", objectSID);
				return userObject;
			} catch (Exception ex) {
				// Every failure, including the argument checks above, is wrapped as "Create
				// Error." with the cause as the inner exception.
				throw new Exception("Create Error.", ex);
			}
		}
		#endregion
	}
}
