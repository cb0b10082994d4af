/*
 * Holds an extension manager and a web request handler. It starts both with the host's native
 * methods, then auto-loads extensions, passes each HTTP request to the handler and disposes both
 * together.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Security;
using Virtuoso.Hosting.Web;

namespace Virtuoso.Hosting.Internal
{
    /// <summary>
    /// What the native host creates and starts: the extension manager and the web request handler.
    /// </summary>
    [SecurityCritical]
    public sealed class HostingEntry : IDisposable
    {
        private ExtensionManager _extensions = new ExtensionManager();
        private Handler _handler = new Handler();

        public void Startup(INativeMethods methods)
        {
            // An exception in any of these steps is logged with its message and not rethrown, so
            // the steps after the failing one are skipped and Startup still returns normally.
            try
            {
                _extensions.Startup(methods);
                _handler.Startup(methods);
                _extensions.AutoLoad();
            }
            catch (Exception e)
            {
                methods.Server_logmsg(LogLevel.Error, "Unable to start the .NET hosting: {0}", e.Message);
            }
        }

        public IntPtr HandleRequest(string requestLine, WebHeaderCollection headers, NameValueCollection serverVars, byte[] entityBody, out string statusLine, out WebHeaderCollection responseHeaders)
        {
            return _handler.HandleRequest(requestLine, headers, serverVars, entityBody, out statusLine, out responseHeaders);
        }

        public void Dispose()
        {
            _extensions.Dispose();
            _handler.Dispose();
        }
    }
}
