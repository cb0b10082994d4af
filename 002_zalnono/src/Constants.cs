/*
 * Holds the shared constants for the installer. These are the resource keys ADODriverInfo reads
 * from a driver's resources, assembly and type names, and the factory class names probed in order.
 * Two lists of registration targets, each holding one product, are filled in the static
 * constructor. RegistrationData bundles a product name, a registry key base and an optional
 * framework assembly name.
 */
namespace ZalnoNo.ADOInstaller {

	using System.Collections.Generic;
	using System.Collections.Specialized;

	internal static class Constants
	{
		public const string NetPolicyKey		= @"SOFTWARE\Microsoft\.NETFramework\Policy\Standards\Standard CLI 2005";
		/// <summary>
		/// These five keys name the strings ADODriverInfo reads from the provider's resources, and
		/// all five must be present for construction to succeed.
		/// </summary>
		public const string Provider_DisplayName				= "Provider_DisplayName";
		public const string Provider_ShortDisplayName			= "Provider_ShortDisplayName";
		public const string Provider_Description				= "Provider_Description";
		public const string DataSource_DisplayName				= "DataSource_DisplayName";
		public const string DataSource_Description				= "DataSource_Description";

		public const string VSTechnology		= "{77AB9A9D-78B9-4ba7-91AC-873F5338F1D2}";

		/// <summary>
		/// These are full assembly display names, including the public key token, for versions 9.0
		/// and 10.0; in this class only the version 9 name is attached to a registration entry.
		/// </summary>
		public const string VDFAssembly9		= "Microsoft.VisualStudio.Data.Framework, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
		public const string VDFAssembly10	= "Microsoft.VisualStudio.Data.Framework, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

		/// <summary>
		/// These are full type names inside the framework assembly named above.
		/// </summary>
		public const string VDF_DSRefBuilder = "Microsoft.VisualStudio.Data.Framework.DSRefBuilder";
		public const string VDF_AdoDotNetConnectionSupport = "Microsoft.VisualStudio.Data.Framework.AdoDotNet.AdoDotNetConnectionSupport";
		public const string VDF_DataObjectSupport = "Microsoft.VisualStudio.Data.Framework.DataObjectSupport";
		public const string VDF_DataViewSupport = "Microsoft.VisualStudio.Data.Framework.DataViewSupport";

		/// <summary>
		/// Both lists are built in the static constructor and hold one entry each; the version 3
		/// entry also carries the framework assembly name.
		/// </summary>
		public static readonly List<RegistrationData>	Registry2Keys;
		public static readonly List<RegistrationData>	Registry3Keys;
		/// <summary>
		/// ADODriverInfo tries these names in order and stops at the first one found, so the order
		/// decides which factory wins if an assembly defines more than one.
		/// </summary>
		public static readonly StringCollection			FactoryClasses;

		/// <summary>
		/// This runs once, before the first use of any static member of Constants.
		/// </summary>
		static Constants() 
		{
			FactoryClasses = new StringCollection();
			FactoryClasses.Add("ZalnoNo.Data.GenericClient.OPLFactory");
			FactoryClasses.Add("ZalnoNo.Data.SQLServer.OPLFactory");
			FactoryClasses.Add("ZalnoNo.Data.Sybase.OPLFactory");
			FactoryClasses.Add("ZalnoNo.Data.Odbc.OPLFactory");
			FactoryClasses.Add("ZalnoNo.Data.Virtuoso.VirtuosoClientFactory");

			Registry2Keys = new List<RegistrationData>();
			Registry3Keys = new List<RegistrationData>();

			Registry2Keys.Add(new RegistrationData("Microsoft Visual Studio 2005", @"Microsoft\VisualStudio\8.0"));
			Registry3Keys.Add(new RegistrationData("Microsoft Visual Studio 2008", @"Microsoft\VisualStudio\9.0", VDFAssembly9));
		}
		#region Private

		/// <summary>
		/// An immutable record: all three values are fixed at construction and exposed read-only.
		/// </summary>
		public sealed class RegistrationData
		{
			private string _product;
			private string _keyBase;
			private string _vdfAssembly;

			/// <summary>
			/// When no framework assembly is given, the empty string is stored rather than null.
			/// </summary>
			public RegistrationData(string product, string keyBase)
				: this(product, keyBase, "")
			{
			}

			public RegistrationData(string product, string keyBase, string vdfAssembly)
			{
				_product = product;
				_keyBase = keyBase;
				_vdfAssembly = vdfAssembly;
			}

			public string Product 
			{
				get { return _product; }
			}
			public string KeyBase 
			{
				get { return _keyBase; }
			}
			public string VDFAssembly 
			{
				get { return _vdfAssembly; }
			}
		}

		#endregion
	}
}
