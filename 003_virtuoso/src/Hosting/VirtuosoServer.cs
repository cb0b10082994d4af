/*
 * Exported server object that sits between the native host and managed extensions. The host first
 * calls Startup with the native method table and trust level, then checks each extension's
 * metadata with CanAddExtension and calls AddExtension, which runs that extension's Startup.
 * Extensions register SQL-callable delegates through the Register overloads into a shared
 * SqlFunctionBinder. Log calls go to the native server log once Startup has stored the method
 * table, and to the console before that. Dispose and the finalizer both release the binder through
 * Disposer.
 */
using System;
using System.ComponentModel.Composition;
using Virtuoso.Hosting.Internal;
using Virtuoso.Hosting.Security;
using Virtuoso.Hosting.Web;

namespace Virtuoso.Hosting
{
    // This is the boundary between CLR interop and the semi-managed extensions that live within a combined
    // .NET Framework instance.
    //
    // Do not allow unhandled exceptions to propagate across this boundary!

    [Export]
    public sealed class VirtuosoServer : IHostProxy<INativeMethods, IVirtuosoExtension, IVirtuosoExtensionMetadata>, IDisposable
    {
        /// <summary>
        /// Holds every registered function. Disposer releases it and sets it to null.
        /// </summary>
        private SqlFunctionBinder _functions = new SqlFunctionBinder();
        private CodeTrustLevel    _trustLevel;
        /// <summary>
        /// Stays null until Startup runs; the Log methods test it to pick the console or the native
        /// log.
        /// </summary>
        private INativeMethods    _methods;

        /// <summary>
        /// Reached only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~VirtuosoServer()
        {
            Disposer();
        }

        public void Dispose()
        {
            Disposer();
            // The binder has already been released, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        [System.Security.SecuritySafeCritical]
        private void Disposer()
        {
            // The null check makes repeat calls harmless: a second Dispose, or Dispose followed by
            // the finalizer, finds the field null and returns.
            if (_functions != null)
            {
                _functions.Dispose();
                _functions = null;
            }
        }

        [System.Security.SecuritySafeCritical]
        public void LogDebug(string format, params object[] args)
        {
            // A null format is rejected before either output path, so the console and the native
            // log get the same check.
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }

            // Before Startup there is no native logger, so Console.WriteLine applies composite
            // formatting to format and args itself.
            if (_methods == null)
            {
                Console.WriteLine(format, args);
                return;
            }

            // format and args go to the native logger as they are; this method does no formatting.
            _methods.Server_logmsg(LogLevel.Debug, format, args);
        }

        [System.Security.SecuritySafeCritical]
        public void LogInfo(string format, params object[] args)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }

            if (_methods == null)
            {
                Console.WriteLine(format, args);
                return;
            }

            _methods.Server_logmsg(LogLevel.Info, format, args);
        }

        [System.Security.SecuritySafeCritical]
        public void LogError(string format, params object[] args)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }

            if (_methods == null)
            {
                Console.WriteLine(format, args);
                return;
            }

            _methods.Server_logmsg(LogLevel.Error, format, args);
        }

        /// <summary>
        /// Unlike the Register overloads, the delegate receives a SqlFunctionContext and its result
        /// type T is chosen by the caller.
        /// </summary>
        public void RegisterFunction<T>(string name, Func<SqlFunctionContext, T> function)
        {
            _functions.AddContextFunction(name, function);
        }

        /// <summary>
        /// Each Register overload passes its delegate to the matching binder Add. Actions and funcs
        /// take up to four arguments.
        /// </summary>
        public void Register(string name, Action action)
        {
            _functions.Add(name, action);
        }

        public void Register<T1>(string name, Action<T1> action)
        {
            _functions.Add<T1>(name, action);
        }

        public void Register<T1, T2>(string name, Action<T1, T2> action)
        {
            _functions.Add<T1, T2>(name, action);
        }

        public void Register<T1, T2, T3>(string name, Action<T1, T2, T3> action)
        {
            _functions.Add<T1, T2, T3>(name, action);
        }

        public void Register<T1, T2, T3, T4>(string name, Action<T1, T2, T3, T4> action)
        {
            _functions.Add<T1, T2, T3, T4>(name, action);
        }

        public void Register<TRes>(string name, Func<TRes> action)
        {
            _functions.Add<TRes>(name, action);
        }

        public void Register<T1, TRes>(string name, Func<T1, TRes> action)
        {
            _functions.Add<T1, TRes>(name, action);
        }

        public void Register<T1, T2, TRes>(string name, Func<T1, T2, TRes> action)
        {
            _functions.Add<T1, T2, TRes>(name, action);
        }

        public void Register<T1, T2, T3, TRes>(string name, Func<T1, T2, T3, TRes> action)
        {
            _functions.Add<T1, T2, T3, TRes>(name, action);
        }

        public void Register<T1, T2, T3, T4, TRes>(string name, Func<T1, T2, T3, T4, TRes> action)
        {
            _functions.Add<T1, T2, T3, T4, TRes>(name, action);
        }

        // Internal interaction interface.

        [System.Security.SecurityCritical]
        void IHostProxy<INativeMethods, IVirtuosoExtension, IVirtuosoExtensionMetadata>.Startup(INativeMethods methods, CodeTrustLevel trustLevel)
        {
            _methods    = methods;
            _trustLevel = trustLevel;

            // The binder starts only after both fields are stored, so logging already reaches the
            // native host during binder startup.
            _functions.Startup(methods);
        }

        [System.Security.SecurityCritical]
        bool IHostProxy<INativeMethods, IVirtuosoExtension, IVirtuosoExtensionMetadata>.CanAddExtension(IVirtuosoExtensionMetadata ext)
        {
            // Both bounds are inclusive, so a host level equal to the minimum or the maximum is
            // accepted. The comparison uses the enum's underlying values, so the order of
            // CodeTrustLevel members decides the result.
            if (ext.MinimalRequiredTrustLevel <= _trustLevel && _trustLevel <= ext.MaximalRequiredTrustLevel)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        [System.Security.SecurityCritical]
        void IHostProxy<INativeMethods, IVirtuosoExtension, IVirtuosoExtensionMetadata>.AddExtension(IVirtuosoExtension ext)
        {
            // Adding an extension only runs its Startup; this class keeps no list of added
            // extensions.
            ext.Startup();
        }
    }
}
