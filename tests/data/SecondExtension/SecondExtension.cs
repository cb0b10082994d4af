using System;
using Virtuoso.Hosting;
using Virtuoso.Hosting.Security;

namespace Second
{
    /// <summary>Loaded by name with net_load_assembly.</summary>
    [VirtuosoExtension]
    public class SecondExtension : VirtuosoExtension
    {
        public override void Startup()
        {
            VirtuosoServer.Register<string, string>("second_hello", name => "hello " + name + " from " + AppDomain.CurrentDomain.FriendlyName);
        }
    }

    /// <summary>Asks for less than full trust: never started in a fully trusted domain.</summary>
    [VirtuosoExtension(MaximalRequiredTrustLevel = CodeTrustLevel.HighTrust)]
    public class LimitedExtension : VirtuosoExtension
    {
        public override void Startup()
        {
            VirtuosoServer.Register<string>("limited_hello", () => "limited");
        }
    }
}
