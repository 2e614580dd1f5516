/*
 * Checks that Methods turns raw SID and GUID bytes into their string forms, including the escaped
 * form used in LDAP filters.
 */
using PelveTra.ActiveDirectory;
using Xunit;

namespace PelveTra.Tests
{
	public class MethodsTests
	{
		static readonly byte[] Administrators = { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 32, 2, 0, 0 };

		[Fact]
		public void SidsAndGuidsBecomeText()
		{
			Assert.Equal("S-1-5-32-544", Methods.ConvertBytesToStringSid(Administrators));
			Assert.Equal("S-1-5-32-513", Methods.CreatePrimaryGroupStringSid(Administrators, 513));
			// The input array still holds 32 at index 12 after CreatePrimaryGroupStringSid, so
			// that call must not write the new RID into the caller's array.
			Assert.Equal(32, Administrators[12]);

			byte[] guid = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 0xFF };
			// The bytes are expected in array order, not in the byte-swapped order that
			// System.Guid uses for its first three groups.
			Assert.Equal("00010203-0405-0607-0809-0A0B0C0D0EFF", Methods.ConvertBytesToStringGUID(guid));
			Assert.Equal(@"\00\01\02\03\04\05\06\07\08\09\0A\0B\0C\0D\0E\FF", Methods.ConvertBytesToStringGUIDFilter(guid));
		}
	}
}
