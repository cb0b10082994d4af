using System;
using System.Security;
using Virtuoso.Hosting.Security;

namespace Virtuoso.Hosting.Internal
{
    /// <summary>
    /// Interface through which the native host starts up the managed server and loads extensions.
    /// </summary>
    internal interface IHostProxy<THost, TExt, TExtMeta> : IDisposable
    {
        [SecurityCritical]
        void Startup(THost host, CodeTrustLevel trustLevel);

        [SecurityCritical]
        bool CanAddExtension(TExtMeta meta);

        [SecurityCritical]
        void AddExtension(TExt extension);
    }
}
