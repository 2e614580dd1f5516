/*
 * Runs the read-only lookups of Methods, Search and SearchEx against a live directory that holds
 * sample users and groups. The tests cover logins, the fields filled into users and groups,
 * filtered, sorted and limited user lists, and nested group membership. The assembly attribute
 * turns off parallel test runs, so every test class in the assembly runs one at a time against the
 * same server. The administrator password comes from ADSI_PASSWORD, the variable the
 * DirectoryEntry stub also reads for its default account.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using PelveTra.ActiveDirectory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveTra.Tests
{
	/// <summary>
	/// The jobs that only read, against the sample data of stubs/dc.sh.
	/// </summary>
	public class SearchTests
	{
		internal const string AlicePassword = "Al1ce!Passw0rd";
		internal const string AliceDN = "CN=alice,CN=Users,DC=example,DC=test";
		/// <summary>
		/// The host is localhost, but the DirectoryEntry stub sends every connection to ADSI_SERVER
		/// when that variable is set.
		/// </summary>
		const string DomainPath = "LDAP://localhost/DC=example,DC=test";

		[Fact]
		public void DomainNamesComeFromTheDomainController()
		{
			Assert.Equal("DC=example,DC=test", Methods.GetDNDomainName());
			// The DNS name is the DC components of the DN joined by dots: "DC=example,DC=test"
			// gives "example.test".
			Assert.Equal("example.test", Methods.GetDomainName());
			using (DirectoryEntry root = Methods.GetDomainRoot())
			{
				// Reading NativeObject binds at once, so this checks that the default account can
				// bind to the domain root.
				Assert.NotNull(root.NativeObject);
			}
		}

		[Fact]
		public void AuthenticateChecksThePassword()
		{
			Assert.True(Methods.Authenticate("alice", AlicePassword));
			Assert.False(Methods.Authenticate("alice", "Wr0ng!Passw0rd"));
			// An empty password must fail; a simple LDAP bind with an empty password would
			// otherwise be anonymous and succeed.
			Assert.False(Methods.Authenticate("alice", ""));
		}

		[Fact]
		public void SearchExLogsInAndFindsUsers()
		{
			string adminPassword = Environment.GetEnvironmentVariable("ADSI_PASSWORD");
			using (SearchEx search = new SearchEx(DomainPath, @"EXAMPLE\Administrator", adminPassword))
			{
				Assert.Equal("Bob Baker", search.ForUser("bob").FullName);
				Assert.Contains(search.ForAllUser(), u => u.SAMAccountName == "alice");
				// On SearchEx, two strings are a user name and a password. On the static Search,
				// two strings are an attribute and a value.
				Assert.Equal(AliceDN, search.ForUser("alice", AlicePassword).DistinguishedName);
			}
			using (SearchEx search = new SearchEx(DomainPath, @"EXAMPLE\Administrator", adminPassword))
			{
				Assert.Null(search.ForUser("alice", "Wr0ng!Passw0rd"));
				// After a failed login, the same SearchEx is still expected to find users by name.
				Assert.Equal(AliceDN, search.ForUser("alice").DistinguishedName);
			}
		}

		[Fact]
		public void SearchExWithoutAPathLogsInThroughAuthenticate()
		{
			using (SearchEx search = new SearchEx(null, null, null))
			{
				Assert.Equal("alice", search.ForUser("alice", AlicePassword).SAMAccountName);
				Assert.Null(search.ForUser("alice", "Wr0ng!Passw0rd"));
			}
		}

		[Fact]
		public void SearchExOpensANamedConnectionFromTheConfiguration()
		{
			using (SearchEx search = new SearchEx("example"))
			{
				Assert.Equal(AliceDN, search.ForUser("alice").DistinguishedName);
			}
			// The configuration collection's indexer returns null for an unknown name, so SearchEx
			// is expected to turn that into a KeyNotFoundException.
			Assert.Throws<KeyNotFoundException>(() => new SearchEx("unknown"));
		}

		[Fact]
		public void ForUserFillsTheFields()
		{
			User alice = Search.ForUser("alice");
			Assert.Equal("Alice B Archer", alice.FullName);
			Assert.True(alice.Enabled);
			// Path reverses the DN's components and joins their values with backslashes:
			// "CN=alice,CN=Users,DC=example,DC=test" gives test\example\Users\alice.
			Assert.Equal(@"test\example\Users\alice", alice.Path);
			// This holds only if the sample data was loaded within the last day.
			Assert.True(alice.Created > DateTime.Now.AddDays(-1) && alice.Created <= DateTime.Now);
			Assert.StartsWith("S-1-5-21-", alice.ObjectSIDString);
			Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", alice.ObjectGUIDString);
			Assert.Equal(DateTime.MaxValue, alice.AccountExpires);
			Assert.False(alice.MustChangePasswordOnNextLogon);
			// A password that must be changed is expected for bob only, as the sample data sets it
			// up.
			Assert.True(Search.ForUser("sAMAccountName", "bob").MustChangePasswordOnNextLogon);

			Assert.Equal("alice", Search.ForUser("mail", "alice@example.test").SAMAccountName);
			Assert.Null(Search.ForUser("nobody"));
		}

		[Fact]
		public void ForUsersFiltersSortsAndLimits()
		{
			Assert.Equal(new[] { "alice" }, Search.ForUsers("department", "Sales").Select(u => u.SAMAccountName));

			// With no filter and a limit of 0, every user is returned, sorted by account name
			// without regard to case.
			List<string> names = Search.ForUsers(null, null, 0, null, null).Select(u => u.SAMAccountName).ToList();
			Assert.Contains("bob", names);
			Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);

			// A limit of 2 cuts the result to two users.
			Assert.Equal(2, Search.ForUsers(null, null, 2, null, null).Count);
		}

		[Fact]
		public void GroupsAreFoundWithTheirMembers()
		{
			Group sales = Search.ForGroup("cn", "Sales");
			Assert.Contains(AliceDN, sales.Members);
			// Sales is itself a member of Managers, which is the nesting that the user tests below
			// rely on.
			Assert.Equal(new[] { "CN=Managers,CN=Users,DC=example,DC=test" }, sales.MemberOf);

			Assert.Equal(new[] { "Sales" }, Search.ForGroups("member", AliceDN).Select(g => g.CommonName));
			Assert.Empty(Search.ForGroups("cn", "Nobody"));

			// ForGroupName accepts either a SID string or a DN, and gives null for a DN that
			// matches no group.
			Assert.Equal("Sales", Search.ForGroupName(sales.ObjectSIDString));
			Assert.Equal("Managers", Search.ForGroupName("CN=Managers,CN=Users,DC=example,DC=test"));
			Assert.Null(Search.ForGroupName("CN=Nobody,CN=Users,DC=example,DC=test"));
		}

		[Fact]
		public void ExistsAndForDirectoryEntry()
		{
			Assert.True(Search.Exists("sAMAccountName", "alice"));
			Assert.False(Search.Exists("sAMAccountName", "nobody"));
			using (DirectoryEntry entry = Search.ForDirectoryEntry("sAMAccountName", "alice"))
			{
				// A property with a single value gives that value itself from Value, not an array.
				Assert.Equal("alice", entry.Properties["cn"].Value);
			}
			Assert.Null(Search.ForDirectoryEntry("sAMAccountName", "nobody"));
		}

		[Fact]
		public void UserGroupsFollowTheNesting()
		{
			User alice = Search.ForUser("alice");
			// alice is a direct member of Sales only, so Managers reaches Groups through Sales's
			// own membership.
			Assert.Equal(new[] { "Managers", "Sales" }, alice.Groups);
			// Every token group of alice must be one of these three names.
			Assert.Subset(new HashSet<string>(alice.TokenGroups), new HashSet<string> { "Sales", "Managers", "Domain Users" });
			Assert.Equal("Domain Users", alice.PrimaryGroup);
			using (DirectoryEntry entry = Search.ForDirectoryEntry("sAMAccountName", "alice"))
			{
				// A User built from a DirectoryEntry, and not from a search result, must resolve
				// the same primary group.
				Assert.Equal("Domain Users", new User(entry).PrimaryGroup);
			}
		}
	}
}
