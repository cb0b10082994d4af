/*
 * Extensions implement the startup contract and describe themselves with name, vendor and an
 * inclusive trust range; the host compares that range with its own trust level before loading.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using Virtuoso.Hosting.Internal;
using Virtuoso.Hosting.Security;

namespace Virtuoso.Hosting
{
	public interface IVirtuosoExtension
	{
		void Startup();
	}

	public interface IVirtuosoExtensionMetadata
	{
		[DefaultValue("")]
		string Name { get; }
		[DefaultValue("")]
		string Vendor { get; }

		[DefaultValue(CodeTrustLevel.LowTrust)]
		CodeTrustLevel MinimalRequiredTrustLevel { get; }
		[DefaultValue(CodeTrustLevel.FullTrust)]
		CodeTrustLevel MaximalRequiredTrustLevel { get; }
	}
}
