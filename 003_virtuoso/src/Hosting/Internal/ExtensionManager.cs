/*
 * Exposes .NET extension loading to SQL callers and decides what each sandboxed application domain
 * may do. Startup registers three SQL functions with a SqlFunctionBinder. Each runs the context
 * check first, then forwards to the base class to load an assembly into a named domain, unload
 * that domain, or force a collection. AutoLoad scans the working directory, and an optional
 * directory named by VIRTUOSO_EXTENSIONS, into the default domain. When the base class builds a
 * new domain it calls CreatePolicyForDomain. That method takes the grant from a level-named XML
 * file in the base directory if one exists, or else from the built-in sets, where each level
 * starts from the one below it.
 */
namespace Virtuoso.Hosting.Internal
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Text;
    using System.Security;
    using System.Security.Policy;
    using System.Security.Permissions;

    using Security;
    using System.Configuration;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Net.Mail;
    using System.Data.SqlClient;
    using System.Data.OleDb;
    using System.Net.NetworkInformation;

    /// <summary>
    /// Manages loading and unloading of .NET types and assemblies.
    /// </summary>
    [SecurityCritical]
    internal sealed class ExtensionManager : ExtensionManagerBase<INativeMethods, VirtuosoServer, IVirtuosoExtension, IVirtuosoExtensionMetadata>
    {
        /// <summary>
        /// Domain name used when a caller gives none. AutoLoad and a one-argument net_load_assembly
        /// both put extensions here, so they share one domain and one boot loader.
        /// </summary>
        const string DefaultDomain = "all";

        /// <summary>
        /// Disposes the function binder before the base unloads every domain. The field is nulled
        /// so a second call skips it.
        /// </summary>
        [SecurityCritical]
        protected override void Dispose(bool disposing)
        {
            if (_functions != null)
            {
                _functions.Dispose();
                _functions = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// base.Startup runs first, so a null host throws before the binder starts and before any
        /// function is registered. The three names become callable only after this returns.
        /// </summary>
        [SecurityCritical]
        public override void Startup(INativeMethods host)
        {
            base.Startup(host);

            _functions.Startup(host);

            _functions.AddContextFunction<object>("net_load_assembly", BIF_net_load_assembly);
            _functions.AddContextFunction<object>("net_unload_domain", BIF_net_unload_domain);
            _functions.AddContextFunction<object>("net_gc", BIF_net_gc);
        }

        /// <summary>
        /// Takes an assembly name and an optional second argument naming the domain, and returns
        /// the loaded assembly's full name. With one argument the assembly goes into domain "all";
        /// with a second argument "x" it goes into domain x, created if needed. The configured
        /// trust level only matters when the domain is created by this call, because an existing
        /// domain keeps the grant it was built with.
        /// </summary>
        object BIF_net_load_assembly(SqlFunctionContext context)
        {
            context.CheckDba();

            var assemblyName = context.StringArgument(0);

            var domainName = DefaultDomain;
            if (context.ArgumentCount > 1)
            {
                domainName = context.StringArgument(1);
            }

            return LoadExtensionAssembly(assemblyName, Settings.Default.TrustLevel, domainName);
        }

        /// <summary>
        /// Unloads the named domain and returns null. The base refuses any domain whose boot loader
        /// was started with unloading disallowed, such as "$self", and throws a SecurityException
        /// for it.
        /// </summary>
        object BIF_net_unload_domain(SqlFunctionContext context)
        {
            context.CheckDba();

            var domainName = context.StringArgument(0);

            UnloadAppDomain(domainName);

            return null;
        }

        /// <summary>
        /// Forces an immediate collection of all generations in the calling domain and returns null
        /// as the SQL result.
        /// </summary>
        object BIF_net_gc(SqlFunctionContext context)
        {
            context.CheckDba();

            GC.Collect(2, GCCollectionMode.Forced);

            return null;
        }

        /// <summary>
        /// Loads every *.Extension.dll found under "." and then, only if VIRTUOSO_EXTENSIONS is set
        /// and non-empty, from that directory too, all at the configured trust level into the
        /// default domain. A directory that does not exist is ignored by the boot loader rather
        /// than failing the call.
        /// </summary>
        [SecurityCritical]
        public void AutoLoad()
        {
            LoadExtensionsFromDirectory(".", "*.Extension.dll", Settings.Default.TrustLevel, DefaultDomain);

            var extensionPath = Environment.GetEnvironmentVariable("VIRTUOSO_EXTENSIONS");
            if (!String.IsNullOrEmpty(extensionPath))
            {
                LoadExtensionsFromDirectory(extensionPath, "*.Extension.dll", Settings.Default.TrustLevel, DefaultDomain);
            }
        }
    

        /// <summary>
        /// Below HighTrust the new domain may not apply binding redirects, download code or honour
        /// publisher policy, so assemblies bind as compiled. AllowFullTrust is true only for
        /// FullTrust, and the base rejects any other domain that still comes out fully trusted.
        /// AllowDomainUnload lets net_unload_domain remove the domain later.
        /// </summary>
        [SecurityCritical]
        protected override DomainPolicy CreatePolicyForDomain(CodeTrustLevel trustLevel, string domainName)
        {
            var policy = new DomainPolicy();

            if (trustLevel < CodeTrustLevel.HighTrust)
            {
                policy.DisallowBindingRedirects = true;
                policy.DisallowCodeDownload = true;
                policy.DisallowPublisherPolicy = true;
            }

            policy.PermissionSet = GetPermissionSet(trustLevel);

            policy.TrustLevel = trustLevel;
            policy.AllowFullTrust = trustLevel == CodeTrustLevel.FullTrust;
            policy.AllowDomainUnload = true;

            return policy;
        }

        /// <summary>
        /// A file named after the level in the host's base directory, such as MediumTrust.xml,
        /// replaces the built-in set for that level. The file is read on each domain creation, so
        /// edits affect only domains created afterwards.
        /// </summary>
        static PermissionSet GetPermissionSet(CodeTrustLevel level)
        {
            PermissionSet permissionSet = null;
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, level + ".xml");

            if (File.Exists(path))
            {
                permissionSet = LoadPermissionSet(path);
            }
            else
            {
                permissionSet = GetBuiltInPermissionSet(level);
            }

            return permissionSet;
        }

        /// <summary>
        /// Writes the set's XML form, indented and UTF-8 encoded, to a new file. FileMode.CreateNew
        /// makes the call throw when the file already exists, so an existing override file is never
        /// overwritten.
        /// </summary>
        static void SavePermissionSet(PermissionSet permissionSet, string fileName)
        {
            if (permissionSet == null)
            {
                throw new ArgumentNullException("permissionSet");
            }

            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(permissionSet.ToXml().ToString());

            using (var fileStream = new FileStream(fileName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
            {
                var streamWriter = new StreamWriter(fileStream, Encoding.UTF8);
                var writer = new XmlTextWriter(streamWriter);

                writer.Formatting = Formatting.Indented;

                writer.WriteStartDocument();
                xmlDocument.WriteContentTo(writer);
                writer.Flush();
            }
        }

        /// <summary>
        /// Starts from an empty set and fills it from the file's XML. Whatever the file lists is
        /// therefore the whole grant for that level, and nothing from the built-in set is merged
        /// in.
        /// </summary>
        static PermissionSet LoadPermissionSet(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            var permissionSet = new PermissionSet(PermissionState.None);

            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var reader = new StreamReader(fileStream, Encoding.UTF8);

                var xmlBody = reader.ReadToEnd();
                var xmlDoc = SecurityElement.FromString(xmlBody);

                permissionSet.FromXml(xmlDoc);
            }

            return permissionSet;
        }

        /// <summary>
        /// Writes the built-in Low, Medium and High sets under path with the same names
        /// GetPermissionSet looks for, giving editable starting points. FullTrust gets no file.
        /// </summary>
        public static void SavePermissionSets(string path)
        {
            SavePermissionSet(GetBuiltInPermissionSet(CodeTrustLevel.LowTrust), Path.Combine(path, "LowTrust.xml"));
            SavePermissionSet(GetBuiltInPermissionSet(CodeTrustLevel.MediumTrust), Path.Combine(path, "MediumTrust.xml"));
            SavePermissionSet(GetBuiltInPermissionSet(CodeTrustLevel.HighTrust), Path.Combine(path, "HighTrust.xml"));
        }

        #region Permission Sets

        /// <summary>
        /// Any level other than the four named cases gets an empty set, which grants nothing.
        /// </summary>
        public static PermissionSet GetBuiltInPermissionSet(CodeTrustLevel level)
        {
            PermissionSet permissionSet = null;

            switch (level)
            {
                case CodeTrustLevel.LowTrust:
                    permissionSet = GetLowTrustPermissionSet();
                    break;

                case CodeTrustLevel.MediumTrust:
                    permissionSet = GetMediumTrustPermissionSet();
                    break;

                case CodeTrustLevel.HighTrust:
                    permissionSet = GetHighTrustPermissionSet();
                    break;

                case CodeTrustLevel.FullTrust:
                    permissionSet = GetFullTrustPermissionSet();
                    break;

                default:
                    permissionSet = new PermissionSet(PermissionState.None);
                    break;
            }

            return permissionSet;
        }

        /// <summary>
        /// Smallest grant: permission to execute, reflection limited to restricted member access,
        /// and the CodeIdentityPermission for this level.
        /// </summary>
        static PermissionSet GetLowTrustPermissionSet()
        {
            var permissionSet = new PermissionSet(PermissionState.None);

            permissionSet.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
            permissionSet.AddPermission(new ReflectionPermission(ReflectionPermissionFlag.RestrictedMemberAccess));
            permissionSet.AddPermission(new CodeIdentityPermission(CodeTrustLevel.LowTrust));

            return permissionSet;
        }

        /// <summary>
        /// Builds on the LowTrust set. PermissionSet.AddPermission unites a permission with one of
        /// the same type already present, so the ReflectionPermission added below widens the
        /// low-trust one to unrestricted instead of sitting beside it.
        /// </summary>
        static PermissionSet GetMediumTrustPermissionSet()
        {
            var permissionSet = GetLowTrustPermissionSet();

            // Needed to allow serialization to work in this security context.
            permissionSet.AddPermission(new SecurityPermission(SecurityPermissionFlag.SerializationFormatter));

            // Permits full reflection access.
            permissionSet.AddPermission(new ReflectionPermission(PermissionState.Unrestricted));

            // Allows registration of a TypeDescriptionProvider for a given type.
            permissionSet.AddPermission(new TypeDescriptorPermission(PermissionState.Unrestricted));

            // Enables File I/O access to read; the base directory, where the permission sets are read from, is not writable
            var fileIO = new FileIOPermission(PermissionState.None);
            // Read and path discovery apply to every file, local or not. No write or append access
            // is granted at this level.
            fileIO.AllLocalFiles = fileIO.AllFiles = FileIOPermissionAccess.PathDiscovery | FileIOPermissionAccess.Read;
            fileIO.AddPathList(FileIOPermissionAccess.PathDiscovery | FileIOPermissionAccess.Read, AppDomain.CurrentDomain.BaseDirectory);
            permissionSet.AddPermission(fileIO);

            // Enables Isolated Storage File access for User scope.
            var isoStore = new IsolatedStorageFilePermission(PermissionState.None);
            isoStore.UsageAllowed = IsolatedStorageContainment.ApplicationIsolationByUser;
            permissionSet.AddPermission(isoStore);

            // Permits read access to the main registry hives.
            var regPermission = new RegistryPermission(PermissionState.None);
            regPermission.AddPathList(RegistryPermissionAccess.Read, @"HKEY_LOCAL_MACHINE\SOFTWARE");
            regPermission.AddPathList(RegistryPermissionAccess.Read, @"HKEY_LOCAL_MACHINE\SYSTEM");
            regPermission.AddPathList(RegistryPermissionAccess.Read, @"HKEY_CURRENT_USER");
            regPermission.AddPathList(RegistryPermissionAccess.Read, @"HKEY_CLASSES_ROOT");
            permissionSet.AddPermission(regPermission);

            // Permits access to system configuration.
            permissionSet.AddPermission(new ConfigurationPermission(PermissionState.Unrestricted));

            // Permits access to environment variables.
            permissionSet.AddPermission(new EnvironmentPermission(PermissionState.Unrestricted));

            // Permits outgoing network connections to any host.
            permissionSet.AddPermission(new SocketPermission(NetworkAccess.Connect, TransportType.All, "*", SocketPermission.AllPorts));
            permissionSet.AddPermission(new WebPermission(NetworkAccess.Connect, new Regex(".*")));
            permissionSet.AddPermission(new DnsPermission(PermissionState.Unrestricted));
            permissionSet.AddPermission(new SmtpPermission(PermissionState.Unrestricted));

            // Permits use of the data protection API.
            permissionSet.AddPermission(new DataProtectionPermission(PermissionState.Unrestricted));

            // Access to Certificate Stores on machine level and user level.
            permissionSet.AddPermission(new StorePermission(
                                 StorePermissionFlags.EnumerateStores
                               | StorePermissionFlags.OpenStore
                               | StorePermissionFlags.EnumerateCertificates
                               ));
            // Key containers may be opened, used to sign and decrypt, and have their access rules
            // viewed. No other key container flag is given at this level.
            permissionSet.AddPermission(new KeyContainerPermission(
                                 KeyContainerPermissionFlags.Open
                               | KeyContainerPermissionFlags.Sign
                               | KeyContainerPermissionFlags.Decrypt
                               | KeyContainerPermissionFlags.ViewAcl
                               ));
            permissionSet.AddPermission(new CodeIdentityPermission(CodeTrustLevel.MediumTrust));

            return permissionSet;
        }

        /// <summary>
        /// Builds on the MediumTrust set. Through the same merging, file, registry, key container
        /// and certificate store access become unrestricted. The set also adds unmanaged code,
        /// skipping verification and thread control, plus unrestricted OLE DB, SQL client and
        /// network information access.
        /// </summary>
        static PermissionSet GetHighTrustPermissionSet()
        {
            var permissionSet = GetMediumTrustPermissionSet();

            // Using unmanaged code
            permissionSet.AddPermission(new SecurityPermission(SecurityPermissionFlag.UnmanagedCode
                | SecurityPermissionFlag.SkipVerification
                | SecurityPermissionFlag.ControlThread));

            permissionSet.AddPermission(new FileIOPermission(PermissionState.Unrestricted));
            permissionSet.AddPermission(new RegistryPermission(PermissionState.Unrestricted));
            permissionSet.AddPermission(new KeyContainerPermission(PermissionState.Unrestricted));
            permissionSet.AddPermission(new StorePermission(PermissionState.Unrestricted));

            permissionSet.AddPermission(new OleDbPermission(PermissionState.Unrestricted));
            permissionSet.AddPermission(new SqlClientPermission(PermissionState.Unrestricted));
            permissionSet.AddPermission(new NetworkInformationPermission(PermissionState.Unrestricted));

            permissionSet.AddPermission(new CodeIdentityPermission(CodeTrustLevel.HighTrust));

            return permissionSet;
        }

        /// <summary>
        /// An unrestricted set. Because IsUnrestricted is then true, the base does not add the boot
        /// loader's strong name to the trusted lists.
        /// </summary>
        static PermissionSet GetFullTrustPermissionSet()
        {
            return new PermissionSet(PermissionState.Unrestricted);
        }

        #endregion

        SqlFunctionBinder _functions = new SqlFunctionBinder();
    }
}
