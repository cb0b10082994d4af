/*
 * Extension base class; MEF composition fills VirtuosoServer through the Import attribute.
 */
using System.ComponentModel.Composition;
using Virtuoso.Hosting;

namespace Virtuoso.Hosting
{
	public abstract class VirtuosoExtension
		: IVirtuosoExtension
	{
		[Import]
		protected VirtuosoServer VirtuosoServer { get; set; }

		public abstract void Startup ();
	}
}
