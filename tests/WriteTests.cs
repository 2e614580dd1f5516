/*
 * Integration tests against a directory under DC=example,DC=test that create users and groups
 * through the library's User, Group and Search types, change them, and then read them back to
 * check what the directory stored. The helpers build LDAP paths, create groups straight through
 * DirectoryEntry, and reload users by SID. Each test rereads objects after saving, so its
 * assertions check stored values rather than the in-memory objects that made the changes.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using PelveTra.ActiveDirectory;
using Xunit;

namespace PelveTra.Tests
{
	/// <summary>
	/// The jobs that write. Each test makes its own user or group first.
	/// </summary>
	public class WriteTests
	{
		/// <summary>
		/// Initial password for every user created here; the SetPassword test replaces it.
		/// </summary>
		const string Password = "N3w!Passw0rd";
		/// <summary>
		/// Compared with each rule's ObjectType in DeniedChangePassword to pick out the relevant
		/// deny rules.
		/// </summary>
		static readonly Guid ChangePassword = new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b");

		static DirectoryEntry Container(string dn)
		{
			return new DirectoryEntry("LDAP://" + dn + ",DC=example,DC=test");
		}

		/// <summary>
		/// Finds the user again by SID string; the SID stays the same across renames and moves,
		/// while the DN changes.
		/// </summary>
		static User Reload(User user)
		{
			return Search.ForUser("objectSid", user.ObjectSIDString);
		}

		/// <summary>
		/// Creates the group with all given member DNs in one commit and returns a DN built from
		/// the name rather than read back, so the name must already be escaped, as in "Team\,
		/// East".
		/// </summary>
		static string AddGroup(string name, params string[] members)
		{
			using (DirectoryEntry entry = Container("CN=Users").Children.Add("CN=" + name, "group"))
			{
				foreach (string member in members)
					entry.Properties["member"].Add(member);
				entry.CommitChanges();
			}
			return "CN=" + name + ",CN=Users,DC=example,DC=test";
		}

		[Fact]
		public void CreateReturnsTheNewUser()
		{
			User user = User.Create(Container("CN=Users"), "Carol Create", Password);
			Assert.Equal("Carol Create", user.CommonName);
			Assert.StartsWith("S-1-5-21-", user.ObjectSIDString);
			using (DirectoryEntry entry = Search.ForDirectoryEntry("objectSid", user.ObjectSIDString))
			{
				// 0 means never expires too.
				entry.Properties["accountExpires"].Value = 0;
				entry.CommitChanges();
				// A User built from the same entry must read the zero just committed as
				// DateTime.MaxValue.
				Assert.Equal(DateTime.MaxValue, new User(entry).AccountExpires);
			}
			Assert.Equal(DateTime.MaxValue, Reload(user).AccountExpires);
			// An empty common name makes Create throw a plain Exception with this message.
			Assert.Equal("Create Error.", Assert.Throws<Exception>(() => User.Create(Container("CN=Users"), "", Password)).Message);
		}

		[Fact]
		public void SaveChangesWritesWhatChanged()
		{
			User user = User.Create(Container("CN=Users"), "Dave Save", Password);
			user.Notes = "To be cleared";
			user.SaveChanges();
			Assert.Equal("To be cleared", Reload(user).Notes);

			user = Reload(user);
			user.City = "Leeds";
			user.Department = "Finance";
			// Setting Notes to an empty string is expected to come back as null, so an empty value
			// clears the attribute.
			user.Notes = "";
			user.Enabled = true;
			user.PasswordNeverExpires = true;
			user.MustChangePasswordOnNextLogon = true;
			user.CommonName = "Dave Renamed";
			user.SaveChanges();

			User saved = Reload(user);
			Assert.Equal("Leeds", saved.City);
			Assert.Equal("Finance", saved.Department);
			Assert.Null(saved.Notes);
			Assert.True(saved.Enabled);
			Assert.True(saved.PasswordNeverExpires);
			Assert.True(saved.MustChangePasswordOnNextLogon);
			Assert.Equal("Dave Renamed", saved.CommonName);
			// A new CN changes only the first RDN; the user stays in CN=Users.
			Assert.Equal("CN=Dave Renamed,CN=Users,DC=example,DC=test", saved.DistinguishedName);
		}

		[Fact]
		public void MoveToPutsTheUserInTheContainer()
		{
			User user = User.Create(Container("CN=Users"), "Erin Move", Password);
			user.MoveTo(Container("OU=Staff"));
			User moved = Reload(user);
			Assert.Equal("CN=Erin Move,OU=Staff,DC=example,DC=test", moved.DistinguishedName);
			// Path lists the domain components in reverse (test, example), then the containers,
			// then the CN.
			Assert.Equal(@"test\example\Staff\Erin Move", moved.Path);
		}

		[Fact]
		public void SetPasswordChangesTheLogin()
		{
			User user = User.Create(Container("CN=Users"), "Frank Password", Password);
			user.SAMAccountName = "frank";
			user.Enabled = true;
			user.SaveChanges();
			User.SetPassword(user.ObjectSIDString, "Fr4nk!Passw0rd");
			// Logs in with the sAMAccountName set above and the new password.
			Assert.True(Methods.Authenticate("frank", "Fr4nk!Passw0rd"));
			Assert.Equal("Password Cannot Be Null", Assert.Throws<Exception>(() => User.SetPassword(user.ObjectSIDString, "")).Message);
		}

		[Fact]
		public void CannotChangePasswordDeniesEveryoneAndSelf()
		{
			User user = User.Create(Container("CN=Users"), "Gina Flag", Password);
			User.SetFlag_CannotChangePassword(user.ObjectSIDString, true);
			// The names are sorted before they are compared, so the order of the rules does not
			// matter.
			Assert.Equal(new[] { "Everyone", @"NT AUTHORITY\SELF" }, DeniedChangePassword(user));
			User.SetFlag_CannotChangePassword(user.ObjectSIDString, false);
			Assert.Empty(DeniedChangePassword(user));
		}

		/// <summary>
		/// Reads explicit and inherited rules as NTAccount names, keeps the Deny rules for the
		/// ChangePassword object type, and returns the identities sorted.
		/// </summary>
		static string[] DeniedChangePassword(User user)
		{
			using (DirectoryEntry entry = Search.ForDirectoryEntry("objectSid", user.ObjectSIDString))
			{
				return entry.ObjectSecurity.GetAccessRules(true, true, typeof(NTAccount)).Cast<ActiveDirectoryAccessRule>()
					.Where(r => r.AccessControlType == AccessControlType.Deny && r.ObjectType == ChangePassword)
					.Select(r => r.IdentityReference.Value).OrderBy(n => n).ToArray();
			}
		}

		[Fact]
		public void UserGroupsEndAtACycleAndKeepEscapedCommas()
		{
			User user = User.Create(Container("CN=Users"), "Hank Groups", Password);
			string ringOne = AddGroup("Ring One", user.DistinguishedName);
			Group one = Search.ForGroup("cn", "Ring One");
			// Ring Two holds Ring One, and Ring One now holds Ring Two, which makes a membership
			// cycle that Groups must stop at.
			one.AddMember(AddGroup("Ring Two", ringOne));
			one.SaveChanges();
			// The comma in the RDN is escaped, and Groups is expected to return it without the
			// backslash.
			AddGroup(@"Team\, East", user.DistinguishedName);
			Assert.Equal(new[] { "Ring One", "Ring Two", "Team, East" }, Reload(user).Groups.OrderBy(g => g));
		}

		[Fact]
		public void GroupSaveChangesWritesMembersAndName()
		{
			AddGroup("Project");
			const string Bob = "CN=bob,CN=Users,DC=example,DC=test";
			Group group = Search.ForGroup("cn", "Project");
			Assert.True(group.AddMember(Bob));
			// A second add of the same DN returns false, and the member is not added twice.
			Assert.False(group.AddMember(Bob));
			group.SaveChanges();
			Assert.Equal(new[] { Bob }, Search.ForGroup("cn", "Project").Members);

			Assert.True(group.RemoveMember(Bob));
			group.CommonName = "Project Renamed";
			group.SaveChanges();
			Assert.Empty(Search.ForGroup("cn", "Project Renamed").Members);
			// The old name no longer matches, so Search returns null.
			Assert.Null(Search.ForGroup("cn", "Project"));

			// A group whose entry holds no account name still saves.
			using (DirectoryEntry entry = Search.ForDirectoryEntry("cn", "Project Renamed"))
			{
				// Only objectSid and cn are loaded into the cache that the Group reads from.
				entry.RefreshCache(new[] { "objectSid", "cn" });
				group = new Group(entry);
			}
			group.AddMember(Bob);
			group.SaveChanges();
			Assert.Equal(new[] { Bob }, Search.ForGroup("cn", "Project Renamed").Members);
		}
	}
}
