/*
 * Reads an ADO.NET provider assembly and collects what is needed to register it as a data
 * provider. Creation loads the assembly and reads its location, GAC flag, runtime version and file
 * version attribute. It then scans the manifest resources for a string resource set that holds the
 * provider's display strings, and for an XML resource whose root element sets the support version.
 * The invariant name comes from the resource base name, and the factory type is the first name
 * from Constants.FactoryClasses that the assembly defines. Every value is set once during
 * construction, and any missing piece is reported as an InstallException.
 */
namespace ZalnoNo.ADOInstaller 
{
	using System;
	using System.Reflection;
	using System.Xml;
	using System.Resources;
	using System.IO;

	/// <summary>
	/// Instances come only from the Create methods, because the constructor is private; a
	/// successfully built instance always has a non-zero ADOVersion and non-null display strings.
	/// </summary>
	public class ADODriverInfo 
	{

		private bool _inGAC;
		private int _adoVersion;
		private string _codeBase;
		private string _resourceBase;
		private string _providerAssembly;
		private string _providerDisplayName;
		private string _providerShortDisplayName;
		private string _providerInvariant;
		private string _providerDescription;
		private string _providerType;
		private string _dataSourceDescription;
		private string _dataSourceDisplayName;
		private string _imageRuntimeVersion;
		private string _fileVersion;

		/// <summary>
		/// Loads the assembly from a file path; errors from the load itself propagate to the caller
		/// unchanged.
		/// </summary>
		public static ADODriverInfo Create(string fileName) 
		{
			Assembly asm = Assembly.LoadFrom(fileName);
			return Create(asm);
		}

		/// <summary>
		/// On a ReflectionTypeLoadException, each loader exception message is printed to the
		/// console, since the outer message alone rarely names the failing type; the bare throw
		/// then rethrows with the original stack.
		/// </summary>
		public static ADODriverInfo Create(Assembly asm) 
		{
			try 
			{
				return new ADODriverInfo(asm);
			}
			catch (ReflectionTypeLoadException x) 
			{
				foreach (Exception e in x.LoaderExceptions) 
				{
					Console.WriteLine(e.Message);
				}
				throw;
			}
		}

		/// <summary>
		/// The order matters: resources are found first, the invariant name is derived from the
		/// chosen resource set, the required strings are checked, and the factory type is resolved
		/// last.
		/// </summary>
		private ADODriverInfo(Assembly asm) 
		{

			AssemblyName assemblyName = asm.GetName();

			InGAC			= asm.GlobalAssemblyCache;
			ProviderAssembly = asm.FullName;
			CodeBase		= asm.Location;
			ImageRuntimeVersion = asm.ImageRuntimeVersion;

			// Extract the file version attribute, if available

			foreach (object attrObj in asm.GetCustomAttributes(false)) 
			{
				// The first AssemblyFileVersionAttribute found wins; if there is none, FileVersion
				// stays null and construction still succeeds.
				AssemblyFileVersionAttribute avAttr = attrObj as AssemblyFileVersionAttribute;
				if (avAttr != null) 
				{
					FileVersion = avAttr.Version;
					break;
				}
			}

			// Locate our resources

			ResourceManager passedResourceManager = null;

			// One pass over the resource names serves both searches, and each search stops
			// updating once it has found a result.
			foreach (string rn in asm.GetManifestResourceNames()) 
			{
				// Only the first resource set that has a Provider_DisplayName string is kept. The
				// ResourceManager base name is the manifest name without its final ".resources"
				// extension, so "My.Provider.DDEX.Strings.resources" gives
				// "My.Provider.DDEX.Strings".
				if (rn.EndsWith(".resources") && passedResourceManager == null) 
				{
					string name = Path.GetFileNameWithoutExtension(rn);

					ResourceManager rm = new ResourceManager(name, asm);

					if (rm.GetString(Constants.Provider_DisplayName) != null) 
					{
						passedResourceManager = rm;
					}
				}
				// An XML resource whose root element matches neither name leaves ADOVersion at 0,
				// so later XML resources are still examined.
				if (rn.EndsWith(".xml") && ADOVersion == 0) 
				{
					// See what version of support this provider passed

					XmlDocument doc = new XmlDocument();
					// With a null resolver, no external entities or DTDs are fetched while the
					// resource is loaded.
					doc.XmlResolver = null;
					doc.Load(asm.GetManifestResourceStream(rn));
					if (doc.DocumentElement.Name == "DataViewSupport") 
					{
						ADOVersion = 3;
					}
					else if (doc.DocumentElement.Name == "VSDataViewSupport") 
					{
						ADOVersion = 2;
					}
				}
			}
			// Both searches must succeed: a resource set with the display name and a recognised
			// XML root element.
			if (passedResourceManager == null || ADOVersion == 0) 
			{
				throw new InstallException("Required resources are not present");
			}
			#region Collect the required resource info

			// The invariant name is everything before the first ".DDEX" in the base name, with
			// case-sensitive matching, so "My.Provider.DDEX.Strings" gives "My.Provider".
			int	index = passedResourceManager.BaseName.IndexOf(".DDEX");
			if (index == -1) 
			{
				throw new InstallException("Resource information is invalid");
			}
			InvariantName	= passedResourceManager.BaseName.Substring(0, index);
			// Takes the form "baseName, assembly display name", so the resources can later be
			// located together with the assembly's full identity.
			ResourceBase	= passedResourceManager.BaseName + ", " + assemblyName.ToString();

			// Provider_DisplayName is already known to be present from the selection step, but
			// every string is read and checked the same way below.
			ProviderDisplayName			= passedResourceManager.GetString(Constants.Provider_DisplayName);
			ProviderShortDisplayName	= passedResourceManager.GetString(Constants.Provider_ShortDisplayName);
			ProviderDescription			= passedResourceManager.GetString(Constants.Provider_Description);
			DataSourceDescription		= passedResourceManager.GetString(Constants.DataSource_Description);
			DataSourceDisplayName		= passedResourceManager.GetString(Constants.DataSource_DisplayName);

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
			#endregion

			Type	factoryType=null;

			// Candidates are tried in list order and the first one the assembly defines wins;
			// Assembly.GetType(string) returns null rather than throwing when a name is absent.
			foreach (string s in Constants.FactoryClasses) 
			{
				factoryType = asm.GetType(s);
				if (factoryType != null)
					break;
			}

			if (factoryType == null)
				throw new InstallException("The Driver Factory class was not found.");

			// The assembly-qualified name carries both the type and its assembly identity, so the
			// factory can be resolved later without this Assembly object.
			ProviderType	= factoryType.AssemblyQualifiedName;
		}

		/// <summary>
		/// Every property has a private setter, and each value is assigned only inside the
		/// constructor.
		/// </summary>
		public bool InGAC 
		{
			get { return _inGAC; }
			private set { _inGAC = value; }
		}

		/// <summary>
		/// This is 3 for a DataViewSupport root and 2 for a VSDataViewSupport root; the value 0
		/// never survives construction.
		/// </summary>
		public int ADOVersion 
		{
			get { return _adoVersion; }
			private set { _adoVersion = value; }
		}
		public string CodeBase 
		{
			get { return _codeBase; }
			private set { _codeBase = value; }
		}
		public string ResourceBase 
		{
			get { return _resourceBase; }
			private set { _resourceBase = value; }
		}
		public string ProviderAssembly 
		{
			get { return _providerAssembly; }
			private set { _providerAssembly = value; }
		}
		public string ProviderDisplayName 
		{
			get { return _providerDisplayName; }
			private set { _providerDisplayName = value; }
		}
		public string ProviderShortDisplayName 
		{
			get { return _providerShortDisplayName; }
			private set { _providerShortDisplayName = value; }
		}
		public string InvariantName 
		{
			get { return _providerInvariant; }
			private set { _providerInvariant = value; }
		}
		public string ProviderDescription 
		{
			get { return _providerDescription; }
			private set { _providerDescription = value; }
		}
		public string ProviderType 
		{
			get { return _providerType; }
			private set { _providerType = value; }
		}
		public string DataSourceDescription 
		{
			get { return _dataSourceDescription; }
			private set { _dataSourceDescription = value; }
		}
		public string DataSourceDisplayName 
		{
			get { return _dataSourceDisplayName; }
			private set { _dataSourceDisplayName = value; }
		}
		public string ImageRuntimeVersion 
		{
			get { return _imageRuntimeVersion; }
			private set { _imageRuntimeVersion = value; }
		}
		public string FileVersion 
		{
			get { return _fileVersion; }
			private set { _fileVersion = value; }
		}
	}
}
