/*
 * Attribute form of CodeIdentityPermission. CreatePermission returns a full-trust permission when
 * Unrestricted is set, and otherwise one at the level held in the TrustLevel property.
 */
using System;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;

namespace Virtuoso.Hosting.Security
{
	[Serializable]
	[AttributeUsageAttribute (AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method,
		AllowMultiple = true, Inherited = false
	)]
	public sealed class CodeIdentityPermissionAttribute : CodeAccessSecurityAttribute
	{
		CodeTrustLevel _level;


		public CodeIdentityPermissionAttribute (SecurityAction action) : base (action)
		{
		}

		public override IPermission CreatePermission ()
		{
			// Unrestricted overrides TrustLevel, so any TrustLevel set alongside it is ignored.
			if (Unrestricted) {
				return CodeIdentityPermission.Create (CodeTrustLevel.FullTrust);
			}

			return CodeIdentityPermission.Create (_level);
		}

		public CodeTrustLevel TrustLevel {
			get { return _level; }
			set { _level = value; }
		}
	}
}
