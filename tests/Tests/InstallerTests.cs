/*
 * The two provider installers are run as processes under Mono, each against a fresh MonoConfig
 * whose file registry holds VisualStudio 8.0 and 9.0 keys. Results are checked by listing key
 * folders and reading their values.xml files. The extern aliases let both installers' ZalnoNo
 * option types be used in-process even though they share a namespace. xUnit builds a new instance
 * for each test, so every test starts from empty DataProviders and DataSources keys.
 */
extern alias install;
extern alias ADOInstaller2;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The two provider installers (001_install's install.exe and 002_zalnono's ADOInstaller2.exe)
    /// run as a user runs them, on the providers under tests/data, against a temporary registry.
    /// </summary>
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// In the test data, OdbcProvider registers under VS8 and VirtuosoProvider under VS9.
        /// </summary>
        const string VS8 = @"SOFTWARE\Microsoft\VisualStudio\8.0", VS9 = @"SOFTWARE\Microsoft\VisualStudio\9.0";
        /// <summary>
        /// The test providers are not in the GAC, so installs pass these options. Without
        /// NoGACCheck, installing fails with the GAC message (see ErrorsAreReportedAndFail).
        /// </summary>
        const string NoChecks = "/debug:NoGACCheck,NoConfig";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly MonoConfig _config = new MonoConfig();

        public InstallerTests()
        {
            // InstallDir and empty DataProviders and DataSources folders are created for both
            // versions. Later SubKeys calls need these folders, since Directory.GetDirectories
            // throws on a folder that does not exist.
            foreach (var vs in new[] { VS8, VS9 })
            {
                _config.CreateKey(vs, "/opt/vs");
                _config.CreateKey(vs + @"\DataProviders");
                _config.CreateKey(vs + @"\DataSources");
            }
        }

        public void Dispose()
        {
            _config.Dispose();
        }

        int Run(string installer, out string output, params string[] args)
        {
            // MonoConfig.Run quotes each argument and gives the installer empty standard input.
            return _config.Run(Path.Combine(Bin, installer), args, out output);
        }

        static string Provider(string name)
        {
            return Path.Combine(Bin, name + ".dll");
        }

        /// <summary>The values of a key: name to text, "" for the default value.</summary>
        Dictionary<string, string> Values(string key)
        {
            var file = Path.Combine(_config.Key(key), "values.xml");
            // A value without a name attribute maps to "", the key's default value. Two values
            // with the same name would make ToDictionary throw.
            return XDocument.Load(file).Root.Elements("value")
                .ToDictionary(v => (string)v.Attribute("name") ?? "", v => v.Value);
        }

        string[] SubKeys(string key)
        {
            // These are folder names, so they are lower case, as MonoConfig.Key writes them.
            return Directory.GetDirectories(_config.Key(key)).Select(Path.GetFileName).ToArray();
        }

        [Theory]
        [InlineData("install.exe")]
        [InlineData("ADOInstaller2.exe")]
        public void ViewPrintsTheProviderMetadata(string installer)
        {
            string output;
            // The labels are padded to one width, and the strings below must match that spacing
            // exactly.
            Assert.Equal(0, Run(installer, out output, "/view:" + Provider("VirtuosoProvider")));
            Assert.Contains("ADOVersion              : 3", output);
            Assert.Contains("InvariantName           : ZalnoNo.Data.Virtuoso", output);
            Assert.Contains("ProviderDisplayName     : Test Virtuoso Provider", output);
            Assert.Contains("ProviderShortDisplayName: TestVirtuoso", output);
            Assert.Contains("ProviderType            : ZalnoNo.Data.Virtuoso.VirtuosoClientFactory, VirtuosoProvider", output);
            Assert.Contains("DataSourceDisplayName   : Test Virtuoso Source", output);
        }

        [Theory]
        [InlineData("install.exe", "VirtuosoProvider", VS9, "ZalnoNo.Data.Virtuoso", "IVsDataViewSupport")]
        [InlineData("install.exe", "OdbcProvider", VS8, "ZalnoNo.Data.Odbc", "DataViewSupport")]
        [InlineData("ADOInstaller2.exe", "VirtuosoProvider", VS9, "ZalnoNo.Data.Virtuoso", "IVsDataViewSupport")]
        [InlineData("ADOInstaller2.exe", "OdbcProvider", VS8, "ZalnoNo.Data.Odbc", "DataViewSupport")]
        public void InstallRegistersWithDdexAndUninstallRemoves(string installer, string provider, string vs, string invariant, string viewSupport)
        {
            string output;
            Assert.Equal(0, Run(installer, out output, "/install:" + Provider(provider), NoChecks));

            // The provider's key name is not fixed here. It is found by listing, and Single fails
            // unless the install made exactly one key.
            var providerKey = vs + @"\DataProviders\" + SubKeys(vs + @"\DataProviders").Single();
            var values = Values(providerKey);
            Assert.StartsWith("Test ", values[""]);
            Assert.Equal(invariant, values["InvariantName"]);
            Assert.Equal("{77AB9A9D-78B9-4ba7-91AC-873F5338F1D2}", values["Technology"]);
            // ToLowerInvariant is needed because key folders are lower case.
            Assert.Contains(viewSupport.ToLowerInvariant(), SubKeys(providerKey + @"\SupportedObjects"));

            var sourceKey = vs + @"\DataSources\" + SubKeys(vs + @"\DataSources").Single();
            // DefaultProvider must name the provider's key. Only the folder name is lower case, so
            // the value is lowered before comparing.
            Assert.Equal(Path.GetFileName(_config.Key(providerKey)), Values(sourceKey)["DefaultProvider"].ToLowerInvariant());
            // The other Visual Studio version must get no registration.
            Assert.Empty(SubKeys((vs == VS8 ? VS9 : VS8) + @"\DataProviders"));

            // Uninstalling must remove both the provider key and the data source key.
            Assert.Equal(0, Run(installer, out output, "/uninstall:" + Provider(provider), NoChecks));
            Assert.Empty(SubKeys(vs + @"\DataProviders"));
            Assert.Empty(SubKeys(vs + @"\DataSources"));
        }

        [Theory]
        [InlineData("install.exe")]
        [InlineData("ADOInstaller2.exe")]
        public void ErrorsAreReportedAndFail(string installer)
        {
            string output;
            // With no arguments, and with /view and /install together, each installer must exit
            // with 1 and print usage.
            Assert.Equal(1, Run(installer, out output));
            Assert.Contains("Usage", output);
            Assert.Equal(1, Run(installer, out output, "/view:" + Provider("VirtuosoProvider"), "/install:" + Provider("VirtuosoProvider")));
            Assert.Contains("Usage", output);

            Assert.Equal(1, Run(installer, out output, "/install:" + Provider("VirtuosoProvider")));
            Assert.Contains("Please install the assembly in the Global Assembly Cache first", output);
            Assert.Contains("*** OPERATION FAILED ***", output);

            // Tests.dll carries none of the provider resources, so viewing it fails.
            Assert.Equal(1, Run(installer, out output, "/view:" + Path.Combine(Bin, "Tests.dll")));
            Assert.Contains("Required resources are not present", output);

            // DDEX2 requests the earlier DDEX version, which this ADO 3 provider refuses. Nothing
            // may be written under VS9.
            Assert.Equal(1, Run(installer, out output, "/install:" + Provider("VirtuosoProvider"), "/debug:DDEX2,NoGACCheck,NoConfig"));
            Assert.Contains("This driver does not support the requested ADO.NET version", output);
            Assert.Empty(SubKeys(VS9 + @"\DataProviders"));

            // Only the Virtuoso provider has DDEX 3 objects: another ADO 3 provider keeps its earlier registration
            var earlier = VS9 + @"\DataProviders\{0A}";
            _config.CreateKey(earlier);
            File.WriteAllText(Path.Combine(_config.Key(earlier), "values.xml"), "<values><value name=\"\" type=\"string\">Test Generic Provider</value></values>");
            Assert.Equal(1, Run(installer, out output, "/install:" + Provider("GenericProvider"), NoChecks));
            // The folder is "{0a}", in lower case, because MonoConfig.Key lowercases paths. The
            // failed install must add no key beside it.
            Assert.Equal(new[] { "{0a}" }, SubKeys(VS9 + @"\DataProviders"));
        }

        [Theory]
        [InlineData("install.exe")]
        [InlineData("ADOInstaller2.exe")]
        public void OptionNamesDoNotFollowTheCulture(string installer)
        {
            _config.Environment["LC_ALL"] = "tr_TR.UTF-8";
            string output;
            Assert.Equal(0, Run(installer, out output, "/install:" + Provider("OdbcProvider"), NoChecks));
            Assert.Single(SubKeys(VS8 + @"\DataProviders"));
        }

        /// <summary>
        /// One class per alias is needed, because each installer has its own Option attribute type.
        /// The field is typed only as the interface.
        /// </summary>
        class Listed1 { [install::ZalnoNo.Option("file", "")] public IList<string> Files; }
        class Listed2 { [ADOInstaller2::ZalnoNo.Option("file", "")] public IList<string> Files; }

        [Fact]
        public void AListOptionMayBeDeclaredAsTheListInterface()
        {
            var one = new Listed1();
            var two = new Listed2();
            // Both values are expected in Files, in order, so the parser has to create a list
            // itself for a field declared as IList<string>.
            install::ZalnoNo.OptionParser.ParseOptions(one, new[] { "/files:a", "/files:b" });
            ADOInstaller2::ZalnoNo.OptionParser.ParseOptions(two, new[] { "/files:a", "/files:b" });
            Assert.Equal(new[] { "a", "b" }, one.Files);
            Assert.Equal(new[] { "a", "b" }, two.Files);
        }

        [Theory]
        [InlineData("install.exe")]
        [InlineData("ADOInstaller2.exe")]
        public void ResponseFileActsAsTheCommandLine(string installer)
        {
            var file = Path.Combine(_config.Root, "options.rsp");
            // The file holds a # comment line, a quoted path, and the debug options on a line of
            // their own.
            File.WriteAllText(file, "# install the ADO 2 provider\n/install:\"" + Provider("OdbcProvider") + "\"\n" + NoChecks + "\n");
            string output;
            // The only argument is @ followed by the file's path.
            Assert.Equal(0, Run(installer, out output, "@" + file));
            Assert.Single(SubKeys(VS8 + @"\DataProviders"));
            Assert.Single(SubKeys(VS8 + @"\DataSources"));
        }
    }
}
