/*
 * Registers or unregisters an ADO.NET provider assembly in two places: the DbProviderFactories
 * list inside machine.config's system.data section, and the Visual Studio
 * DataProviders/DataSources registry keys. InstallerMain.Run parses the options and builds one
 * ADODriverInfo from the assembly, which reads its embedded resources and factory type once. It
 * then hands that same object first to MachineConfigInstaller and then to DDEXInstaller. Each
 * installer removes or updates the entries it finds by provider name or display name before adding
 * new ones, so repeating an install replaces entries rather than duplicating them. Any failure
 * surfaces as an exception that Main prints before exiting with status 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Collections.Specialized;
using Microsoft.Win32;
using System.Configuration;


namespace ZalnoNo.ADOInstaller {
  using Debug = System.Diagnostics.Debug;

  /// <summary>
  /// Shared names and lookup lists; the five string keys name entries that the driver's .resources
  /// set must contain, and they are also written into registry values as resource identifiers.
  /// </summary>
  static class Constants {
    public const string Provider_DisplayName = "Provider_DisplayName";
    public const string Provider_ShortDisplayName = "Provider_ShortDisplayName";
    public const string Provider_Description = "Provider_Description";
    public const string DataSource_DisplayName = "DataSource_DisplayName";
    public const string DataSource_Description = "DataSource_Description";


    /// <summary>
    /// Written as the Technology value of the DataProviders entry that each registry builder
    /// creates.
    /// </summary>
    public const string VSTechnology = "{77AB9A9D-78B9-4ba7-91AC-873F5338F1D2}";

    /// <summary>
    /// Strong name of the assembly holding the four type names below; the version-3 builder stores
    /// it as the Assembly value wherever one of those types is registered.
    /// </summary>
    public const string VDFAssembly =
          "Microsoft.VisualStudio.Data.Framework, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    public const string VDF_DSRefBuilder =
          "Microsoft.VisualStudio.Data.Framework.DSRefBuilder";
    public const string VDF_AdoDotNetConnectionSupport =
          "Microsoft.VisualStudio.Data.Framework.AdoDotNet.AdoDotNetConnectionSupport";
    public const string VDF_DataObjectSupport =
          "Microsoft.VisualStudio.Data.Framework.DataObjectSupport";
    public const string VDF_DataViewSupport =
          "Microsoft.VisualStudio.Data.Framework.DataViewSupport";

    /// <summary>
    /// Filled once by the static constructor. FactoryClasses is searched in list order and the
    /// first type the driver assembly contains wins, while the two registry lists hold paths
    /// relative to SOFTWARE (or its Wow6432Node mirror) for the version-2 and version-3 layouts.
    /// </summary>
    public static StringCollection FactoryClasses;
    public static StringCollection Registry2Keys;
    public static StringCollection Registry3Keys;

    static Constants()
    {
      FactoryClasses = new StringCollection();
      FactoryClasses.Add("ZalnoNo.Data.GenericClient.OPLFactory");
      FactoryClasses.Add("ZalnoNo.Data.SQLServer.OPLFactory");
      FactoryClasses.Add("ZalnoNo.Data.Sybase.OPLFactory");
      FactoryClasses.Add("ZalnoNo.Data.Odbc.OPLFactory");
      FactoryClasses.Add("ZalnoNo.Data.Virtuoso.VirtuosoClientFactory");

      Registry2Keys = new StringCollection();
      Registry2Keys.Add(@"Microsoft\VisualStudio\8.0");

      Registry3Keys = new StringCollection();
      Registry3Keys.Add(@"Microsoft\VisualStudio\9.0");
    }
  }

  /// <summary>
  /// Signals an install precondition that is not met; Main prints only its Message.
  /// </summary>
  public class InstallException: Exception
  {
    public InstallException(string message)
      : base(message)
    {
    }
  }

  /// <summary>
  /// Read-only description of one provider assembly, filled entirely by the private constructor; a
  /// successful Create means ADOVersion is 2 or 3 and all five resource strings and ProviderType
  /// are non-null.
  /// </summary>
  public class ADODriverInfo {

    bool 	_inGAC;
    int 	_adoVersion;
    string 	_codeBase;
    string 	_resourceBase;
    string 	_providerAssembly;
    string 	_providerDisplayName;
    string 	_providerShortDisplayName;
    string 	_providerInvariant;
    string 	_providerDescription;
    string 	_providerType;
    string 	_dataSourceDescription;
    string 	_dataSourceDisplayName;

    /// <summary>
    /// Loads the assembly from a path and delegates to the Assembly overload.
    /// </summary>
    public static ADODriverInfo Create(string fileName)
    {
      Assembly asm = Assembly.LoadFrom(fileName);
      return Create(asm);
    }

    /// <summary>
    /// When type loading fails, each inner loader message is printed first so the individual
    /// failures reach the console, then the same exception is rethrown unchanged.
    /// </summary>
    public static ADODriverInfo Create(Assembly asm)
    {
      try {
	return new ADODriverInfo(asm);
      } catch (ReflectionTypeLoadException ex)
      {
	foreach (Exception e2 in ex.LoaderExceptions)
	  Console.WriteLine(e2.Message);
	throw;
      }
    }

    /// <summary>
    /// Scans every manifest resource in one pass, picking the first .resources set that defines
    /// Provider_DisplayName and the first XML resource whose root element identifies the layout
    /// version; both must be found or the constructor throws.
    /// </summary>
    private ADODriverInfo(Assembly asm)
    {
      AssemblyName	an = asm.GetName();

      InGAC = asm.GlobalAssemblyCache;
      ProviderAssembly = asm.FullName;
      CodeBase = asm.Location;

      ResourceManager 	rm = null;
      foreach (string resName in asm.GetManifestResourceNames()) {
	if (resName.EndsWith(".resources") && rm == null) {
	  // The manifest name carries the .resources suffix, which the ResourceManager base name must
	  // not include; e.g. "A.B.DDEX.Resources.resources" yields the base name
	  // "A.B.DDEX.Resources".
	  string baseName = Path.GetFileNameWithoutExtension(resName);
	  ResourceManager ngRm = new ResourceManager(baseName, asm);
	  if (ngRm.GetString(Constants.Provider_DisplayName) != null) {
	    rm = ngRm;
	  }
	}

	// Only a root of DataViewSupport (version 3) or VSDataViewSupport (version 2) sets the
	// version; XML resources with other roots leave it at 0, so later ones are still examined.
	if (resName.EndsWith(".xml") && ADOVersion == 0) {
	  XmlDocument doc = new XmlDocument();
	  // No resolver is set, so DTDs or external references in the embedded XML are not fetched
	  // while loading.
	  doc.XmlResolver = null;
	  doc.Load(asm.GetManifestResourceStream(resName));
	  if (doc.DocumentElement.Name == "DataViewSupport") {
	    ADOVersion = 3;
	  } else if (doc.DocumentElement.Name == "VSDataViewSupport") {
	    ADOVersion = 2;
	  }
	}
      }
      if (rm == null || ADOVersion == 0)
      {
	throw new InstallException("Required resources are not present");
      }
      // The invariant name is everything before ".DDEX" in the resource base name. For
      // "A.B.DDEX.Resources", InvariantName is "A.B" and ResourceBase becomes "A.B.DDEX.Resources,
      // " followed by the assembly's display name, the form later stored in registry values.
      int nameEnd = rm.BaseName.IndexOf(".DDEX");
      if (nameEnd == -1) {
	throw new InstallException("Resource information is invalid");
      }

      InvariantName = rm.BaseName.Substring(0, nameEnd);
      ResourceBase = rm.BaseName + ", " + an.ToString();
      // GetString returns null for a missing key, which the checks below turn into a named error.
      ProviderDisplayName = rm.GetString(Constants.Provider_DisplayName);
      ProviderShortDisplayName = rm.GetString(Constants.Provider_ShortDisplayName);
      ProviderDescription = rm.GetString(Constants.Provider_Description);
      DataSourceDescription = rm.GetString(Constants.DataSource_Description);
      DataSourceDisplayName = rm.GetString(Constants.DataSource_DisplayName);

      if (ProviderDisplayName == null)
	throw new InstallException("Missing Provider_DisplayName.");
      if (ProviderShortDisplayName == null)
	throw new InstallException("Missing Provider_ShortDisplayName.");
      if (ProviderDescription == null)
	throw new InstallException("Missing Provider_Description.");
      if (DataSourceDescription == null)
	throw new InstallException("Missing DataSource_Description.");
      if (DataSourceDisplayName == null)
	throw new InstallException("Missing DataSource_DisplayName.");

      // Tries each known factory class in Constants order; ProviderType is its assembly-qualified
      // name, which becomes the type attribute in machine.config.
      Type factoryType = null;
      foreach (string name in Constants.FactoryClasses) {
	factoryType = asm.GetType(name);
	if (factoryType != null)
	  break;
      }
      if (factoryType == null) {
	throw new InstallException("The Driver Factory class was not found.");
      }
      ProviderType = factoryType.AssemblyQualifiedName;
    }

    /* Attributes */

    public bool InGAC {
      get { return _inGAC; }
      private set { _inGAC = value; }
    }

    public int ADOVersion {
      get { return _adoVersion; }
      private set { _adoVersion = value; }
    }

    public string CodeBase {
      get { return _codeBase; }
      private set { _codeBase = value; }
    }

    public string ResourceBase {
      get { return _resourceBase; }
      private set { _resourceBase = value; }
    }

    public string ProviderAssembly {
      get { return _providerAssembly; }
      private set { _providerAssembly = value; }
    }

    public string ProviderDisplayName {
      get { return _providerDisplayName; }
      private set { _providerDisplayName = value; }
    }

    public string ProviderShortDisplayName {
      get { return _providerShortDisplayName; }
      private set { _providerShortDisplayName = value; }
    }

    /// <summary>
    /// Backed by _providerInvariant; the value is the resource-name prefix computed in the
    /// constructor.
    /// </summary>
    public string InvariantName {
      get { return _providerInvariant; }
      private set { _providerInvariant = value; }
    }

    public string ProviderDescription {
      get { return _providerDescription; }
      private set { _providerDescription = value; }
    }

    public string ProviderType {
      get { return _providerType; }
      private set { _providerType = value; }
    }

    public string DataSourceDescription {
      get { return _dataSourceDescription; }
      private set { _dataSourceDescription = value; }
    }

    public string DataSourceDisplayName {
      get { return _dataSourceDisplayName; }
      private set { _dataSourceDisplayName = value; }
    }
  }


  /// <summary>
  /// Edits one machine.config file in memory and writes it back only when an edit happened; one
  /// instance can take several install or uninstall calls before Save.
  /// </summary>
  public class MachineConfigInstaller {
    string 	_alternateFileName;
    Configuration _cfg;
    /// <summary>
    /// Set by ChangeMachineConfig on any real change and never cleared, so Save writes if any
    /// earlier call changed the section.
    /// </summary>
    bool	_modified;

    public MachineConfigInstaller()
        : this(null)
    {
    }

    /// <summary>
    /// A null name opens the current runtime's machine.config; otherwise the given file is opened
    /// through a file map, which Main uses for the 32-bit copy.
    /// </summary>
    public MachineConfigInstaller(string alternateFileName)
    {
      _alternateFileName = alternateFileName;
      if (alternateFileName == null) {
	_cfg = ConfigurationManager.OpenMachineConfiguration();
      } else {
	_cfg = ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(alternateFileName));
      }
    }

    public string ConfigFile {
      get { return _cfg.FilePath; }
    }

    /// <summary>
    /// Skips writing when nothing changed.
    /// </summary>
    public void Save()
    {
      if (_modified) {
        _cfg.Save();
      }
    }

    /// <summary>
    /// Writes to the given path whatever _modified says; Main uses it for ConfigTest runs.
    /// </summary>
    public void SaveAs(string fileName)
    {
      _cfg.SaveAs(fileName);
    }

    public void InstallDriver(ADODriverInfo driver)
    {
      ChangeMachineConfig(driver, false);
    }

    public void UninstallDriver(ADODriverInfo driver)
    {
      ChangeMachineConfig(driver, true);
    }

    /// <summary>
    /// Works on the raw XML of system.data. The XML is parsed into a fragment and the
    /// DbProviderFactories child is searched for an add element with a matching name. That element
    /// is then removed, updated or created, and the edited text is put back with SetRawXml. Only
    /// Save or SaveAs write the file.
    /// </summary>
    private void ChangeMachineConfig(ADODriverInfo driver, bool doRemove)
    {
      ConfigurationSection 	systemDataCfg = null;
      XmlNode 			dbProvFactories = null;
      XmlElement 		ourNode = null;
      XmlDocumentFragment 	sysData;

      systemDataCfg = _cfg.GetSection("system.data");
      // DefaultSection is what the configuration system returns for a section it exposes only as
      // raw XML; any other type, or null when the section is absent, is reported as missing.
      if (!(systemDataCfg is DefaultSection)) {
	throw new InstallException("Configuration section system.data was not found.");
      }
      ConfigXmlDocument	doc = new ConfigXmlDocument();
      // Whitespace is preserved so the rewritten section keeps its layout and the whitespace node
      // after a removed entry can be found.
      doc.PreserveWhitespace = true;
      sysData = doc.CreateDocumentFragment();
      sysData.InnerXml = systemDataCfg.SectionInformation.GetRawXml();

      if (sysData.FirstChild.Name != "system.data")
	throw new InstallException("Configuration section system.data was not found.");

      dbProvFactories = sysData.FirstChild["DbProviderFactories"];
      if (dbProvFactories == null)
	throw new InstallException("Configuration section DbProviderFactories was not found.");

      // Entries are matched by this name; e.g. ShortDisplayName "X" with ADOVersion 2 gives "X2
      // Data Provider", so version-2 and version-3 registrations of the same driver stay separate.
      string 	providerName = string.Format("{0}{1} Data Provider", driver.ProviderShortDisplayName,
			      driver.ADOVersion);

      // Only add elements carrying all four attributes count; if several match, the last one is
      // used.
      foreach (XmlNode node in dbProvFactories.ChildNodes) {
	if (node.Name != "add")
	  continue;

	XmlAttribute 	name = node.Attributes["name"];
	XmlAttribute 	invariant = node.Attributes["invariant"];
	XmlAttribute 	description = node.Attributes["description"];
	XmlAttribute 	type = node.Attributes["type"];

	if (name == null || invariant == null || description == null || type == null)
	  continue;

	if (name.InnerText == providerName)
	  ourNode = node as XmlElement;
      }

      if (doRemove) {
	if (ourNode != null) {
	  /* Erase old provider and whitespace if any */
	  XmlNode	ws = ourNode.NextSibling;
	  if (ws != null && ws.Name == "#whitespace") {
	    dbProvFactories.RemoveChild(ws);
	  }
	  dbProvFactories.RemoveChild(ourNode);
	  _modified = true;
	  Console.WriteLine("Removed existing provider from {0}", _cfg.FilePath);
	}
      } else if (ourNode != null) {
	// Each attribute is rewritten only if it differs, so an unchanged entry leaves _modified false
	// and the file untouched, though the message is still printed.
	XmlAttribute	name = ourNode.Attributes["name"];
	XmlAttribute	invariant = ourNode.Attributes["invariant"];
	XmlAttribute	description = ourNode.Attributes["description"];
	XmlAttribute	type = ourNode.Attributes["type"];

	if (name.InnerText != providerName) {
	  name.InnerText = providerName;
	  _modified = true;
	}
	if (invariant.InnerText != driver.InvariantName) {
	  invariant.InnerText = driver.InvariantName;
	  _modified = true;
	}
	if (description.InnerText != driver.ProviderDisplayName) {
	  description.InnerText = driver.ProviderDisplayName;
	  _modified = true;
	}
	if (type.InnerText != driver.ProviderType) {
	  type.InnerText = driver.ProviderType;
	  _modified = true;
	}
	Console.WriteLine("Updated existing provider in {0}", _cfg.FilePath);
      } else {
	// The new element is appended after the last child with no whitespace or indentation added.
	ourNode = doc.CreateElement("add");
	dbProvFactories.AppendChild(ourNode);

	ourNode.SetAttribute("name", providerName);
	ourNode.SetAttribute("invariant", driver.InvariantName);
	ourNode.SetAttribute("description", driver.ProviderDisplayName);
	ourNode.SetAttribute("type", driver.ProviderType);
	_modified = true;
	Console.WriteLine("Added provider to {0}", _cfg.FilePath);
      }

      // Unchanged sections are not written back.
      if (_modified) {
	systemDataCfg.SectionInformation.SetRawXml(sysData.InnerXml);
      }
    }
  }

  /// <summary>
  /// Writes and deletes the designer registration under each installed Visual Studio root; the
  /// driver is kept in _driver so the per-root builders, passed as Installer delegates, can read
  /// it.
  /// </summary>
  public class DDEXInstaller {
    private ADODriverInfo 	_driver;
    /// <summary>
    /// Signature shared by RemoveADORegistry and both builders, so RunInstaller can apply any of
    /// them to an opened root; the bool tells whether the root had the expected subkeys.
    /// </summary>
    delegate bool Installer(RegistryKey vsBase);

    /// <summary>
    /// Key names for new entries are random, braced and upper-case, so each install gets fresh
    /// GUIDs and old entries can only be found again through their default value.
    /// </summary>
    string MakeProductGUID() {
      return "{" + Guid.NewGuid().ToString().ToUpper() + "}";
    }

    /* This only removes information we added ourselves, on the supposition that all
     * previous versions of the diver were the same brand as this one. Potential
     * problem: If the user switches from ZalnoNo Generic to e.g. ODBC, this won't
     * remove the old provider; but since they have different provider type names,
     * at least removal of one won't remove the other.
     */
    bool RemoveADORegistry(RegistryKey vsBase) {
      // Both subkeys are opened writable; if either is absent, whichever one was opened is closed
      // and false reports that this root has no data-provider registry.
      RegistryKey products = vsBase.OpenSubKey("DataProviders", true);
      RegistryKey sources = vsBase.OpenSubKey("DataSources", true);
      if (products == null || sources == null) {
	if (products != null)
	  products.Close();
	if (sources != null)
	  sources.Close();
	return false;
      }

      // Matching is by the default value alone, compared with the driver's display name; a subkey
      // without a string default never matches.
      foreach (string guid in products.GetSubKeyNames()) {
	RegistryKey info = products.OpenSubKey(guid, false);
	string value = info.GetValue(null, null) as string;
	info.Close();
	if (value == _driver.ProviderDisplayName) {
	  products.DeleteSubKeyTree(guid);
	  Console.WriteLine("Removed DataProviders\\{0}", guid);
	}
      }

      // Data sources are matched the same way, against DataSourceDisplayName.
      foreach (string guid in sources.GetSubKeyNames()) {
	RegistryKey info = sources.OpenSubKey(guid, false);
	string value = info.GetValue(null, null) as string;
	info.Close();
	if (value == _driver.DataSourceDisplayName) {
	  sources.DeleteSubKeyTree(guid);
	  Console.WriteLine("Removed DataSources\\{0}", guid);
	}
      }

      products.Close();
      sources.Close();

      return true;
    }

    /// <summary>
    /// Creates a SupportedObjects child key. A null value leaves the key with no default value;
    /// otherwise the default is a type name under the driver's DDEX namespace, e.g. invariant "A.B"
    /// with "OplDataSourceInformation" gives "A.B.DDEX.OplDataSourceInformation".
    /// </summary>
    void WireDDEX(RegistryKey supportedObjects, string key, string value)
    {
      RegistryKey info = supportedObjects.CreateSubKey(key);
      if (value != null) {
	info.SetValue("", _driver.InvariantName + ".DDEX." + value);
      }
      info.Close();
    }

    /// <summary>
    /// Version-2 layout: first deletes earlier entries with the same display names, then creates
    /// one provider key and one data-source key linked by the provider GUID.
    /// </summary>
    bool CreateADO2Registry(RegistryKey vsBase) {

      // A false result means this root lacks DataProviders or DataSources, so nothing is created
      // there.
      if (!RemoveADORegistry(vsBase)) {
	Console.WriteLine("DDEX2 registry not found - skipped");
	return false;
      }

      RegistryKey products = vsBase.OpenSubKey("DataProviders", true);
      RegistryKey sources = vsBase.OpenSubKey("DataSources", true);
      string providerGUID = MakeProductGUID();

      RegistryKey prodInfo = products.CreateSubKey(providerGUID);
      prodInfo.SetValue("", _driver.ProviderDisplayName);
      prodInfo.SetValue("CodeBase", _driver.CodeBase);
      // Localized values are stored as a resource key from Constants followed by ResourceBase,
      // rather than as literal text.
      prodInfo.SetValue("Description", "Provider_Description, " + _driver.ResourceBase);
      prodInfo.SetValue("DisplayName", "Provider_DisplayName, " + _driver.ResourceBase);
      prodInfo.SetValue("InvariantName", _driver.InvariantName);
      prodInfo.SetValue("ShortDisplayName", "Provider_ShortDisplayName, " + _driver.ResourceBase);
      prodInfo.SetValue("Technology", Constants.VSTechnology);

      /* Not the same as provider invariant for ODBC driver, as we didn't want to register
       * the same invariant as the V.NET one, which would intercept and hide our path.
       * (Oy!)
       */
      string methodName = "Opl";

      /* We might do this for the Generic driver as well, but it isn't our default anymore, so
       * ignore */
      if (_driver.InvariantName == "ZalnoNo.Data.Virtuoso")
	methodName = "Virtuoso";

      // The type-name prefix is "Opl" unless the invariant name is the Virtuoso one. GenericClient
      // and Odbc drivers get their own object and view support names, while DataConnectionSupport
      // is created with no default value.
      RegistryKey supportedObjects = prodInfo.CreateSubKey("SupportedObjects");
      WireDDEX(supportedObjects, "DataConnectionProperties", methodName + "DataConnectionProperties");
      WireDDEX(supportedObjects, "DataConnectionSupport", null);
      WireDDEX(supportedObjects, "DataConnectionUIControl", methodName + "DataConnectionUIControl");
      WireDDEX(supportedObjects, "DataObjectIdentifierResolver", methodName + "DataObjectIdentifierResolver");
      WireDDEX(supportedObjects, "DataSourceInformation", methodName + "DataSourceInformation");
      if (_driver.InvariantName == "ZalnoNo.Data.GenericClient") {
	WireDDEX(supportedObjects, "DataObjectSupport", "OplGenericDataObjectSupport");
	WireDDEX(supportedObjects, "DataViewSupport", "OplGenericDataViewSupport");
      } else if (_driver.InvariantName == "ZalnoNo.Data.Odbc") {
	WireDDEX(supportedObjects, "DataObjectSupport", "OplOdbcDataObjectSupport");
	WireDDEX(supportedObjects, "DataViewSupport", "OplOdbcDataViewSupport");
      } else {
	WireDDEX(supportedObjects, "DataObjectSupport", methodName + "DataObjectSupport");
	WireDDEX(supportedObjects, "DataViewSupport", methodName + "DataViewSupport");
      }
      supportedObjects.Close();
      prodInfo.Close();

      Console.WriteLine("Added DataProviders\\{0}", providerGUID);

      // The data source points back at the provider through DefaultProvider and through a
      // SupportingProviders child named by the same provider GUID.
      string sourceGUID = MakeProductGUID();
      RegistryKey sourceInfo = sources.CreateSubKey(sourceGUID);
      sourceInfo.SetValue("", _driver.DataSourceDisplayName);
      sourceInfo.SetValue("DefaultProvider", providerGUID);
      RegistryKey supportingProviders = sourceInfo.CreateSubKey("SupportingProviders");

      RegistryKey sourceProvInfo = supportingProviders.CreateSubKey(providerGUID);
      sourceProvInfo.SetValue("Description", "DataSource_Description, " + _driver.ResourceBase);
      sourceProvInfo.SetValue("DisplayName", "DataSource_DisplayName, " + _driver.ResourceBase);

      sourceProvInfo.Close();
      supportingProviders.Close();
      sourceInfo.Close();

      Console.WriteLine("Added DataSources\\{0}", sourceGUID);

      products.Close();
      sources.Close();

      return true;
    }

    /// <summary>
    /// Version-3 variant of WireDDEX. A value or XML resource name with no dot is treated as a
    /// short name and prefixed with the invariant name and ".DDEX.Net3.", e.g.
    /// "VirtuosoViewSupport" with "A.B" becomes "A.B.DDEX.Net3.VirtuosoViewSupport". Dotted names,
    /// such as the Constants type names, are stored as given, and null arguments leave the matching
    /// value unset.
    /// </summary>
    void WireDDEX3(RegistryKey supportedObjects, string key, string value,
		  string assembly, string xmlResource)
    {
      RegistryKey info = supportedObjects.CreateSubKey(key);
      if (value != null) {
	if (value.IndexOf('.') == -1) {
	  value = _driver.InvariantName + ".DDEX.Net3." + value;
	}
	info.SetValue("", value);
      }
      if (assembly != null) {
	info.SetValue("Assembly", assembly);
      }
      if (xmlResource != null) {
	if (xmlResource.IndexOf('.') == -1) {
	  xmlResource = _driver.InvariantName + ".DDEX.Net3." + xmlResource;
	}
	info.SetValue("XmlResource", xmlResource);
      }
      info.Close();
    }

    /// <summary>
    /// Version-3 layout, accepted only for the Virtuoso invariant name; any other driver raises
    /// NotSupportedException before anything is removed.
    /// </summary>
    bool CreateADO3Registry(RegistryKey vsBase) {

      if (_driver.InvariantName != "ZalnoNo.Data.Virtuoso")
	throw new NotSupportedException();
      if (!RemoveADORegistry(vsBase)) {
	Console.WriteLine("DDEX3 registry not found - skipped");
	return false;
      }

      RegistryKey products = vsBase.OpenSubKey("DataProviders", true);
      RegistryKey sources = vsBase.OpenSubKey("DataSources", true);
      // The source GUID is made now because the provider key records it as AssociatedSource before
      // the source key exists.
      string providerGUID = MakeProductGUID();
      string sourceGUID = MakeProductGUID();

      RegistryKey prodInfo = products.CreateSubKey(providerGUID);
      prodInfo.SetValue("", _driver.ProviderDisplayName);
      prodInfo.SetValue("AssociatedSource", sourceGUID);
      prodInfo.SetValue("CodeBase", _driver.CodeBase);
      prodInfo.SetValue("Description", "Provider_Description, " + _driver.ResourceBase);
      prodInfo.SetValue("DisplayName", "Provider_DisplayName, " + _driver.ResourceBase);
      prodInfo.SetValue("InvariantName", _driver.InvariantName);
      prodInfo.SetValue("PlatformVersion", "2.0");
      prodInfo.SetValue("ShortDisplayName", "Provider_ShortDisplayName, " + _driver.ResourceBase);
      prodInfo.SetValue("Technology", Constants.VSTechnology);

      RegistryKey supportedObjects = prodInfo.CreateSubKey("SupportedObjects");
      // Each supported object is either a driver type from ProviderAssembly, a type from
      // VDFAssembly (with the driver's XML resource for object and view support), or an empty key.
      if (_driver.InvariantName == "ZalnoNo.Data.Virtuoso") {
	WireDDEX3(supportedObjects, "IDSRefBuilder", Constants.VDF_DSRefBuilder,
		  Constants.VDFAssembly, null);
	WireDDEX3(supportedObjects, "IVsDataAsyncCommand", null, null, null);
	WireDDEX3(supportedObjects, "IVsDataCommand", null, null, null);
	WireDDEX3(supportedObjects, "IVsDataConnectionProperties", "VirtuosoDataConnectionProperties",
		  _driver.ProviderAssembly, null);
	WireDDEX3(supportedObjects, "IVsDataConnectionSupport", Constants.VDF_AdoDotNetConnectionSupport,
		  Constants.VDFAssembly, null);
	WireDDEX3(supportedObjects, "IVsDataConnectionUIControl", "VirtuosoDataConnectionUIControl",
		  _driver.ProviderAssembly, null);
	WireDDEX3(supportedObjects, "IVsDataConnectionUIProperties","VirtuosoDataConnectionProperties",
		  _driver.ProviderAssembly, null);
	WireDDEX3(supportedObjects, "IVsDataMappedObjectConverter", null, null, null);
	WireDDEX3(supportedObjects, "IVsDataObjectIdentifierResolver", "VirtuosoDataObjectIdentifierResolver",
		  _driver.ProviderAssembly, null);
	WireDDEX3(supportedObjects, "IVsDataObjectSupport", Constants.VDF_DataObjectSupport,
		  Constants.VDFAssembly, "VirtuosoObjectSupport");
	WireDDEX3(supportedObjects, "IVsDataSourceInformation", "VirtuosoDataSourceInformation",
		  _driver.ProviderAssembly, null);
	WireDDEX3(supportedObjects, "IVsDataTransaction", null, null, null);
	WireDDEX3(supportedObjects, "IVsDataViewSupport", Constants.VDF_DataViewSupport,
		  Constants.VDFAssembly, "VirtuosoViewSupport");
      } else {
	throw new NotSupportedException();
      }
      supportedObjects.Close();
      prodInfo.Close();

      Console.WriteLine("Added DataProviders\\{0}", providerGUID);

      RegistryKey sourceInfo = sources.CreateSubKey(sourceGUID);
      sourceInfo.SetValue("", _driver.DataSourceDisplayName);
      sourceInfo.SetValue("DefaultProvider", providerGUID);
      RegistryKey supportingProviders = sourceInfo.CreateSubKey("SupportingProviders");

      RegistryKey sourceProvInfo = supportingProviders.CreateSubKey(providerGUID);
      sourceProvInfo.SetValue("Description", "DataSource_Description, " + _driver.ResourceBase);
      sourceProvInfo.SetValue("DisplayName", "DataSource_DisplayName, " + _driver.ResourceBase);

      sourceProvInfo.Close();
      supportingProviders.Close();
      sourceInfo.Close();

      Console.WriteLine("Added DataSources\\{0}", sourceGUID);

      products.Close();
      sources.Close();

      return true;
    }

    /// <summary>
    /// Applies the installer to every root in keySet that has an InstallDir value. It looks first
    /// under SOFTWARE and, only when that key is missing or lacks InstallDir, under
    /// SOFTWARE\Wow6432Node; roots with neither are skipped.
    /// </summary>
    private bool RunInstaller(StringCollection keySet, Installer installer)
    {
      // Holds the result of the last installer call; with no usable root it stays false.
      bool 	res = false;

      foreach (string vsKey in keySet) {
	RegistryKey vsBase = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + vsKey, true);
	if (vsBase != null && vsBase.GetValue("InstallDir") != null) {
	  // using closes the opened key once the installer returns, even if it throws.
	  using (vsBase)
	    res = installer(vsBase);
	} else {
	  if (vsBase != null)
	    vsBase.Close();
	  vsBase = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\" + vsKey, true);
	  if (vsBase != null && vsBase.GetValue("InstallDir") != null) {
	    using (vsBase)
	      res = installer(vsBase);
	  } else if (vsBase != null)
	    vsBase.Close();
	}
      }
      return res;
    }

    /// <summary>
    /// _driver must be set before RunInstaller because the builders read it; ADOVersion chooses
    /// both the root list and the builder.
    /// </summary>
    public bool InstallDriver(ADODriverInfo driver)
    {
      bool 	res = false;

      _driver = driver;
      if (driver.ADOVersion == 2) {
	res = RunInstaller(Constants.Registry2Keys, CreateADO2Registry);
      } else if (driver.ADOVersion == 3) {
	res = RunInstaller(Constants.Registry3Keys, CreateADO3Registry);
      }
      return res;
    }

    /// <summary>
    /// Removal uses the same version-specific root list but only deletes matching entries.
    /// </summary>
    public bool UninstallDriver(ADODriverInfo driver)
    {
      bool 	res = false;
      _driver = driver;
      if (driver.ADOVersion == 2) {
	res = RunInstaller(Constants.Registry2Keys, RemoveADORegistry);
      } else if (driver.ADOVersion == 3) {
	res = RunInstaller(Constants.Registry3Keys, RemoveADORegistry);
      }
      return res;
    }
  }

  public class InstallerMain {
    /// <summary>
    /// Hidden debug switches, combinable as bits. DDEX2 and DDEX3 demand a matching driver version,
    /// NoGACCheck skips the GAC requirement, and NoConfig and NoDDEX each skip one of the two
    /// installers. ConfigTest writes machine.config.new files instead of saving in place.
    /// </summary>
    [Flags]
    enum DebugFlags {
      Default = 0,
      DDEX2 = 1 << 0,
      DDEX3 = 1 << 1,
      NoGACCheck = 1 << 2,
      NoConfig = 1 << 3,
      NoDDEX = 1 << 4,
      ConfigTest = 1 << 5,
    };

    /// <summary>
    /// Each action field takes an assembly path; a field left null means that action was not
    /// requested.
    /// </summary>
    class Options {
      [Option("assembly", "Registers an ZalnoNo ADO.NET Provider", Optional=true)]
      public string Install;

      [Option("assembly", "Unregisters an ZalnoNo ADO.NET Provider", Optional=true)]
      public string Uninstall;

      [Option("assembly", "View metadata of an ZalnoNo ADO.NET Provider and exit", Optional=true)]
      public string View;

      [Option(Hidden=true)]
      public DebugFlags Debug;
    }

    /// <summary>
    /// Exactly one of Install, Uninstall and View must be given; install is true only for Install.
    /// </summary>
    private static void Run(string[] argv) {
      Options options = new Options();
      OptionParser.ParseOptions(options, argv);

      string fileName = null;
      int action = 0;
      bool install = false;

      if (options.Install != null) {
	action++;
	fileName = options.Install;
	install = true;
      }
      if (options.Uninstall != null) {
	action++;
	fileName = options.Uninstall;
      }
      if (options.View != null) {
	action++;
	fileName = options.View;
      }

      // Environment.Exit ends the process here, so Main's catch does not run.
      if (action != 1) {
	OptionParser.Usage(options);
	Environment.Exit(1);
      }

      // Loading the driver validates it fully before anything is changed, so a bad assembly aborts
      // with no edits made.
      ADODriverInfo driver = ADODriverInfo.Create(fileName);
      // View only prints the collected metadata and returns.
      if (options.View != null) {
	Console.WriteLine("ADOVersion              : {0}",  driver.ADOVersion);
	Console.WriteLine("ResourceBase            : {0}",  driver.ResourceBase);
	Console.WriteLine("CodeBase                : {0}",  driver.CodeBase);
	Console.WriteLine("ProviderAssembly        : {0}",  driver.ProviderAssembly);
	Console.WriteLine("InvariantName           : {0}",  driver.InvariantName);
	Console.WriteLine("ProviderDisplayName     : {0}",  driver.ProviderDisplayName);
	Console.WriteLine("ProviderShortDisplayName: {0}",  driver.ProviderShortDisplayName);
	Console.WriteLine("ProviderDescription     : {0}",  driver.ProviderDescription);
	Console.WriteLine("ProviderType            : {0}",  driver.ProviderType);
	Console.WriteLine("DataSourceDisplayName   : {0}",  driver.DataSourceDisplayName);
	Console.WriteLine("DataSourceDescription   : {0}",  driver.DataSourceDescription);
	return;
      }

      if (install) {
	// && binds tighter than ||, so this fails when DDEX2 is set for a non-2 driver or DDEX3 for a
	// non-3 driver; like the GAC check, it applies only to installs.
	if ((options.Debug & DebugFlags.DDEX2) != 0 && driver.ADOVersion != 2 ||
	      (options.Debug & DebugFlags.DDEX3) != 0 && driver.ADOVersion != 3) {
	  throw new InstallException("This driver does not support the requested ADO.NET version");
	}
	if (!driver.InGAC && (options.Debug & DebugFlags.NoGACCheck) == 0) {
	  throw new InstallException("Please install the assembly in the Global Assembly Cache first.\n" +
		"Run 'gacutil /i " + fileName + "',\n" +
		"or drag the file in Explorer to the \\windows\\assembly folder.");
	}
      }

      // machine.config is changed before the registry, so an exception in the configuration step
      // stops the run before DDEXInstaller starts.
      if ((options.Debug & DebugFlags.NoConfig) == 0) {
	MachineConfigInstaller 	mci = new MachineConfigInstaller();
	string 		cfgFile = mci.ConfigFile;

	if (install) {
	  mci.InstallDriver(driver);
	} else {
	  mci.UninstallDriver(driver);
	}

	if ((options.Debug & DebugFlags.ConfigTest) == 0) {
	  mci.Save();
	} else {
	  mci.SaveAs("machine.config.new");
	}

	/* Do second installation in syswow64 */
	int pos = cfgFile.IndexOf(@"\Framework64\", StringComparison.InvariantCultureIgnoreCase);
	// When the opened file lies under Framework64, the matching 32-bit file is edited too. 13 is
	// the length of "\Framework64\", so "...\Framework64\vX\CONFIG\machine.config" becomes
	// "...\Framework\vX\CONFIG\machine.config".
	if (pos != -1) {
	  cfgFile = cfgFile.Substring(0, pos) + @"\Framework\" + cfgFile.Substring(pos + 13);

	  // A missing 32-bit file is skipped without a message.
	  if (File.Exists(cfgFile)) {
	    mci = new MachineConfigInstaller(cfgFile);
	    if (install) {
	      mci.InstallDriver(driver);
	    } else {
	      mci.UninstallDriver(driver);
	    }

	    if ((options.Debug & DebugFlags.ConfigTest) == 0) {
	      mci.Save();
	    } else {
	      mci.SaveAs("machine.config.new32");
	    }
	  }
	}
      }

      // The bool result of the registry step is ignored.
      if ((options.Debug & DebugFlags.NoDDEX) == 0) {
	DDEXInstaller 	ddi = new DDEXInstaller();
	if (install) {
	  ddi.InstallDriver(driver);
	} else {
	  ddi.UninstallDriver(driver);
	}
      }
    }

    /// <summary>
    /// Every exception from Run, including InstallException, is printed, and the window waits for
    /// Enter before exiting with 1; success exits with 0.
    /// </summary>
    public static void Main(string[] argv)
    {
      try {
        Run(argv);
	Environment.Exit(0);
      } catch (Exception ex) {
	Console.WriteLine("{0}", ex.Message);
	Console.WriteLine();
	Console.WriteLine("*** OPERATION FAILED ***");
	Console.WriteLine();
	Console.WriteLine("[Type RETURN to close this window]");
	Console.ReadLine();
	Environment.Exit(1);
      }
    }
  }
}
