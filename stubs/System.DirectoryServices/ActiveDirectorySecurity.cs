// Stand-in for Windows' System.DirectoryServices: an entry's DACL, on top of the runtime's
// DirectoryObjectSecurity.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
	/// <summary>
	/// Only ExtendedRight is defined here, with the same value as in .NET; the real enum names the
	/// other rights as well.
	/// </summary>
	[Flags]
	public enum ActiveDirectoryRights { ExtendedRight = 0x100 }

	public enum ActiveDirectorySecurityInheritance { None, All, Descendents, SelfAndChildren, Children }

	public class ActiveDirectorySecurity : DirectoryObjectSecurity
	{
		public override Type AccessRightType
		{
			get { return typeof(ActiveDirectoryRights); }
		}

		public override Type AccessRuleType
		{
			get { return typeof(ActiveDirectoryAccessRule); }
		}

		/// <summary>
		/// The real class returns ActiveDirectoryAuditRule here.
		/// </summary>
		public override Type AuditRuleType
		{
			get { return typeof(ObjectAuditRule); }
		}

		/// <summary>
		/// An identity that cannot be translated to targetType keeps its SecurityIdentifier, as on
		/// Windows; the runtime's own GetAccessRules throws on the first one.
		/// </summary>
		public new AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
		{
			AuthorizationRuleCollection rules = new AuthorizationRuleCollection();
			foreach (ActiveDirectoryAccessRule rule in base.GetAccessRules(includeExplicit, includeInherited, typeof(SecurityIdentifier)))
			{
				IdentityReference identity = rule.IdentityReference;
				try
				{
					identity = identity.Translate(targetType);
				}
				catch (IdentityNotMappedException)
				{
				}
				rules.AddRule(AccessRuleFactory(identity, (int)rule.ActiveDirectoryRights, rule.IsInherited, rule.InheritanceFlags,
					rule.PropagationFlags, rule.AccessControlType, rule.ObjectType, rule.InheritedObjectType));
			}
			return rules;
		}

		/// <summary>
		/// Mono's DiscretionaryAcl.RemoveAccess is not implemented, so a Remove takes out the ACEs
		/// that match the rule exactly, as RemoveSpecific does.
		/// </summary>
		protected override bool ModifyAccess(AccessControlModification modification, AccessRule rule, out bool modified)
		{
			if (modification == AccessControlModification.Remove)
				modification = AccessControlModification.RemoveSpecific;
			return base.ModifyAccess(modification, rule, out modified);
		}

		public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
			InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
		{
			return AccessRuleFactory(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, type, Guid.Empty, Guid.Empty);
		}

		public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
			InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type, Guid objectType, Guid inheritedObjectType)
		{
			return new ActiveDirectoryAccessRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type);
		}

		/// <summary>
		/// Only the DACL is read, so there are no audit rules to make.
		/// </summary>
		public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
			InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
		{
			// The real class builds an ActiveDirectoryAuditRule here instead of throwing.
			throw new NotSupportedException();
		}
	}

	public class ActiveDirectoryAccessRule : ObjectAccessRule
	{
		/// <summary>
		/// The inheritance types in the order of PropagationFlags: none, NoPropagateInherit,
		/// InheritOnly, both.
		/// </summary>
		static readonly ActiveDirectorySecurityInheritance[] inherited = {
			ActiveDirectorySecurityInheritance.All, ActiveDirectorySecurityInheritance.SelfAndChildren,
			ActiveDirectorySecurityInheritance.Descendents, ActiveDirectorySecurityInheritance.Children };

		public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type,
			Guid objectType, ActiveDirectorySecurityInheritance inheritanceType)
			: base(identity, (int)adRights, false,
				inheritanceType == ActiveDirectorySecurityInheritance.None ? InheritanceFlags.None : InheritanceFlags.ContainerInherit,
				inheritanceType == ActiveDirectorySecurityInheritance.None ? PropagationFlags.None : (PropagationFlags)Array.IndexOf(inherited, inheritanceType),
				objectType, Guid.Empty, type) { }

		internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags,
			PropagationFlags propagationFlags, Guid objectType, Guid inheritedObjectType, AccessControlType type)
			: base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type) { }

		public ActiveDirectoryRights ActiveDirectoryRights
		{
			get { return (ActiveDirectoryRights)AccessMask; }
		}

		public ActiveDirectorySecurityInheritance InheritanceType
		{
			get
			{
				if ((InheritanceFlags & InheritanceFlags.ContainerInherit) == 0)
					return ActiveDirectorySecurityInheritance.None;
				return inherited[(int)PropagationFlags];
			}
		}
	}
}
