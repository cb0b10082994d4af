/*
 * Keeps one application domain per name and loads MEF extension parts into it. The first request
 * for a name calls GetBootLoaderForDomain. That method asks the subclass for a DomainPolicy,
 * creates the domain with that grant while fully trusting the assembly holding BootLoader, and
 * unwraps a BootLoader proxy that lives inside the domain. Later requests with that name reuse the
 * cached loader, whatever trust level they pass. Startup must be called before the load methods,
 * which check for the host. Every load, lookup and unload runs under one static lock, and each
 * boot loader hands newly exported extensions to its host proxy once.
 */
namespace Virtuoso.Hosting.Internal
{
    using System.Diagnostics;
    using System.Collections.Generic;
    using System;
    using System.IO;
    using System.Security;
    using System.Security.Policy;
    using System.Security.Permissions;
    using System.Reflection;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;

    using Security;

    /// <summary>
    /// Manages loading and unloading of .NET types and assemblies.
    /// </summary>
    [SecurityCritical]
    internal abstract partial class ExtensionManagerBase<THost, TProxy, TExt, TExtMeta> : IDisposable 
        where TProxy : IHostProxy<THost, TExt, TExtMeta>, new()
    {
        #region Fields

        /// <summary>
        /// Static, so one lock guards every manager of the same closed generic type, not only this
        /// instance.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Boot loaders keyed by domain name. An entry is added only after its loader has started
        /// without throwing.
        /// </summary>
        Dictionary<string, BootLoader> _instances;
        THost _host;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes an instance of <see cref="ExtensionManager"/>.
        /// </summary>
        public ExtensionManagerBase()
        {
            _instances = new Dictionary<string, BootLoader>();
        }

        /// <summary>
        /// Finalizes an instance of <see cref="ExtensionManager"/>.
        /// </summary>
        [SecuritySafeCritical]
        ~ExtensionManagerBase()
        {
            // Passes false so no managed state is touched from the finalizer thread; the base does
            // nothing in that case.
            Dispose(false);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Releases all resources used by <see cref="ExtensionManager"/>.
        /// </summary>
        [SecuritySafeCritical]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases all unmanaged resources and optionally all managed resources held by <see cref="ExtensionManager"/>.
        /// </summary>
        [SecurityCritical]
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose unloads domains. Keys are copied first because
            // UnloadAppDomainInternal removes entries while the loop runs, and force=true skips
            // the CanUnload check so every entry is removed.
            if (disposing)
            {
                if (_instances != null)
                {
                    var keys = new string[_instances.Keys.Count];
                    _instances.Keys.CopyTo(keys, 0);

                    foreach (var key in keys)
                    {
                        UnloadAppDomainInternal(key, true);
                    }

                    _instances.Clear();
                    _instances = null;
                }
            }
        }

        /// <summary>
        /// Stores the host that every boot loader started afterwards receives. Loaders created
        /// earlier keep the host they were given.
        /// </summary>
        [SecurityCritical]
        public virtual void Startup(THost host)
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            _host = host;
        }

        /// <summary>
        /// Callers hold _lock while calling this. A cached loader is returned as is, so trustLevel
        /// only takes effect when the domain is created here.
        /// </summary>
        BootLoader GetBootLoaderForDomain(CodeTrustLevel trustLevel, string domainName)
        {
            BootLoader bootLoader;

            if (_instances.ContainsKey(domainName))
            {
                bootLoader = _instances[domainName];
                return bootLoader;
            }

            // "$self" creates no domain. The loader runs in the current domain at FullTrust with
            // unloading disallowed, so UnloadAppDomain refuses it and UnloadAllAppDomains skips
            // it.
            if (domainName == "$self")
            {
                bootLoader = new BootLoader();

                try
                {
                    bootLoader.Startup(_host, CodeTrustLevel.FullTrust, false);
                }
                catch
                {
                    // Releases the partly started loader's catalog, container and proxy before
                    // rethrowing, so nothing is cached for the name.
                    bootLoader.Dispose();
                    throw;
                }
                _instances.Add(domainName, bootLoader);
                return bootLoader;
            }

            // The strong name is built from the public key, name and version of the assembly that
            // holds BootLoader. It is what lets that code keep full trust inside a partially
            // trusted domain.
            var assembly = typeof(BootLoader).Assembly;
            var assemblyName = assembly.GetName();
            var strongName = new StrongName(new StrongNamePublicKeyBlob(assemblyName.GetPublicKey()), assemblyName.Name, assemblyName.Version);
            var policy = CreatePolicyForDomain(trustLevel, domainName);

            // Each policy setting is copied across. The base directory falls back to this
            // domain's, and the two boolean switches become the string "true" or null.
            var domainSetup = new AppDomainSetup()
            {
                ApplicationBase = policy.ApplicationBase ?? AppDomain.CurrentDomain.BaseDirectory,
                CachePath = policy.CachePath,
                ConfigurationFile = policy.ConfigurationFile,
                DisallowApplicationBaseProbing = policy.DisallowApplicationBaseProbing,
                DisallowBindingRedirects = policy.DisallowBindingRedirects,
                DisallowCodeDownload = policy.DisallowCodeDownload,
                DisallowPublisherPolicy = policy.DisallowPublisherPolicy,
                LicenseFile = policy.LicenseFile,
                PrivateBinPath = policy.PrivateBinPath,
                PrivateBinPathProbe = policy.PrivateBinPathProbe ? "true" : null,
                ShadowCopyDirectories = policy.ShadowCopyDirectories,
                ShadowCopyFiles = policy.ShadowCopyFiles ? "true" : null,
                LoaderOptimization = LoaderOptimization.MultiDomainHost
            };
            if (policy.DynamicBase != null)
            {
                domainSetup.DynamicBase = policy.DynamicBase;
            }

            // A policy without a grant gets an empty set, so the domain is created with no
            // permissions.
            if (policy.PermissionSet == null)
            {
                policy.PermissionSet = new PermissionSet(PermissionState.None);
            }

            // For a restricted grant, the boot loader's assembly is added once to both lists, so
            // partially trusted code may call it and it runs fully trusted itself. An unrestricted
            // grant needs neither list entry.
            if (!policy.PermissionSet.IsUnrestricted())
            {
                if (!policy.PartialTrustVisibleAssemblies.Contains(strongName))
                {
                    policy.PartialTrustVisibleAssemblies.Add(strongName);
                }

                if (!policy.FullTrustAssemblies.Contains(strongName))
                {
                    policy.FullTrustAssemblies.Add(strongName);
                }
            }

            var trustedAssemblies = new string[policy.PartialTrustVisibleAssemblies.Count];
            var j = 0;

            foreach (var item in policy.PartialTrustVisibleAssemblies)
            {
                // Each entry becomes the assembly name followed by ", PublicKey=" and its key
                // text, the form AppDomainSetup expects for partial-trust-visible assemblies.
                trustedAssemblies[j++] = item.Name + ", PublicKey=" + item.PublicKey;
            }

            domainSetup.PartialTrustVisibleAssemblies = trustedAssemblies;

            var fullTrustAssemblies = new StrongName[policy.FullTrustAssemblies.Count];
            policy.FullTrustAssemblies.CopyTo(fullTrustAssemblies, 0);

            // No evidence is supplied; the domain's grant comes from the permission set argument.
            Evidence evidence = null;

            var appDomain = AppDomain.CreateDomain(domainName, evidence, domainSetup, policy.PermissionSet, fullTrustAssemblies);

            try
            {
                // Creates the loader inside the new domain from this assembly's file and returns a
                // proxy, so later calls on bootLoader run in that domain.
                bootLoader = (BootLoader)appDomain.CreateInstanceFromAndUnwrap(assembly.ManifestModule.FullyQualifiedName, typeof(BootLoader).FullName);
                bootLoader.Startup(_host, policy.TrustLevel, policy.AllowDomainUnload);

                // Checked after startup against the domain's actual state. A policy that forbids
                // full trust but still yields a fully trusted domain is rejected.
                if (!policy.AllowFullTrust && bootLoader.AppDomain.IsFullyTrusted)
                {
                    throw new SecurityException(SR.Untranslated("The application domain '{0}' would receive full trust. This is not allowed for server-hosted domains.", domainName));
                }
            }
            catch
            {
                // Any failure unloads the new domain before rethrowing, so no domain or cache
                // entry is left behind for this name.
                AppDomain.Unload(appDomain);
                throw;
            }

            _instances.Add(domainName, bootLoader);

            return bootLoader;
        }

        /// <summary>
        /// Checks the arguments and that Startup ran, then under the lock gets or creates the
        /// domain and scans path for files matching searchPattern inside it.
        /// </summary>
        [SecurityCritical]
        public void LoadExtensionsFromDirectory(string path, string searchPattern, CodeTrustLevel trustLevel, string domainName)
        {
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

            if (_host == null)
            {
                throw new InvalidOperationException(SR.Untranslated("Startup has not been called"));
            }

            lock (_lock)
            {
                var bootLoader = GetBootLoaderForDomain(trustLevel, domainName);

                bootLoader.LoadExtensionsFromDirectory(path, searchPattern);
            }
        }

        /// <summary>
        /// Returns the full name of the loaded assembly as reported from inside the target domain.
        /// </summary>
        [SecurityCritical]
        public string LoadExtensionAssembly(string assemblyName, CodeTrustLevel trustLevel, string domainName)
        {
            if (assemblyName == null)
            {
                throw new ArgumentNullException("assemblyName");
            }

            if (domainName == null)
            {
                throw new ArgumentNullException("domainName");
            }

            if (_host == null)
            {
                throw new InvalidOperationException(SR.Untranslated("Startup has not been called"));
            }

            lock (_lock)
            {
                var bootLoader = GetBootLoaderForDomain(trustLevel, domainName);

                return bootLoader.LoadExtensionAssembly(assemblyName);
            }
        }

        /// <summary>
        /// Works like the name overload, but the raw image bytes cross the domain boundary and are
        /// loaded there.
        /// </summary>
        [SecurityCritical]
        public string LoadExtensionAssembly(byte[] assemblyData, CodeTrustLevel trustLevel, string domainName)
        {
            if (assemblyData == null)
            {
                throw new ArgumentNullException("assemblyData");
            }

            if (domainName == null)
            {
                throw new ArgumentNullException("domainName");
            }

            if (_host == null)
            {
                throw new InvalidOperationException(SR.Untranslated("Startup has not been called"));
            }

            lock (_lock)
            {
                var bootLoader = GetBootLoaderForDomain(trustLevel, domainName);

                return bootLoader.LoadExtensionAssembly(assemblyData);
            }
        }

        /// <summary>
        /// Creates the domain if needed and returns its loader's host proxy, which is reached
        /// through the loader inside that domain.
        /// </summary>
        [SecurityCritical]
        public TProxy GetHostProxy(CodeTrustLevel trustLevel, string domainName)
        {
            if (domainName == null)
            {
                throw new ArgumentNullException("domainName");
            }

            lock (_lock)
            {
                var bootLoader = GetBootLoaderForDomain(trustLevel, domainName);

                return bootLoader.HostProxy;
            }
        }

        /// <summary>
        /// The entry is removed before the loader is disposed and the domain unloaded. Even when
        /// the unload raises the swallowed CannotUnloadAppDomainException, the name is free, and a
        /// later request creates a fresh domain. An unknown name does nothing.
        /// </summary>
        [SecurityCritical]
        private void UnloadAppDomainInternal(string domainName, bool force)
        {
            if (_instances.ContainsKey(domainName))
            {
                var bootLoader = _instances[domainName];

                if (!force && !bootLoader.CanUnload)
                {
                    throw new SecurityException(SR.Untranslated("Domain {0} cannot be unloaded", domainName));
                }

                _instances.Remove(domainName);
                ((IDisposable)bootLoader).Dispose();

                try
                {
                    AppDomain.Unload(bootLoader.AppDomain);
                }
                catch (CannotUnloadAppDomainException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// An empty name throws ArgumentNullException just as null does. A loader started with
        /// unloading disallowed raises a SecurityException from the internal call.
        /// </summary>
        [SecurityCritical]
        public void UnloadAppDomain(string domainName)
        {
            if (String.IsNullOrEmpty(domainName))
            {
                throw new ArgumentNullException("domainName");
            }

            lock (_lock)
            {
                UnloadAppDomainInternal(domainName, false);
            }
        }

        [SecurityCritical]
        public void UnloadAllAppDomains()
        {
            lock (_lock)
            {
                // Keys are copied because unloading removes entries. Loaders that cannot unload
                // are skipped rather than failing the whole call.
                string[] appDomainIds = new string[_instances.Keys.Count];
                _instances.Keys.CopyTo(appDomainIds, 0);

                foreach (string id in appDomainIds)
                {
                    if (_instances[id].CanUnload)
                    {
                        UnloadAppDomainInternal(id, false);
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Default until Startup stores a host.
        /// </summary>
        protected THost Host
        {
            [SecurityCritical]
            get { return _host; }
        }

        #endregion

        #region CreatePolicyForDomain

        [SecurityCritical]
        protected abstract DomainPolicy CreatePolicyForDomain(CodeTrustLevel trustLevel, string domainName);

        #endregion

        #region Nested Types

        partial class BootLoader : MarshalByRefObject, IDisposable
        {
            /// <summary>
            /// Runs in the target domain, so the proxy, catalog and container are created there.
            /// The container draws parts from the aggregate catalog, which starts empty.
            /// </summary>
            public BootLoader()
            {
                _hostProxy = new TProxy();
                _catalog = new AggregateCatalog();
                _container = new CompositionContainer(_catalog);
            }

            [SecuritySafeCritical]
            public void Dispose()
            {
                // Each member is nulled after disposal, so a second Dispose does nothing.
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

                if (_hostProxy != null)
                {
                    _hostProxy.Dispose();
                    _hostProxy = default(TProxy);
                }
            }

            /// <summary>
            /// Evaluated where the loader lives, so through the proxy this yields the created
            /// domain, and for "$self" the current one.
            /// </summary>
            public AppDomain AppDomain
            {
                get
                {
                    return AppDomain.CurrentDomain;
                }
            }

            public bool CanUnload
            {
                get
                {
                    return _canUnload;
                }
            }

            public TProxy HostProxy
            {
                get
                {
                    return _hostProxy;
                }
            }

            /// <summary>
            /// Order matters: the proxy starts with the host and trust level, the catalog gains the
            /// proxy type's assembly, and then the proxy itself is composed as a part so its
            /// imports are filled from the container.
            /// </summary>
            [SecurityCritical]
            public void Startup(THost host, CodeTrustLevel trustLevel, bool canUnload)
            {
                _canUnload = canUnload;
                _hostProxy.Startup(host, trustLevel);

                _catalog.Catalogs.Add(new AssemblyCatalog(typeof(TProxy).Assembly));

                var batch = new CompositionBatch();
                batch.AddPart(AttributedModelServices.CreatePart(_hostProxy));

                _container.Compose(batch);
            }

            [SecurityCritical]
            public void LoadExtensionsFromDirectory(string path, string searchPattern)
            {
                try
                {
                    {
                        // Asserts local file read and path discovery plus member-access
                        // reflection, so scanning the directory is not blocked by a restrictive
                        // domain grant. RevertAssert ends the assert once the catalog is added,
                        // before extensions start.
                        var permission = new PermissionSet(PermissionState.None);
                        var fileIOPermission = new FileIOPermission(PermissionState.None);
                        fileIOPermission.AllLocalFiles = FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery;

                        permission.AddPermission(fileIOPermission);
                        permission.AddPermission(new ReflectionPermission(ReflectionPermissionFlag.MemberAccess));
                        permission.Assert();
                    }
                    var catalog = new DirectoryCatalog(path, searchPattern);

                    try
                    {
                        _catalog.Catalogs.Add(catalog);
                    }
                    catch
                    {
                        // A catalog that could not be added is disposed here rather than left
                        // open.
                        catalog.Dispose();
                        throw;
                    }

                    CodeAccessPermission.RevertAssert();

                    // Start any newly-loaded extension assembly parts
                    StartNewExtensions();
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (Exception e)
                {
                    // Any other failure, including one raised while starting extensions, is
                    // wrapped with the original as the inner exception. A missing directory is
                    // caught above and ignored.
                    throw new TypeLoadException(SR.Untranslated("Failed to load extensions"), e);
                }
            }

            /// <summary>
            /// Throws if an assembly with the same full name is already loaded in this domain, if
            /// the image targets a runtime other than the running one, or if it has an entry point.
            /// </summary>
            void CheckValidAssembly(Assembly assembly)
            {
                var assemblies = AppDomain.GetAssemblies();

                foreach (var assem in assemblies)
                {
                    if (assem.FullName == assembly.FullName)
                    {
                        throw new TypeLoadException(SR.Untranslated("The assembly '{0}' has already been loaded into application domain '{1}'.", assembly.FullName, AppDomain.CurrentDomain.FriendlyName));
                    }
                }
                // Compared as exact strings, so an image built for any other runtime version is
                // rejected.
                var version = System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion();

                if (assembly.ImageRuntimeVersion != version)
                {
                    throw new TypeLoadException(SR.Untranslated("The assembly '{0}' references the .NET Framework version {1}, which is not supported.", assembly.FullName, assembly.ImageRuntimeVersion));
                }

                if (assembly.EntryPoint != null)
                {
                    throw new TypeLoadException(SR.Untranslated("The assembly '{0}' has an entrypoint.", assembly.FullName));
                }
            }

            [SecurityCritical]
            public string LoadExtensionAssembly(string assemblyName)
            {
                // A reflection-only load lets the checks inspect the assembly without running its
                // code. It is loaded for execution only after they pass.
                var tempAssembly = Assembly.ReflectionOnlyLoad(assemblyName);
                CheckValidAssembly(tempAssembly);

                // At this point we say nothing bad is an issue, so we load the assembly
                // and proceed
                var assembly = Assembly.Load(assemblyName);
                // Adding the catalog makes the assembly's parts visible to the container, where
                // StartNewExtensions picks them up.
                var catalog = new AssemblyCatalog(assembly);

                try
                {
                    _catalog.Catalogs.Add(catalog);
                }
                catch
                {
                    catalog.Dispose();
                    throw;
                }

                // Start any newly-loaded extension assembly parts
                StartNewExtensions();

                return assembly.FullName;
            }

            [SecurityCritical]
            public string LoadExtensionAssembly(byte[] assemblyData)
            {
                // Same checks as the name overload, made on a reflection-only copy of the bytes.
                var tempAssembly = Assembly.ReflectionOnlyLoad(assemblyData);
                CheckValidAssembly(tempAssembly);

                // At this point we say nothing bad is an issue, so we load the assembly
                // and proceed
                var assembly = Assembly.Load(assemblyData, null, System.Security.SecurityContextSource.CurrentAppDomain);
                
                // The executable load above uses SecurityContextSource.CurrentAppDomain, so the
                // assembly receives this domain's grant.
                var catalog = new AssemblyCatalog(assembly);

                try
                {
                    _catalog.Catalogs.Add(catalog);
                }
                catch
                {
                    catalog.Dispose();
                    throw;
                }

                // Start any newly-loaded extension assembly parts
                StartNewExtensions();

                return assembly.FullName;
            }

            // Starts the extensions that a load added to the container; each starts once
            [SecurityCritical]
            void StartNewExtensions()
            {
                // Walks every export, not only new ones. The set of started extensions filters out
                // those already handed over, and Value is evaluated only when the proxy accepts
                // the metadata. An export rejected by CanAddExtension is checked again on each
                // later load.
                foreach (var export in _container.GetExports<TExt, TExtMeta>())
                {
                    if (_hostProxy.CanAddExtension(export.Metadata) && _startedExtensions.Add(export.Value))
                    {
                        _hostProxy.AddExtension(export.Value);
                    }
                }
            }

            // The boot loader MUST live forever; override the default lease
            [SecurityCritical]
            public override object InitializeLifetimeService()
            {
                return null;
            }


            #region Fields

            TProxy _hostProxy;
            AggregateCatalog _catalog;
            CompositionContainer _container;
            bool _canUnload;
            /// <summary>
            /// Instances already passed to AddExtension, compared with the type's default equality.
            /// </summary>
            HashSet<TExt> _startedExtensions = new HashSet<TExt>();

            #endregion


            #region Properties

            public static BooleanSwitch Tracing = new BooleanSwitch("TraceExtensionManager", "");

            #endregion
        }

        #endregion
    }
}
