/*
 * Registers env_domain, a SQL function without arguments that returns the friendly name of the
 * application domain running the extension.
 */
using System;
using Virtuoso.Hosting;

namespace Env
{
    /// <summary>Loaded from $VIRTUOSO_EXTENSIONS.</summary>
    [VirtuosoExtension]
    public class EnvExtension : VirtuosoExtension
    {
        public override void Startup()
        {
            VirtuosoServer.Register<string>("env_domain", () => AppDomain.CurrentDomain.FriendlyName);
        }
    }
}
