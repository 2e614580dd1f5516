/*
 * Helpers for directory access: a credential check, reading the domain naming context, and turning
 * GUID and SID byte arrays into text. GetDomainName and GetDomainRoot both build on
 * GetDNDomainName, which reads RootDSE. The SID and GUID converters are what Group uses to build
 * its lookup strings.
 */
namespace PelveTra.ActiveDirectory
{
	using System;
	using System.Text;
	using System.DirectoryServices;

	public class Methods
	{
		public static Boolean Authenticate(string username, string password)
		{
			Boolean Authenticated = false;
			try
			{
				string DomainName = GetDomainName();
				using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + DomainName, DomainName + "\\" + username, password))
				{
					object nativeObject = entry.NativeObject;
				}
				Authenticated = true;
			}
			catch { }
			return Authenticated;
		}

		public static DirectoryEntry GetDomainRoot()
		{
			try
			{
				string DomainObject = GetDNDomainName();
				return new DirectoryEntry("LDAP://" + DomainObject);
			}
			catch { throw; }
		}

		public static string GetDomainName()
		{
			try
			{
				// Turns the naming context into a dotted name by dropping the three-character
				// "DC=" prefix of each part: "DC=example,DC=com" becomes "example.com".
				string[] DomainParts = GetDNDomainName().Split(',');
				string result = string.Empty;
				foreach (string part in DomainParts)
				{
					if (result != string.Empty)
						result += ".";
					result += part.Trim().Substring(3);
				}
				return result;
			}
			catch { throw; }
		}

		public static string GetDNDomainName()
		{
			try
			{
				using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
				{
					return (string)rootDSE.Properties["defaultNamingContext"].Value;
				}
			}
			catch { throw; }
		}

		/// <summary>
		/// Writes the 16 bytes in array order as uppercase hex grouped 4-2-2-2-6, without
		/// reordering any group; an array shorter than 16 throws IndexOutOfRangeException.
		/// </summary>
		public static string ConvertBytesToStringGUID(byte[] ObjectGUID)
		{
			StringBuilder SB = new StringBuilder();
			try
			{
				SB.Append(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", ObjectGUID[0], ObjectGUID[1], ObjectGUID[2], ObjectGUID[3]));
				SB.Append("-");
				SB.Append(string.Format("{0:X2}{1:X2}", ObjectGUID[4], ObjectGUID[5]));
				SB.Append("-");
				SB.Append(string.Format("{0:X2}{1:X2}", ObjectGUID[6], ObjectGUID[7]));
				SB.Append("-");
				SB.Append(string.Format("{0:X2}{1:X2}", ObjectGUID[8], ObjectGUID[9]));
				SB.Append("-");
				SB.Append(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", ObjectGUID[10], ObjectGUID[11], ObjectGUID[12], ObjectGUID[13], ObjectGUID[14], ObjectGUID[15]));
			}
			catch { throw; }
			return SB.ToString();
		}

		/// <summary>
		/// Escapes every byte as a backslash plus two hex digits for use in an LDAP filter, so
		/// {0x0A, 0xFF} gives \0A\FF.
		/// </summary>
		public static string ConvertBytesToStringGUIDFilter(byte[] ObjectGUID)
		{
			StringBuilder SB = new StringBuilder();
			try
			{
				foreach (byte b in ObjectGUID)
				{
					SB.Append(@"\");
					SB.Append(string.Format("{0:X2}", b));
				}
			}
			catch { throw; }
			return SB.ToString();
		}

		/// <summary>
		/// Byte 0 is the revision, byte 1 the subauthority count, and bytes 2-7 a big-endian
		/// authority, shown in hex only when its top two bytes are nonzero. Each subauthority is
		/// four bytes from offset 8, read with BitConverter. For example
		/// {1,2,0,0,0,0,0,5,32,0,0,0,32,2,0,0} gives S-1-5-32-544.
		/// </summary>
		public static string ConvertBytesToStringSid(byte[] ObjectSID)
		{
			short subauthorityCount = 0;
			StringBuilder SB = new StringBuilder();
			SB.Append("S-");
			try
			{
				SB.Append(ObjectSID[0].ToString());
				subauthorityCount = ObjectSID[1];
				if ((ObjectSID[2] != 0) || (ObjectSID[3] != 0))
				{
					string sAuth = string.Format("0x{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}", ObjectSID[2], ObjectSID[3], ObjectSID[4], ObjectSID[5], ObjectSID[6], ObjectSID[7]);
					SB.Append("-");
					SB.Append(sAuth);
				}
				else
				{
					long iAuth = ObjectSID[7] + (ObjectSID[6] << 8) + (ObjectSID[5] << 16) + (ObjectSID[4] << 24);
					SB.Append("-");
					SB.Append(iAuth.ToString());
				}
				int pos = 0;
				for (int i = 0; i < subauthorityCount; i++)
				{
					pos = 8 + (i * 4);
					uint subauth = BitConverter.ToUInt32(ObjectSID, pos);
					SB.Append("-");
					SB.Append(subauth.ToString());
				}
			}
			catch { throw; }
			return SB.ToString();
		}

		/// <summary>
		/// Copies the SID and overwrites its last four bytes with the group ID in BitConverter byte
		/// order, replacing the final subauthority; on a little-endian machine 513 becomes 01 02 00
		/// 00.
		/// </summary>
		public static byte[] CreatePrimaryGroupSID(byte[] ObjectSID, int PrimaryGroupID)
		{
			byte[] result = (byte[])ObjectSID.Clone();
			byte[] newRid = BitConverter.GetBytes(PrimaryGroupID);
			for (int idx = 0; idx < newRid.Length; idx++)
			{
				result.SetValue(newRid[idx], result.Length - (newRid.Length - idx));
			}
			return result;
		}

		public static string CreatePrimaryGroupStringSid(byte[] ObjectSID, int PrimaryGroupID)
		{
			return ConvertBytesToStringSid(CreatePrimaryGroupSID(ObjectSID, PrimaryGroupID));
		}
	}
}
