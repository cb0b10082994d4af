/*
 * Serializable bag of settings for an application domain: path, probing and shadow-copy options,
 * strong-name lists for full-trust and partial-trust-visible assemblies, a permission set and
 * trust flags. The constructor starts both lists empty and the permission set with no permissions.
 */
using System;
using System.Security;
using System.Security.Policy;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Permissions;

namespace Virtuoso.Hosting.Security
{
	[Serializable]
	class DomainPolicy
	{
		public DomainPolicy ()
		{
			FullTrustAssemblies = new Collection<StrongName> ();
			PartialTrustVisibleAssemblies = new Collection<StrongName> ();
			PermissionSet = new PermissionSet (PermissionState.None);
		}

		public String	ApplicationBase { get; set; }
		public String	CachePath { get; set; }
		public String	ConfigurationFile { get; set; }
		public bool DisallowApplicationBaseProbing { get; set; }
		public bool DisallowBindingRedirects { get; set; }
		public bool DisallowCodeDownload { get; set; }
		public bool DisallowPublisherPolicy { get; set; }
		public String	DynamicBase { get; set; }
		public String	LicenseFile { get; set; }
		public String	PrivateBinPath { get; set; }
		public bool PrivateBinPathProbe { get; set; }
		public String	ShadowCopyDirectories { get; set; }
		public bool ShadowCopyFiles { get; set; }

		/// <summary>
		/// The setter is private, so callers add to the collection created in the constructor
		/// instead of replacing it.
		/// </summary>
		public ICollection<StrongName>	PartialTrustVisibleAssemblies { get; private set; }

		/// <summary>
		/// Same rule as PartialTrustVisibleAssemblies: the collection is filled in place and never
		/// replaced from outside.
		/// </summary>
		public ICollection<StrongName>	FullTrustAssemblies { get; private set; }

		public PermissionSet PermissionSet { get; set; }

		public CodeTrustLevel TrustLevel { get; set; }
		public bool AllowFullTrust { get; set; }
		public bool AllowDomainUnload { get; set; }
	}
}
