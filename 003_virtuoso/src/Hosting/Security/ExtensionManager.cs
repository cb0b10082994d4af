/*
 * Keeps one sandboxed AppDomain per name, each running a BootLoader created inside it, and lets
 * DBA-only SQL built-ins load assemblies into a named domain, unload a domain or force a
 * collection. GetBootLoaderForDomain creates a domain on first use with restricted permissions,
 * refuses it if it turns out fully trusted, and hooks the domain's DomainUnload event back to
 * OnDomainUnload so the dictionary entry disappears when the domain does. Inside each domain,
 * BootLoader adds assemblies to a MEF aggregate catalog and starts each newly exported
 * IVirtuosoExtension once. Startup must run before any other member because it creates the
 * dictionary.
 */
namespace Virtuoso.Hosting.Security
{
    using System;
    using System.IO;
    using System.Security;
    using System.Security.Permissions;
    using System.Security.Policy;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.ComponentModel.Composition.Primitives;
    using Virtuoso.Hosting.Internal;
    using System.Collections.Generic;
    public sealed class ExtensionManager : MarshalByRefObject
    {
        /// <summary>
        /// Keyed by the name passed to AppDomain.CreateDomain, which is also the domain's
        /// FriendlyName, so OnDomainUnload can find the entry from the sender alone.
        /// </summary>
        private Dictionary<string, BootLoader> _instances;
        private INativeMethods _methods;
        private List<SqlFunctionRegistration> _builtins;

        [System.Security.SecurityCritical]
        public void Startup (INativeMethods methods)
        {
            // Any other member called before this line runs would hit a null dictionary.
            _instances = new Dictionary<string, BootLoader>();
            this._methods = methods;
            _builtins = new List<SqlFunctionRegistration>();
            _builtins.Add(SqlFunctionRegistration.Create(methods, "net_load_assembly", new Func<global::Virtuoso.Hosting.Internal.SqlFunctionContext, object>(BIF_net_load_assembly)));
            _builtins.Add(SqlFunctionRegistration.Create(methods, "net_unload_domain", new Func<global::Virtuoso.Hosting.Internal.SqlFunctionContext, object>(BIF_net_unload_domain)));
            _builtins.Add(SqlFunctionRegistration.Create(methods, "net_gc", new Func<global::Virtuoso.Hosting.Internal.SqlFunctionContext, object>(BIF_net_gc)));
        }

        [System.Security.SecuritySafeCritical]
        private object BIF_net_load_assembly (SqlFunctionContext context)
        {
            string domain;

            // The caller's privileges are checked before any argument is read.
            context.CheckDba();
            string fullpath = context.StringArgument(0);
            // With one argument, as in net_load_assembly('X'), the assembly goes into the shared
            // "Plugins" domain; a second argument picks or creates another domain.
            domain = "Plugins";
            if (context.ArgumentCount > 1)
            {
                domain = context.StringArgument(1);
            }

            // The SQL result is the loaded assembly's full name, or null when BootLoader refused
            // it.
            return this.LoadExtensionAssembly(fullpath, domain);
        }

        [System.Security.SecuritySafeCritical]
        private object BIF_net_unload_domain (SqlFunctionContext context)
        {
            string name;

            context.CheckDba();
            name = context.StringArgument(0);
            // An unknown domain name does nothing.
            this.UnloadAppDomain(name);
            return null;
        }

        [System.Security.SecuritySafeCritical]
        private object BIF_net_gc (SqlFunctionContext context)
        {
            context.CheckDba();
            // Forces a full collection of all generations in the calling domain.
            GC.Collect(2, GCCollectionMode.Forced);
            return null;
        }
        [SecurityCritical]
        private BootLoader GetBootLoaderForDomain (string domainName)
        {
            // A domain is created once per name and reused by later loads.
            if (_instances.ContainsKey(domainName))
            {
                return _instances[domainName];
            }
            AppDomainSetup info;
            Assembly thisAsm;
            StrongName thisAsmIdentity;
            thisAsm = typeof(ExtensionManager).Assembly;
            // The hosting assembly's strong name serves two roles below: it is listed as visible
            // to partial-trust code and passed as the one fully trusted assembly of the new
            // domain.
            thisAsmIdentity = thisAsm.Evidence.GetHostEvidence<StrongName>();
            info = new AppDomainSetup();
            info.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            // The entry has the form "Name, PublicKey=..." built from the strong name, allowing
            // sandboxed plugin code to call into this assembly.
            info.PartialTrustVisibleAssemblies = new string[]
            {
                thisAsmIdentity.Name + ", PublicKey="+thisAsmIdentity.PublicKey.ToString()
            };
            // These three settings stop assembly binding in the new domain from being redirected
            // or downloaded, so it binds from the application base.
            info.DisallowCodeDownload = true;
            info.DisallowPublisherPolicy = true;
            info.DisallowBindingRedirects = true;
            PermissionSet psDomain = HostSecurity.DefaultPermissions;
            Evidence evDomain = null;
            // Everything in the domain gets psDomain except the hosting assembly, which the last
            // argument makes fully trusted.
            AppDomain newDomain = AppDomain.CreateDomain(domainName, evDomain, info, psDomain, thisAsmIdentity);
            BootLoader newBootLoader;
            try
            {
                // The BootLoader is instantiated inside the new domain; Unwrap yields a proxy
                // whose calls run there.
                newBootLoader = (BootLoader)Activator.CreateInstanceFrom(newDomain, thisAsm.ManifestModule.FullyQualifiedName, typeof(BootLoader).FullName).Unwrap();
                newBootLoader.Startup(_methods);
                newBootLoader.RegisterDomainUnload(this);
                // BootLoader.AppDomain is evaluated inside the new domain, so this reports the
                // sandbox's trust level, not the caller's.
                if (newBootLoader.AppDomain.IsFullyTrusted)
                {
                    throw new SecurityException(SR.Untranslated("The application domain '{0}' would receive full trust." +
                        "This is not allowed for server-hosted domains.", domainName));
                }
            }
            catch
            {
                // Any failure, including the trust check, unloads the domain so nothing
                // half-initialised remains and no dictionary entry is added.
                AppDomain.Unload(newDomain);
                throw;
            }
            // Reached only after every setup step and the trust check succeeded.
            _instances.Add(domainName, newBootLoader);
            return newBootLoader;
        }

        [SecurityCritical]
        private void OnDomainUnload (Object sender, EventArgs e)
        {
            AppDomain domain = (AppDomain)sender;
            string name = domain.FriendlyName;
            if (_instances.ContainsKey(name))
            {
                _instances.Remove(name);
            }
        }

        [SecurityCritical]
        public AppDomain GetAppDomain (string domainName)
        {
            if (_instances.ContainsKey(domainName))
            {
                return _instances[domainName].AppDomain;
            }
            return null;
        }

        [SecurityCritical]
        public void LoadExtensionsFromDirectory (string path, string searchPattern, string domainName)
        {
            BootLoader bl;

            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            if (searchPattern == null)
            {
                throw new ArgumentNullException("searchPattern");
            }
            if (domainName == null)
            {
                throw new ArgumentNullException("domainName");
            }
            // Creates the domain on first use of this name.
            bl = this.GetBootLoaderForDomain(domainName);
            bl.LoadExtensionsFromDirectory(path, searchPattern);
        }

        [SecurityCritical]
        public string LoadExtensionAssembly (string assemblyName, string domainName)
        {
            if (assemblyName == null)
            {
                throw new ArgumentNullException("assemblyName");
            }
            if (domainName == null)
            {
                throw new ArgumentNullException("domainName");
            }
            // Throws if the domain cannot be created or would be fully trusted.
            BootLoader bl = this.GetBootLoaderForDomain(domainName);
            return bl.LoadExtensionAssembly(assemblyName);
        }
        [SecurityCritical]
        public void UnloadAppDomain (string domainName)
        {
            // Null for names never created or already unloaded, making the call a no-op.
            AppDomain ad = this.GetAppDomain(domainName);
            if (ad != null)
            {
                AppDomain.Unload(ad);
            }
        }

        [SecurityCritical]
        public void UnloadAllAppDomains ()
        {
            // The keys are copied first because each unload removes its entry through
            // OnDomainUnload, which would break an enumeration over the live collection.
            string[] names = new string[this._instances.Keys.Count];
            this._instances.Keys.CopyTo(names, 0);
            foreach (string name in names)
            {
                this.UnloadAppDomain(name);
            }
        }

        [SecurityCritical]
        public override object InitializeLifetimeService ()
        {
            // A null lease keeps the remoting proxy alive for the life of the domain instead of
            // expiring.
            return null;
        }

        /// <summary>
        /// Runs inside its sandboxed domain and is reached from the manager only through a proxy;
        /// owns the server, the aggregate catalog and the container built on it.
        /// </summary>
        private class BootLoader : MarshalByRefObject, IDisposable
        {
            private VirtuosoServer _server;
            private AggregateCatalog _catalog;
            private CompositionContainer _container;
            /// <summary>
            /// Lets each extension instance have Startup called exactly once across repeated loads.
            /// </summary>
            private HashSet<IVirtuosoExtension> _startedPlugins = new HashSet<IVirtuosoExtension>();

            public BootLoader ()
            {
                _server = new VirtuosoServer();
                _catalog = new AggregateCatalog();
                _container = new CompositionContainer(_catalog);
            }

            ~BootLoader ()
            {
                Disposer();
            }

            public void Dispose ()
            {
                Disposer();
                GC.SuppressFinalize(this);
            }

            [SecuritySafeCritical]
            private void Disposer ()
            {
                if (_server != null)
                {
                    _server.Dispose();
                    _server = null;
                }
                if (_catalog != null)
                {
                    _catalog.Dispose();
                    _catalog = null;
                }
                if (_container != null)
                {
                    _container.Dispose();
                    _container = null;
                }
            }

            public AppDomain AppDomain
            {
                get
                {
                    // Because the object lives in the sandbox, this is the sandbox domain even
                    // when the call comes from the manager's domain.
                    return System.AppDomain.CurrentDomain;
                }
            }

            [SecurityCritical]
            public void Startup (INativeMethods methods)
            {
                _server.Startup(methods);
                // This assembly's own parts are made available alongside plugin parts.
                _catalog.Catalogs.Add(new AssemblyCatalog(typeof(BootLoader).Assembly));
                CompositionBatch batch = new CompositionBatch();
                // The server instance itself is added as a composed part so its exports can
                // satisfy plugin imports.
                batch.AddPart(AttributedModelServices.CreatePart(_server));
                _container.Compose(batch);
            }

            [SecurityCritical]
            public void RegisterDomainUnload (ExtensionManager manager)
            {
                this.AppDomain.DomainUnload += new EventHandler(manager.OnDomainUnload);
            }

            [SecurityCritical]
            private void StartNewPlugins ()
            {
                IVirtuosoExtension extension;

                // Exports already materialised on an earlier call are skipped, so only parts new
                // since the last catalog change are constructed.
                foreach (Lazy<IVirtuosoExtension> export in _container.GetExports<IVirtuosoExtension>())
                {
                    if (!export.IsValueCreated)
                    {
                        try
                        {
                            // Member access is asserted only while MEF constructs the part, since
                            // part types may use non-public members; the assert is reverted right
                            // after.
                            new ReflectionPermission(ReflectionPermissionFlag.MemberAccess).Assert();
                            extension = export.Value;
                            CodeAccessPermission.RevertAssert();
                            // HashSet.Add returns false for an instance already started.
                            if (_startedPlugins.Add(extension))
                            {
                                extension.Startup();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any construction or Startup failure becomes a TypeLoadException
                            // naming the assembly when the instance exists, otherwise null.
                            throw new TypeLoadException(SR.Untranslated("Assembly `{0}' failed to initialize ({1})", export.IsValueCreated ? export.Value.GetType().Assembly : null, ex.Message));
                        }
                    }
                }
            }

            [SecurityCritical]
            public void LoadExtensionsFromDirectory (string path, string searchPattern)
            {
                // A missing directory is silently ignored; any other failure is logged instead of
                // thrown, so the domain keeps running with fewer plugins.
                try
                {
                    // The assert grants only read and path discovery on local files plus member
                    // access, enough for DirectoryCatalog to scan and load the matching files.
                    PermissionSet permissions = new PermissionSet(PermissionState.None);
                    FileIOPermission fileAccess = new FileIOPermission(PermissionState.None);
                    fileAccess.AllLocalFiles = FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery;
                    permissions.AddPermission(fileAccess);
                    permissions.AddPermission(new ReflectionPermission(ReflectionPermissionFlag.MemberAccess));
                    permissions.Assert();
                    ComposablePartCatalog catalog = new DirectoryCatalog(path, searchPattern);
                    try
                    {
                        _catalog.Catalogs.Add(catalog);
                    }
                    catch
                    {
                        // A catalog that could not be added is disposed here since nothing else
                        // owns it.
                        catalog.Dispose();
                        throw;
                    }
                    CodeAccessPermission.RevertAssert();
                    // Plugins start only after the assert is reverted, so their Startup runs under
                    // the domain's normal permissions.
                    StartNewPlugins();
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    _server.LogError(SR.Untranslated("========================================"));
                    _server.LogError(SR.Untranslated("Exception while loading plugins:"));
                    _server.LogError(ex.Message);
                    _server.LogError(SR.Untranslated("One or more plugins are not functional."));
                    _server.LogError(SR.Untranslated("Fix the cause, and restart the server."));
                    _server.LogError(SR.Untranslated("========================================"));
                }
            }

            [SecurityCritical]
            public string LoadExtensionAssembly (string assemblyName)
            {
                // Reflection-only loading reads metadata for the checks below without running any
                // of the assembly's code.
                Assembly assembly = Assembly.ReflectionOnlyLoad(assemblyName);
                foreach (Assembly loaded in this.AppDomain.GetAssemblies())
                {
                    // Full names are compared, so the same assembly cannot be loaded twice into
                    // one domain even from a different path.
                    if (loaded.FullName == assembly.FullName)
                    {
                        _server.LogError("The assembly '{0}' has already been loaded into application domain '{1}'.", assemblyName, System.AppDomain.CurrentDomain.FriendlyName);
                        return null;
                    }
                }
                string runtimeVersion = RuntimeEnvironment.GetSystemVersion();
                // This is an exact string match, so an assembly built for any other runtime
                // version is refused.
                if (assembly.ImageRuntimeVersion != runtimeVersion)
                {
                    _server.LogError("The assembly '{0}' references the .NET Framework version {1}, which is not supported.", assemblyName, assembly.ImageRuntimeVersion);
                    _server.LogError("The plugin was not loaded. Please recompile it for {0}.", runtimeVersion);
                    return null;
                }
                // Executables are refused; only libraries are accepted as plugins.
                if (assembly.EntryPoint != null)
                {
                    _server.LogError("The assembly '{0}' has an entrypoint.", assemblyName);
                    return null;
                }
                // The assembly is loaded for execution only after passing every check.
                assembly = Assembly.Load(assemblyName);
                ComposablePartCatalog catalog = new AssemblyCatalog(assembly);
                try
                {
                    _catalog.Catalogs.Add(catalog);
                }
                catch
                {
                    catalog.Dispose();
                    throw;
                }
                StartNewPlugins();
                _server.LogInfo("Loaded assembly {0}", assembly.FullName);
                // This full name becomes the result of net_load_assembly.
                return assembly.FullName;
            }

            [SecurityCritical]
            public override object InitializeLifetimeService ()
            {
                // Keeps the proxy held by the manager from expiring.
                return null;
            }
        }
    }
}
