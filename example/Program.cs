namespace PelveTra.Example
{
	using System;
	using PelveTra.ActiveDirectory;

	/// <summary>
	/// Logs a user in through the "example" connection of the activedirectory section, shows the
	/// user, then lists the account names of all users.
	/// Usage: Example USERNAME PASSWORD
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			using (SearchEx search = new SearchEx("example"))
			{
				User user = search.ForUser(args[0], args[1]);
				if (user == null)
				{
					Console.WriteLine("The user name or password is incorrect.");
					return 1;
				}
				Console.WriteLine(user.FullName);
				Console.WriteLine(user.EmailAddress);
				Console.WriteLine("Groups: " + string.Join(", ", user.Groups));
				Console.WriteLine("Primary group: " + user.PrimaryGroup);
				Console.WriteLine("Users:");
				foreach (User each in search.ForAllUser())
				{
					Console.WriteLine(each.SAMAccountName);
				}
			}
			return 0;
		}
	}
}
