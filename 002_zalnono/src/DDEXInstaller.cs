/*
 * Registers and unregisters an ADO.NET driver as a Visual Studio data designer (DDEX) provider by
 * writing keys under each Visual Studio registry root that is found. InstallDriver and
 * UninstallDriver store the driver in _driver, then RunInstaller walks a list of registration
 * roots and calls one routine on each root through the Installer delegate. Both create routines
 * first call RemoveADORegistry, so earlier entries with the same display names are deleted. They
 * then add a DataProviders key and a DataSources key under freshly generated GUIDs that refer to
 * each other. _driver is set at the start of each public call and is read by every routine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using Microsoft.Win32;

namespace ZalnoNo.ADOInstaller
{
	/// <summary>
	/// An Installer class for Data Designer Extensibility.
	/// </summary>
	public class DDEXInstaller
	{
		/// <summary>
		/// Driver being registered or removed; assigned by InstallDriver or UninstallDriver before
		/// RunInstaller runs, and read by every routine below without a null check.
		/// </summary>
		private ADODriverInfo _driver;

		/// <summary>
		/// Common signature of the remove and create routines, so RunInstaller can apply any of
		/// them to each Visual Studio root; false means the root has no DataProviders or
		/// DataSources key.
		/// </summary>
		private delegate bool Installer (RegistryKey vsBase, Constants.RegistrationData regData);

		/// <summary>
		/// Returns a new GUID in braces and uppercase, so each registration gets key names that
		/// differ from any earlier run.
		/// </summary>
		private string MakeProductGUID ()
		{
			return '{' + Guid.NewGuid().ToString().ToUpper() + '}';
		}

		/// <summary>
		/// Deletes every DataProviders and DataSources subkey whose default value equals the
		/// driver's provider or data source display name. Returns false only when either parent key
		/// is missing; it returns true even when nothing matched, and the removed flag only decides
		/// whether a message is printed.
		/// </summary>
		private bool RemoveADORegistry (RegistryKey vsBase, Constants.RegistrationData regData)
		{
			RegistryKey dataProviders = vsBase.OpenSubKey (@"DataProviders", true);
			RegistryKey dataSources = vsBase.OpenSubKey (@"DataSources", true);
			// Both parents are required; whichever one did open is closed before reporting false.
			if (dataProviders == null || dataSources == null)
			{
				if (dataProviders != null)
					dataProviders.Close();
				if (dataSources != null)
					dataSources.Close();
				return false;
			}

			bool removed = false;
			// GetSubKeyNames returns an array, so deleting a matched subkey inside the loop does
			// not disturb the enumeration.
			foreach (string subKey in dataProviders.GetSubKeyNames())
			{
				RegistryKey key = dataProviders.OpenSubKey (subKey, false);
				// GetValue(null, null) reads the key's default value; an absent or non-string
				// value yields null. The key is closed before any delete of its tree.
				string name = key.GetValue (null, null) as string;
				key.Close();
				// Matching is by display name rather than GUID because the GUIDs are random on
				// each install; this is how entries from a previous run are found.
				if (name == _driver.ProviderDisplayName)
				{
					dataProviders.DeleteSubKeyTree (subKey);
					Console.WriteLine (@"Removed DataProviders\{0}", subKey);
					removed = true;
				}
			}
			foreach (string subKey in dataSources.GetSubKeyNames())
			{
				RegistryKey key = dataSources.OpenSubKey (subKey, false);
				string name = key.GetValue (null, null) as string;
				key.Close();
				if (name == _driver.DataSourceDisplayName)
				{
					dataSources.DeleteSubKeyTree (subKey);
					Console.WriteLine (@"Removed DataSources\{0}", subKey);
					removed = true;
				}
			}
			dataProviders.Close();
			dataSources.Close();
			if (removed)
				Console.WriteLine ("Unregistered as DDEX provider for {0}.", regData.Product);

			return true;
		}

		/// <summary>
		/// Creates or opens one SupportedObjects entry. When value is given, its default value
		/// becomes the class name under the driver's namespace; for example, the Odbc driver with
		/// "OplOdbcDataViewSupport" gets "ZalnoNo.Data.Odbc.DDEX.OplOdbcDataViewSupport". A null
		/// value leaves the key with no default.
		/// </summary>
		private void WireDDEX (RegistryKey supportedObjects, string key, string value)
		{
			RegistryKey newKey = supportedObjects.CreateSubKey (key);
			if (value != null)
				newKey.SetValue ("", _driver.InvariantName + ".DDEX." + value);
			newKey.Close();
		}

		/// <summary>
		/// Returns false and writes nothing when the root lacks the DDEX parent keys. Otherwise it
		/// replaces any earlier registration of this driver with a new provider and data source
		/// pair.
		/// </summary>
		private bool CreateADO2Registry (RegistryKey vsBase, Constants.RegistrationData regData)
		{
			if (!RemoveADORegistry (vsBase, regData))
			{
				Console.WriteLine ("DDEX2 registry not found - skipped.");
				return false;
			}
			// Reopened with write access because RemoveADORegistry closed its own handles; its
			// true result means both keys existed.
			RegistryKey dataProviders = vsBase.OpenSubKey (@"DataProviders", true);
			RegistryKey dataSources = vsBase.OpenSubKey (@"DataSources", true);

			// DATA PROVIDERS

			string providerGUID = MakeProductGUID ();
			RegistryKey providerKey = dataProviders.CreateSubKey (providerGUID);
			// This default value is what RemoveADORegistry matches on later, so changing it leaves
			// older entries behind on uninstall.
			providerKey.SetValue (null, _driver.ProviderDisplayName);
			providerKey.SetValue ("CodeBase", _driver.CodeBase);
			// Descriptive values are written as a resource name, a comma, then the driver's
			// ResourceBase.
			providerKey.SetValue ("Description", "Provider_Description, " + _driver.ResourceBase);
			providerKey.SetValue ("DisplayName", "Provider_DisplayName, " + _driver.ResourceBase);
			providerKey.SetValue ("InvariantName", _driver.InvariantName);
			providerKey.SetValue ("ShortDisplayName", "Provider_ShortDisplayName, " + _driver.ResourceBase);
			providerKey.SetValue ("Technology", Constants.VSTechnology);

			// The class name prefix is "Virtuoso" for the Virtuoso driver and "Opl" for every
			// other driver.
			string provid = "Opl";
			if (_driver.InvariantName == "ZalnoNo.Data.Virtuoso")
				provid = "Virtuoso";
			RegistryKey supportedObjects = providerKey.CreateSubKey ("SupportedObjects");
			WireDDEX (supportedObjects, "DataConnectionProperties", provid + "DataConnectionProperties");
			WireDDEX (supportedObjects, "DataConnectionSupport", null);
			WireDDEX (supportedObjects, "DataConnectionUIControl", provid + "DataConnectionUIControl");
			WireDDEX (supportedObjects, "DataObjectIdentifierResolver", provid + "DataObjectIdentifierResolver");
			WireDDEX (supportedObjects, "DataSourceInformation", provid + "DataSourceInformation");
			// GenericClient and Odbc bind object and view support to fixed Opl class names; any
			// other driver uses the prefix, so Virtuoso gets "VirtuosoDataObjectSupport".
			if (_driver.InvariantName == "ZalnoNo.Data.GenericClient")
			{
				WireDDEX (supportedObjects, "DataObjectSupport", "OplGenericDataObjectSupport");
				WireDDEX (supportedObjects, "DataViewSupport", "OplGenericDataViewSupport");
			}
			else if (_driver.InvariantName == "ZalnoNo.Data.Odbc")
			{
				WireDDEX (supportedObjects, "DataObjectSupport", "OplOdbcDataObjectSupport");
				WireDDEX (supportedObjects, "DataViewSupport", "OplOdbcDataViewSupport");
			}
			else
			{
// ADO-DDEX 2 .NET 2 providers
				WireDDEX (supportedObjects, "DataObjectSupport", provid + "DataObjectSupport");
				WireDDEX (supportedObjects, "DataViewSupport", provid + "DataViewSupport");
			}
			supportedObjects.Close();
			providerKey.Close();

			// DATA SOURCES

			string sourceGUID = MakeProductGUID ();
			// The data source gets its own GUID. Both DefaultProvider and the SupportingProviders
			// subkey name providerGUID, which links the source to the provider written above.
			RegistryKey sourceKey = dataSources.CreateSubKey (sourceGUID);
			sourceKey.SetValue (null, _driver.DataSourceDisplayName);
			sourceKey.SetValue ("DefaultProvider", providerGUID);

			RegistryKey providerRefs = sourceKey.CreateSubKey ("SupportingProviders");
			RegistryKey providerRef = providerRefs.CreateSubKey (providerGUID);
			providerRef.SetValue ("Description", "DataSource_Description, "  + _driver.ResourceBase);
			providerRef.SetValue ("DisplayName", "DataSource_DisplayName, "  + _driver.ResourceBase);
			providerRef.Close();
			providerRefs.Close();
			sourceKey.Close();


			dataProviders.Close();
			dataSources.Close();

			Console.WriteLine ("Registered as DDEX provider for {0}.", regData.Product);
			Console.WriteLine ("  ProviderKey={0}", providerGUID);
			Console.WriteLine ("  DataSourceKey={0}", sourceGUID);

			return true;
		}


		/// <summary>
		/// Works like WireDDEX for the DDEX 3 layout. A class or resource name without a dot gets
		/// the prefix InvariantName + ".DDEX.Net3."; for example, "VirtuosoViewSupport" becomes
		/// "ZalnoNo.Data.Virtuoso.DDEX.Net3.VirtuosoViewSupport". Names that contain a dot are
		/// written unchanged.
		/// </summary>
		private void WireDDEX3 (RegistryKey supportedObjects, string key, string value, string assembly, string xmlResource)
		{
			RegistryKey newKey = supportedObjects.CreateSubKey (key);
			if (value != null)
			{
				if (value.IndexOf ('.') == -1) // no namespace in class
					value = _driver.InvariantName + ".DDEX.Net3." + value;
				newKey.SetValue ("", value);
			}
			if (assembly != null)
			{
				// The provider key already carries ProviderAssembly, so an Assembly value is
				// written only for other assemblies such as regData.VDFAssembly.
				if (assembly != _driver.ProviderAssembly)
					newKey.SetValue ("Assembly", assembly);
			}
			if (xmlResource != null)
			{
				if (xmlResource.IndexOf ('.') == -1) // no namespace in resource
					xmlResource = _driver.InvariantName + ".DDEX.Net3." + xmlResource;
				newKey.SetValue ("XmlResource", xmlResource);
			}
			newKey.Close();
		}


		/// <summary>
		/// Supports only the Virtuoso driver. Any other invariant name throws NotSupportedException
		/// before the registry is touched. Returns false when the root lacks the DDEX parent keys.
		/// </summary>
		private bool CreateADO3Registry (RegistryKey vsBase, Constants.RegistrationData regData)
		{
			if (_driver.InvariantName != "ZalnoNo.Data.Virtuoso")
				throw new System.NotSupportedException();
			if (!RemoveADORegistry (vsBase, regData))
			{
				Console.WriteLine ("DDEX3 registry not found - skipped.");
				return false;
			}
			RegistryKey dataProviders = vsBase.OpenSubKey (@"DataProviders", true);
			RegistryKey dataSources = vsBase.OpenSubKey (@"DataSources", true);

			// DATA PROVIDERS

			string providerGUID = MakeProductGUID ();
			// The source GUID is made before the provider key is written because the key's
			// AssociatedSource value must name it.
			string sourceGUID = MakeProductGUID ();

			RegistryKey providerKey = dataProviders.CreateSubKey (providerGUID);
			providerKey.SetValue (null, _driver.ProviderDisplayName);
			providerKey.SetValue ("Assembly", _driver.ProviderAssembly);
			providerKey.SetValue ("AssociatedSource", sourceGUID);
			providerKey.SetValue ("Description", "Provider_Description, " + _driver.ResourceBase);
			providerKey.SetValue ("DisplayName", "Provider_DisplayName, " + _driver.ResourceBase);
			providerKey.SetValue ("InvariantName", _driver.InvariantName);
			providerKey.SetValue ("PlatformVersion", "2.0");
			providerKey.SetValue ("ShortDisplayName", "Provider_ShortDisplayName, " + _driver.ResourceBase);
			providerKey.SetValue ("Technology", Constants.VSTechnology);
			RegistryKey supportedObjects = providerKey.CreateSubKey ("SupportedObjects");
			// Always true after the check at the top of the method; the else branch mirrors that
			// check.
			if (_driver.InvariantName == "ZalnoNo.Data.Virtuoso")
			{
				// Entries named by Constants bind to classes in regData.VDFAssembly, the Virtuoso
				// names bind to the driver's own assembly, and entries given only nulls are
				// created empty.
				WireDDEX3 (supportedObjects, "IDSRefBuilder", Constants.VDF_DSRefBuilder, regData.VDFAssembly, null);
				WireDDEX3 (supportedObjects, "IVsDataAsyncCommand", null, null, null);
				WireDDEX3 (supportedObjects, "IVsDataCommand", null, null, null);
				WireDDEX3 (supportedObjects, "IVsDataConnectionProperties", "VirtuosoDataConnectionProperties", _driver.ProviderAssembly, null);
				WireDDEX3 (supportedObjects, "IVsDataConnectionSupport", Constants.VDF_AdoDotNetConnectionSupport, regData.VDFAssembly, null);
				WireDDEX3 (supportedObjects, "IVsDataConnectionUIControl", "VirtuosoDataConnectionUIControl", _driver.ProviderAssembly, null);
				WireDDEX3 (supportedObjects, "IVsDataConnectionUIProperties", "VirtuosoDataConnectionProperties", _driver.ProviderAssembly, null);
				WireDDEX3 (supportedObjects, "IVsDataMappedObjectConverter", null, null, null);
				WireDDEX3 (supportedObjects, "IVsDataObjectIdentifierResolver", "VirtuosoDataObjectIdentifierResolver", _driver.ProviderAssembly, null);
				WireDDEX3 (supportedObjects, "IVsDataObjectSupport", Constants.VDF_DataObjectSupport, regData.VDFAssembly, "VirtuosoObjectSupport");
				WireDDEX3 (supportedObjects, "IVsDataSourceInformation", "VirtuosoDataSourceInformation", _driver.ProviderAssembly, null);
				WireDDEX3 (supportedObjects, "IVsDataTransaction", null, null, null);
				WireDDEX3 (supportedObjects, "IVsDataViewSupport", Constants.VDF_DataViewSupport, regData.VDFAssembly, "VirtuosoViewSupport");
			}
			else
			{
				throw new System.NotSupportedException();
			}
			supportedObjects.Close();
			providerKey.Close();

			// DATA SOURCES

			RegistryKey sourceKey = dataSources.CreateSubKey (sourceGUID);
			sourceKey.SetValue (null, _driver.DataSourceDisplayName);
			sourceKey.SetValue ("DefaultProvider", providerGUID);

			RegistryKey providerRefs = sourceKey.CreateSubKey ("SupportingProviders");
			RegistryKey providerRef = providerRefs.CreateSubKey (providerGUID);
			providerRef.SetValue ("Description", "DataSource_Description, "  + _driver.ResourceBase);
			providerRef.SetValue ("DisplayName", "DataSource_DisplayName, "  + _driver.ResourceBase);
			providerRef.Close();
			providerRefs.Close();
			sourceKey.Close();


			dataProviders.Close();
			dataSources.Close();

			Console.WriteLine ("Registered as DDEX provider for {0}.", regData.Product);
			Console.WriteLine ("  ProviderKey={0}", providerGUID);
			Console.WriteLine ("  DataSourceKey={0}", sourceGUID);

			return true;
		}

		/// <summary>
		/// For each root, tries HKLM\SOFTWARE\&lt;KeyBase&gt; first, then
		/// HKLM\SOFTWARE\Wow6432Node\&lt;KeyBase&gt;. A root counts only if it has an InstallDir
		/// value, and the Wow6432Node view is tried only when the native one does not count. The
		/// result is the value returned by the last installer call; it is false when no root was
		/// found.
		/// </summary>
		private bool RunInstaller (IList<Constants.RegistrationData> keySet, Installer installer)
		{
			bool ok = false;
			foreach (Constants.RegistrationData regData in keySet)
			{
				string key = regData.KeyBase;
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey (@"SOFTWARE\" + key, true);
				if (registryKey != null && registryKey.GetValue ("InstallDir") != null)
				{
					// The using block closes the key once the installer returns; skipped roots are
					// closed explicitly instead.
					using (registryKey)
						ok = installer (registryKey, regData);
					continue;
				}
				if (registryKey != null)
					registryKey.Close();
				registryKey = Registry.LocalMachine.OpenSubKey (@"SOFTWARE\Wow6432Node\" + key, true);
				if (registryKey != null && registryKey.GetValue ("InstallDir") != null)
				{
					using (registryKey)
						ok = installer (registryKey, regData);
				}
				else if (registryKey != null)
					registryKey.Close();
			}
			return ok;
		}

		/// <summary>
		/// Register an ZalnoNo ADO.NET driver with Microsoft.VisualStudio.
		/// </summary>
		/// <param name="driver"></param>
		public bool InstallDriver (ADODriverInfo driver)
		{
			// ADOVersion 2 pairs Registry2Keys with CreateADO2Registry, and ADOVersion 3 pairs
			// Registry3Keys with CreateADO3Registry. Any other version writes nothing and returns
			// false.
			bool ok = false;
			this._driver = driver;
			if (driver.ADOVersion == 2)
				ok = RunInstaller (Constants.Registry2Keys, new Installer (CreateADO2Registry));
			if (driver.ADOVersion == 3)
				ok = RunInstaller (Constants.Registry3Keys, new Installer (CreateADO3Registry));
			return ok;
		}

		/// <summary>
		/// Unregister an ZalnoNo ADO.NET driver from Microsoft.VisualStudio.
		/// </summary>
		/// <param name="driver"></param>
		public bool UninstallDriver (ADODriverInfo driver)
		{
			// Uses the same roots as install, but removes the entries for both versions. Matching
			// is by display name, so the GUIDs printed at install time are not needed.
			bool ok = false;
			this._driver = driver;
			if (driver.ADOVersion == 2)
				ok = RunInstaller (Constants.Registry2Keys, new Installer (RemoveADORegistry));
			if (driver.ADOVersion == 3)
				ok = RunInstaller (Constants.Registry3Keys, new Installer (RemoveADORegistry));
			return ok;
		}
	}
}
