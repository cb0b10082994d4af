/*
 * MEF export attribute that registers a class as an IVirtuosoExtension and carries its name,
 * vendor and trust-level range as metadata.
 */
using System;
using System.ComponentModel.Composition;
using Virtuoso.Hosting;
using Virtuoso.Hosting.Security;

namespace Virtuoso.Hosting
{
	[AttributeUsage (AttributeTargets.Class, Inherited = true)]
	[MetadataAttribute]
	public sealed class VirtuosoExtensionAttribute
		: ExportAttribute, IVirtuosoExtensionMetadata
	{
		public VirtuosoExtensionAttribute ()
			: base (typeof (IVirtuosoExtension))
		{
			// Defaults: empty name and vendor, and a trust range from LowTrust to FullTrust.
			Name = "";
			Vendor = "";
			MinimalRequiredTrustLevel = CodeTrustLevel.LowTrust;
			MaximalRequiredTrustLevel = CodeTrustLevel.FullTrust;
		}

		public string Name { get; set; }
		public string Vendor { get; set; }
		public CodeTrustLevel MinimalRequiredTrustLevel { get; set; }
		public CodeTrustLevel MaximalRequiredTrustLevel { get; set; }
	}
}
