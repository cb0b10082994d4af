/*
 * The tests check how the hosting library's two permission types combine under Intersect, Union
 * and IsSubsetOf. CodeIdentityPermission is ordered by trust level, and VirtuosoPermission
 * combines level flags. They also check XML round trips, refusal of undefined values,
 * HostSecurity's saved permission sets, and the file access of the built-in sandboxes. The State
 * helper reduces a permission's XML to one comparable string.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using Virtuoso.Hosting.Security;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The hosting library's permission types and its saved permission sets.
    /// </summary>
    public class PermissionTests
    {
        static CodeIdentityPermission Code(CodeTrustLevel level)
        {
            return new CodeIdentityPermission(level);
        }

        static VirtuosoPermission Virtuoso(VirtuosoSecurityLevels level)
        {
            return new VirtuosoPermission(level);
        }

        /// <summary>The state a permission writes to XML: its level, its flags, or "Unrestricted".</summary>
        static string State(IPermission permission)
        {
            var xml = permission.ToXml();
            // SecurityElement.Attribute gives null for a missing attribute, so a permission with
            // no Level, Flags or Unrestricted="true" gives null.
            return xml.Attribute("Level") ?? xml.Attribute("Flags") ?? (xml.Attribute("Unrestricted") == "true" ? "Unrestricted" : null);
        }

        [Fact]
        public void CodeIdentityPermissionOrdersTrustLevels()
        {
            var medium = Code(CodeTrustLevel.MediumTrust);
            var high = Code(CodeTrustLevel.HighTrust);

            // Intersect keeps the lower level and Union the higher. Union with null gives a copy,
            // while Intersect with an empty permission or with null gives null.
            Assert.Equal("MediumTrust", State(medium.Intersect(high)));
            Assert.Equal("HighTrust", State(medium.Union(high)));
            Assert.Equal("MediumTrust", State(medium.Union(null)));
            Assert.Equal("MediumTrust", State(medium.Copy()));
            Assert.Null(medium.Intersect(new CodeIdentityPermission(PermissionState.None)));
            Assert.Null(medium.Intersect(null));
            Assert.True(medium.IsSubsetOf(high));
            Assert.False(high.IsSubsetOf(medium));
            // A null target stands for the empty permission, so MediumTrust is not a subset of it.
            Assert.False(medium.IsSubsetOf(null));
            Assert.True(new CodeIdentityPermission(PermissionState.Unrestricted).IsUnrestricted());
            // FullTrust in a union is written as Unrestricted, not as a Level.
            Assert.Equal("Unrestricted", State(high.Union(Code(CodeTrustLevel.FullTrust))));
            // Combining with a permission of another type throws ArgumentException.
            Assert.Throws<ArgumentException>(() => medium.Intersect(Virtuoso(VirtuosoSecurityLevels.Safe)));
        }

        [Fact]
        public void VirtuosoPermissionCombinesLevelFlags()
        {
            var safeExternal = Virtuoso(VirtuosoSecurityLevels.Safe | VirtuosoSecurityLevels.ExternalAccess);
            var externalUnsafe = Virtuoso(VirtuosoSecurityLevels.ExternalAccess | VirtuosoSecurityLevels.Unsafe);
            var all = new VirtuosoPermission(PermissionState.Unrestricted);

            // Worked example: Safe|ExternalAccess intersected with ExternalAccess|Unsafe keeps
            // ExternalAccess. Their union holds all three flags, which is written as Unrestricted.
            Assert.Equal("ExternalAccess", State(safeExternal.Intersect(externalUnsafe)));
            Assert.Equal("Unrestricted", State(safeExternal.Union(externalUnsafe)));
            Assert.Equal("Safe, ExternalAccess", State(safeExternal.Union(null)));
            Assert.Equal("Safe, ExternalAccess", State(all.Intersect(safeExternal)));
            Assert.Equal("Safe, ExternalAccess", State(safeExternal.Intersect(all)));
            Assert.Equal("Unrestricted", State(all.Intersect(all)));
            // Flag sets with nothing in common intersect to null.
            Assert.Null(Virtuoso(VirtuosoSecurityLevels.Safe).Intersect(Virtuoso(VirtuosoSecurityLevels.Unsafe)));
            Assert.True(Virtuoso(VirtuosoSecurityLevels.Safe).IsSubsetOf(safeExternal));
            Assert.False(safeExternal.IsSubsetOf(Virtuoso(VirtuosoSecurityLevels.Safe)));
            // An empty permission is a subset even of null.
            Assert.True(new VirtuosoPermission(PermissionState.None).IsSubsetOf(null));
            Assert.Throws<ArgumentException>(() => safeExternal.Union(Code(CodeTrustLevel.LowTrust)));
        }

        [Fact]
        public void PermissionsAndTheirAttributesRoundTripThroughXml()
        {
            var permissions = new IPermission[]
            {
                Code(CodeTrustLevel.LowTrust), new CodeIdentityPermission(PermissionState.Unrestricted),
                new CodeIdentityPermissionAttribute(SecurityAction.Demand) { TrustLevel = CodeTrustLevel.HighTrust }.CreatePermission(),
                new CodeIdentityPermissionAttribute(SecurityAction.Demand) { Unrestricted = true }.CreatePermission(),
                Virtuoso(VirtuosoSecurityLevels.Safe | VirtuosoSecurityLevels.Unsafe), new VirtuosoPermission(PermissionState.Unrestricted),
                new VirtuosoPermissionAttribute(SecurityAction.Demand) { Safe = true, ExternalAccess = true, Unsafe = false }.CreatePermission(),
                new VirtuosoPermissionAttribute(SecurityAction.Demand) { Unrestricted = true }.CreatePermission(),
            };
            // The expected states follow the permissions in order. The attribute with Unsafe =
            // false gives "Safe, ExternalAccess", and several flags print as a comma list.
            var states = new[] { "LowTrust", "Unrestricted", "HighTrust", "Unrestricted", "Safe, Unsafe", "Unrestricted", "Safe, ExternalAccess", "Unrestricted" };

            for (int i = 0; i < permissions.Length; i++)
            {
                Assert.Equal(states[i], State(permissions[i]));
                // Each permission is read back into an empty one of the same type, and the two
                // must print the same text.
                var read = permissions[i] is CodeIdentityPermission
                    ? (IPermission)new CodeIdentityPermission(PermissionState.None)
                    : new VirtuosoPermission(PermissionState.None);
                read.FromXml(permissions[i].ToXml());
                Assert.Equal(permissions[i].ToString(), read.ToString());
            }
        }

        [Fact]
        public void InvalidStatesAndLevelsAreRefused()
        {
            // The test expects undefined enum values, such as state 2 and level 8, to throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new CodeIdentityPermission((PermissionState)2));
            Assert.Throws<ArgumentException>(() => new VirtuosoPermission((PermissionState)2));
            Assert.Throws<ArgumentException>(() => Virtuoso((VirtuosoSecurityLevels)8));
        }

        [Fact]
        public void SavedPermissionSetLoadsBackAndDefaultIsLevel2()
        {
            // The finally block deletes the temporary file even if an assert fails.
            var file = Path.GetTempFileName();
            try
            {
                HostSecurity.SavePermissionSet(HostSecurity.Level3Permissions, file);
                var loaded = HostSecurity.LoadPermissionSet(file);
                // Subset in both directions means the loaded set equals Level3Permissions, whose
                // Virtuoso permission is Safe.
                Assert.True(loaded.IsSubsetOf(HostSecurity.Level3Permissions));
                Assert.True(HostSecurity.Level3Permissions.IsSubsetOf(loaded));
                Assert.Equal("Safe", State(loaded.GetPermission(typeof(VirtuosoPermission))));
            }
            finally
            {
                File.Delete(file);
            }

            // Assert.Same requires the very same object, not just an equal set.
            Assert.Same(HostSecurity.Level2Permissions, HostSecurity.DefaultPermissions);
        }

        [Fact]
        public void SandboxesReadButDoNotWriteTheServersFolder()
        {
            // The internal ExtensionManager is reached by reflection. GetMethod with no binding
            // flags finds only a public method, and Invoke with null calls it as static.
            var extensionManager = typeof(HostSecurity).Assembly.GetType("Virtuoso.Hosting.Internal.ExtensionManager");
            var mediumTrust = (PermissionSet)extensionManager.GetMethod("GetBuiltInPermissionSet").Invoke(null, new object[] { CodeTrustLevel.MediumTrust });

            foreach (var set in new[] { mediumTrust, HostSecurity.Level2Permissions })
            {
                var fileIO = (FileIOPermission)set.GetPermission(typeof(FileIOPermission));
                // Both sandbox sets must grant read access to the run's base directory. A null
                // write list means no path may be written.
                Assert.Contains(AppDomain.CurrentDomain.BaseDirectory, fileIO.GetPathList(FileIOPermissionAccess.Read));
                Assert.Null(fileIO.GetPathList(FileIOPermissionAccess.Write));
            }
        }
    }
}
