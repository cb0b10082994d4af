/*
 * Defines a custom code access permission whose state is a set of VirtuosoSecurityLevels flags,
 * along with its declarative attribute, an evidence type and helpers that build and persist
 * permission sets. VirtuosoPermission implements intersect, union and subset on those flags and
 * round-trips itself through SecurityElement XML. The attribute and the evidence both produce it
 * through the internal Create factory. HostSecurity builds three lazily cached permission sets in
 * which each level adds to the next lower one, and DefaultPermissions picks one of them from the
 * SecurityPolicy setting. Permission sets can also be written to and read back from UTF-8 XML
 * files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Virtuoso.Hosting;
using Virtuoso.Hosting.Internal;

namespace Virtuoso.Hosting.Security
{
    // All the following classes are outside of the host to ensure the separation of
    // security capabilities and of metaphors

    [Serializable]
    public sealed class VirtuosoPermission : CodeAccessPermission, IUnrestrictedPermission
    {
        /// <summary>
        /// The flag set held by the permission: AllLevels means unrestricted and None means no
        /// access.
        /// </summary>
        private VirtuosoSecurityLevels _level;

        /// <summary>
        /// Used only by Create, which fills _level directly.
        /// </summary>
        private VirtuosoPermission()
        {
        }

        /// <summary>
        /// None leaves _level at the enum's default value, Unrestricted sets AllLevels, and any
        /// other state value throws ArgumentException.
        /// </summary>
        public VirtuosoPermission(PermissionState state)
        {
            if (state == PermissionState.Unrestricted)
            {
                _level = VirtuosoSecurityLevels.AllLevels;
            }
            else if (state != PermissionState.None)
            {
                throw new ArgumentException(SR.Untranslated("Invalid permission state"), "state");
            }
        }

        /// <summary>
        /// Rejects any bit outside AllLevels, so a value cast from an integer with an extra high
        /// bit throws ArgumentException. None is accepted and gives an empty permission.
        /// </summary>
        public VirtuosoPermission(VirtuosoSecurityLevels level)
        {
            if ((level & ~VirtuosoSecurityLevels.AllLevels) != 0)
            {
                throw new ArgumentException(SR.Untranslated("Bits not supported"), "level");
            }
            _level = level;
        }

        public override string ToString()
        {
            return ToXml().ToString();
        }

        //
        // IPermission methods
        //

        private VirtuosoPermission VerifyTypeMatch(IPermission target)
        {
            // Compares exact runtime types; because the class is sealed, only another
            // VirtuosoPermission passes, and any other permission type throws ArgumentException
            // rather than being treated as empty.
            if (GetType() != target.GetType())
            {
                throw new ArgumentException(SR.Untranslated("target must be of the {0} type", GetType().FullName), "target");
            }
            return (VirtuosoPermission)target;
        }

        /// <summary>
        /// Assigns the level without the bit check that the public level constructor applies, so
        /// callers must pass only defined levels.
        /// </summary>
        internal static VirtuosoPermission Create(VirtuosoSecurityLevels level)
        {
            return new VirtuosoPermission()
            {
                _level = level
            };
        }

        /// <summary>
        /// Keeps the level only when the stream came from cloning or crossing app domains. Any
        /// other context bit, such as File, drops the level to None, so state read from elsewhere
        /// yields an empty permission.
        /// </summary>
        [OnDeserialized()]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "ctx", Justification = "We don't care which StreamingContextStates come in.")]
        void OnDeserialized(StreamingContext ctx)
        {
            if ((ctx.State & ~(StreamingContextStates.Clone | StreamingContextStates.CrossAppDomain)) != 0)
            {
                _level = VirtuosoSecurityLevels.None;
            }
        }

        public override IPermission Intersect(IPermission target)
        {
            // A null target counts as empty, so the intersection is empty, which IPermission
            // represents as null.
            if (target == null)
            {
                return null;
            }

            VirtuosoPermission operand = VerifyTypeMatch(target);

            VirtuosoSecurityLevels securityState = VirtuosoSecurityLevels.None;

            // When either side is unrestricted, the intersection is simply the other side's level;
            // when both are unrestricted, a fresh AllLevels permission is returned.
            if (operand.IsUnrestricted())
            {
                if (IsUnrestricted())
                {
                    return Create(VirtuosoSecurityLevels.AllLevels);
                }
                else
                {
                    securityState = _level;
                }
            }
            else if (IsUnrestricted())
            {
                securityState = operand._level;
            }
            else
            {
                // Example: Safe|ExternalAccess intersected with ExternalAccess gives
                // ExternalAccess, while Safe with Unsafe gives None, which the next check turns
                // into null.
                securityState = (_level & operand._level);
            }
            if (securityState == VirtuosoSecurityLevels.None)
            {
                return null;
            }

            return Create(securityState);
        }

        public override bool IsSubsetOf(IPermission target)
        {
            if (target == null)
            {
                // Only an empty permission is a subset of nothing.
                return _level == VirtuosoSecurityLevels.None;
            }
            VirtuosoPermission operand = VerifyTypeMatch(target);
            // The result is a subset when no bit of this level is missing from the target. Safe is
            // a subset of Safe|ExternalAccess, but Safe|Unsafe is not, because the Unsafe bit
            // survives the mask.
            return (_level & ~operand._level) == VirtuosoSecurityLevels.None;
        }

        public override IPermission Union(IPermission target)
        {
            if (target == null)
            {
                // A union with null is a copy of this permission.
                return Copy();
            }

            VirtuosoPermission operand = VerifyTypeMatch(target);
            // If either side is unrestricted, the result is unrestricted; otherwise the flags are
            // ORed, so Safe with ExternalAccess gives Safe|ExternalAccess.
            if (IsUnrestricted() || operand.IsUnrestricted())
            {
                return Create(VirtuosoSecurityLevels.AllLevels);
            }
            else
            {
                return Create(_level | operand._level);
            }
        }

        public override IPermission Copy()
        {
            return Create(_level);
        }

        /// <summary>
        /// Resets to None first so a reused instance keeps nothing from earlier state.
        /// Unrestricted="true" wins and Flags is then ignored. When Unrestricted is absent or
        /// false, the Flags attribute is parsed by name, ignoring case, and an element with neither
        /// attribute yields None.
        /// </summary>
        public override void FromXml(SecurityElement e)
        {
            bool isUnrestricted = false;
            _level = VirtuosoSecurityLevels.None;

            string unrestrictedXml = (string)e.Attributes["Unrestricted"];
            if (unrestrictedXml != null)
            {
                // Convert.ToBoolean accepts only true or false text in any case; other text throws
                // FormatException.
                isUnrestricted = Convert.ToBoolean(unrestrictedXml, CultureInfo.InvariantCulture);
                if (isUnrestricted)
                {
                    _level = VirtuosoSecurityLevels.AllLevels;
                }
            }

            if (!isUnrestricted)
            {
                string flagsXml = (string)e.Attributes["Flags"];
                if (flagsXml != null)
                {
                    // Enum.Parse accepts the comma-separated names that ToXml writes, such as
                    // "Safe, ExternalAccess", as well as numeric text; an unknown name throws
                    // ArgumentException.
                    _level = (VirtuosoSecurityLevels)Convert.ToInt32(Enum.Parse(typeof(VirtuosoSecurityLevels), flagsXml, true /* Ignore Case */), CultureInfo.InvariantCulture);
                }
            }
        }

        public override SecurityElement ToXml()
        {
            SecurityElement e = new SecurityElement("IPermission");
            // The assembly-qualified name lets the runtime find this class when the XML is read
            // back. Double quotes are replaced because SecurityElement.AddAttribute rejects
            // attribute values that contain them.
            e.AddAttribute("class", GetType().AssemblyQualifiedName.Replace('\"', '\''));
            e.AddAttribute("version", "1");

            if (IsUnrestricted())
            {
                e.AddAttribute("Unrestricted", "true");
            }
            else
            {
                // Format "G" writes flag names, comma-separated for combined values, in the form
                // FromXml parses back.
                e.AddAttribute("Flags", Enum.Format(typeof(VirtuosoSecurityLevels), _level, "G"));
            }

            return e;
        }

        //
        // IUnrestrictedPermission methods
        //

        public bool IsUnrestricted()
        {
            // The permission counts as unrestricted only when the level equals AllLevels exactly;
            // any smaller combination counts as restricted.
            return _level == VirtuosoSecurityLevels.AllLevels;
        }
    }

    [Serializable()]
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public sealed class VirtuosoPermissionAttribute : CodeAccessSecurityAttribute
    {
        /// <summary>
        /// Accumulates the flags set through the Safe, ExternalAccess and Unsafe properties,
        /// starting from the enum's default value.
        /// </summary>
        private VirtuosoSecurityLevels _level;

        public VirtuosoPermissionAttribute(SecurityAction action)
            : base(action)
        {
        }

        /// <summary>
        /// The base class's Unrestricted property takes precedence over the individual flags;
        /// otherwise the accumulated flags become the permission, so Safe=true with Unsafe=true
        /// gives Safe|Unsafe.
        /// </summary>
        public override IPermission CreatePermission()
        {
            if (Unrestricted)
            {
                return new VirtuosoPermission(PermissionState.Unrestricted);
            }
            return VirtuosoPermission.Create(_level);
        }

        public bool Safe
        {
            get { return ((_level & VirtuosoSecurityLevels.Safe) != 0); }
            // Each setter turns only its own bit on or off and leaves the others alone, so the
            // order of the properties in an attribute usage does not matter.
            set { _level = value ? (_level | VirtuosoSecurityLevels.Safe) : (_level & ~VirtuosoSecurityLevels.Safe); }
        }

        public bool ExternalAccess
        {
            get { return ((_level & VirtuosoSecurityLevels.ExternalAccess) != 0); }
            set { _level = value ? (_level | VirtuosoSecurityLevels.ExternalAccess) : (_level & ~VirtuosoSecurityLevels.ExternalAccess); }
        }

        public bool Unsafe
        {
            get { return ((_level & VirtuosoSecurityLevels.Unsafe) != 0); }
            set { _level = value ? (_level | VirtuosoSecurityLevels.Unsafe) : (_level & ~VirtuosoSecurityLevels.Unsafe); }
        }
    }

    //
    // The "identity" of the current code
    //

    [Serializable()]
    public sealed class VirtuosoEvidence : EvidenceBase, IIdentityPermissionFactory
    {
        /// <summary>
        /// The level this evidence claims for the code it is attached to.
        /// </summary>
        private VirtuosoSecurityLevels _level;

        public VirtuosoEvidence(VirtuosoSecurityLevels level)
            : base()
        {
            _level = level;
        }

        public override EvidenceBase Clone()
        {
            return new VirtuosoEvidence(_level);
        }

        /// <summary>
        /// Ignores the evidence argument; the identity permission carries exactly this evidence's
        /// level.
        /// </summary>
        public IPermission CreateIdentityPermission(Evidence evidence)
        {
            return VirtuosoPermission.Create(_level);
        }

        public override int GetHashCode()
        {
            return _level.GetHashCode();
        }

        /// <summary>
        /// Equality and the hash code both rest only on the level, so two evidence objects with the
        /// same level are interchangeable.
        /// </summary>
        public override bool Equals(object obj)
        {
            VirtuosoEvidence evidence = obj as VirtuosoEvidence;
            return (evidence != null && evidence._level == _level);
        }

        public override string ToString()
        {
            // Shows the level in the same XML form that the permission uses.
            return VirtuosoPermission.Create(_level).ToString();
        }
    }

    //
    // Handy extensions for hosting environments
    //
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "This class is the infrastructure for the MustInherit classes in this namespace.")]
    public static class HostSecurity
    {
        /// <summary>
        /// Writes the set's XML as an indented document with an XML declaration; the
        /// SecurityElement text is loaded into an XmlDocument only to get that formatting. An
        /// existing file is overwritten, and other readers may open it meanwhile.
        /// </summary>
        public static void SavePermissionSet(PermissionSet permissionSet, string fileName)
        {
            if (permissionSet == null)
            {
                throw new ArgumentNullException("permissionSet");
            }
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(permissionSet.ToXml().ToString());
            using (FileStream f = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                StreamWriter sw = new StreamWriter(f, Encoding.UTF8);
                XmlTextWriter writer = new XmlTextWriter(sw);
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                doc.WriteContentTo(writer);
                // Flush must run before the using block ends, because the writers are not
                // disposed; without it, buffered text would be lost when the file stream closes.
                writer.Flush();
            }
        }

        /// <summary>
        /// Reads a file of the kind SavePermissionSet writes and rebuilds the set; FromXml replaces
        /// the contents of the initially empty set.
        /// </summary>
        public static PermissionSet LoadPermissionSet(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            PermissionSet permissions = new PermissionSet(PermissionState.None);
            using (FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                StreamReader sr = new StreamReader(f, Encoding.UTF8);
                string xml = sr.ReadToEnd();
                SecurityElement s = SecurityElement.FromString(xml);
                permissions.FromXml(s);
            }
            return permissions;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long", Justification = "Long refers to length.")]
        public static void GenerateSets()
        {
            // Writes all three level sets into the Desktop folder under the USERPROFILE
            // environment variable; an unset variable makes Path.Combine throw
            // ArgumentNullException.
            string root = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "Desktop");
            SavePermissionSet(Level1Permissions, Path.Combine(root, "Level1Permissions.xml"));
            SavePermissionSet(Level2Permissions, Path.Combine(root, "Level2Permissions.xml"));
            SavePermissionSet(Level3Permissions, Path.Combine(root, "Level3Permissions.xml"));
        }

        /// <summary>
        /// The lowest level: permission to execute, plus the Safe level.
        /// </summary>
        private static void AddLevel3(PermissionSet permissions)
        {
            permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
            permissions.AddPermission(new VirtuosoPermission(VirtuosoSecurityLevels.Safe));
        }

        /// <summary>
        /// Builds on Level 3 and adds read access, isolated storage, outbound network connections,
        /// and limited certificate store and key container access.
        /// </summary>
        private static void AddLevel2(PermissionSet permissions)
        {
            AddLevel3(permissions);

            //
            // Reflection (restricted)
            //
            permissions.AddPermission(new ReflectionPermission(ReflectionPermissionFlag.RestrictedMemberAccess));

            //
            // FileIO permissions
            //
            FileIOPermission fileIOPermission = new FileIOPermission(PermissionState.None);
            // Grants read and path discovery on every local file, and names the app domain's base
            // directory explicitly as well.
            fileIOPermission.AllLocalFiles = FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery;
            fileIOPermission.AddPathList(FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery, AppDomain.CurrentDomain.BaseDirectory);
            permissions.AddPermission(fileIOPermission);

            //
            // IsolatedStorageFilePermission...
            //
            IsolatedStorageFilePermission isfPermission = new IsolatedStorageFilePermission(PermissionState.None);
            // Isolated storage is scoped by user and by application.
            isfPermission.UsageAllowed = IsolatedStorageContainment.ApplicationIsolationByUser;
            permissions.AddPermission(isfPermission);

            //
            // Registry permissions
            //
            RegistryPermission regPermission = new RegistryPermission(PermissionState.None);
            // Grants read-only access to these registry roots; this level has no write access.
            regPermission.AddPathList(RegistryPermissionAccess.Read, "HKEY_LOCAL_MACHINE\\SOFTWARE");
            regPermission.AddPathList(RegistryPermissionAccess.Read, "HKEY_LOCAL_MACHINE\\SYSTEM");
            regPermission.AddPathList(RegistryPermissionAccess.Read, "HKEY_CURRENT_USER");
            regPermission.AddPathList(RegistryPermissionAccess.Read, "HKEY_CLASSES_ROOT");
            permissions.AddPermission(regPermission);
            //
            // EnvironmentPermission: needed to back stuff like HtmlGetMapPath
            //
            permissions.AddPermission(new EnvironmentPermission(PermissionState.Unrestricted));

            //
            // SocketPermission
            //
            permissions.AddPermission(new SocketPermission(NetworkAccess.Connect, TransportType.All, "*", SocketPermission.AllPorts));

            //
            // WebRequestPermission (restricted)
            //
            permissions.AddPermission(new System.Net.WebPermission(NetworkAccess.Connect, new Regex(".*")));

            //
            // DataProtectionPermission
            //
            permissions.AddPermission(new DataProtectionPermission(DataProtectionPermissionFlags.ProtectMemory | DataProtectionPermissionFlags.UnprotectMemory));

            //
            // StorePermission
            //
            permissions.AddPermission(new StorePermission(StorePermissionFlags.EnumerateStores | StorePermissionFlags.OpenStore | StorePermissionFlags.EnumerateCertificates));

            //
            // Keycontainerpermission
            //
            permissions.AddPermission(
                new KeyContainerPermission(
                    KeyContainerPermissionFlags.Open |
                    KeyContainerPermissionFlags.Sign |
                    KeyContainerPermissionFlags.Decrypt |
                    KeyContainerPermissionFlags.ViewAcl));

            // PermissionSet.AddPermission unions a permission with any permission of the same type
            // already present, so Level 2's Virtuoso permission ends up as Safe|ExternalAccess.
            permissions.AddPermission(new VirtuosoPermission(VirtuosoSecurityLevels.ExternalAccess));
        }

        /// <summary>
        /// Builds on Level 2. Because permissions of the same type are unioned, the unrestricted
        /// reflection, FileIO, registry, key container, store and data protection permissions
        /// replace the narrower Level 2 ones, and the SecurityPermission becomes Execution plus the
        /// flags added here.
        /// </summary>
        private static void AddLevel1(PermissionSet permissions)
        {
            AddLevel2(permissions);

            //
            // Stuff that we don't like for hosting...
            //

            //
            // Security Permission - we don't like this
            //
            permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.UnmanagedCode | SecurityPermissionFlag.SkipVerification | SecurityPermissionFlag.ControlThread | SecurityPermissionFlag.SerializationFormatter));
            //
            // Reflection
            //
            permissions.AddPermission(new ReflectionPermission(PermissionState.Unrestricted));
            //
            // TypeDescriptor
            //
            permissions.AddPermission(new TypeDescriptorPermission(PermissionState.Unrestricted));
            //
            // FileIO permissions
            //
            permissions.AddPermission(new FileIOPermission(PermissionState.Unrestricted));
            //
            // Registry permissions
            //
            permissions.AddPermission(new RegistryPermission(PermissionState.Unrestricted));
            //
            // Keycontainerpermission
            //
            permissions.AddPermission(new KeyContainerPermission(PermissionState.Unrestricted));
            //
            //
            // StorePermission
            //
            permissions.AddPermission(new StorePermission(PermissionState.Unrestricted));
            //
            // DataProtectionPermission
            //
            permissions.AddPermission(new DataProtectionPermission(PermissionState.Unrestricted));

            // The Virtuoso permission at this level ends up as Safe|ExternalAccess|Unsafe.
            permissions.AddPermission(new VirtuosoPermission(VirtuosoSecurityLevels.Unsafe));
        }

        /// <summary>
        /// Each set is built on first access and then cached; every caller gets the same instance,
        /// so a change to a returned set affects all later users.
        /// </summary>
        private static PermissionSet _level3;
        private static PermissionSet _level2;
        private static PermissionSet _level1;

        public static PermissionSet Level3Permissions
        {
            get
            {
                if (_level3 == null)
                {
                    // A named set that starts empty and then receives this level's permissions.
                    _level3 = new NamedPermissionSet("Level3Permissions", new PermissionSet(PermissionState.None));
                    AddLevel3(_level3);
                }
                return _level3;
            }
        }

        public static PermissionSet Level2Permissions
        {
            get
            {
                if (_level2 == null)
                {
                    _level2 = new NamedPermissionSet("Level2Permissions", new PermissionSet(PermissionState.None));
                    AddLevel2(_level2);
                }
                return _level2;
            }
        }

        public static PermissionSet Level1Permissions
        {
            get
            {
                if (_level1 == null)
                {
                    _level1 = new NamedPermissionSet("Level1Permissions", new PermissionSet(PermissionState.None));
                    AddLevel1(_level1);
                }
                return _level1;
            }
        }

        public static PermissionSet DefaultPermissions
        {
            get
            {
                // Matches the configured policy case-sensitively: "Safe" maps to Level 3, "Unsafe"
                // to Level 1, and anything else, including the default "Default", to Level 2.
                switch (Settings.Default.SecurityPolicy)
                {
                    case "Safe": //Level3
                        return Level3Permissions;
                    case "Unsafe": //Level1
                        return Level1Permissions;
                    default:
                        return Level2Permissions;
                }
            }
        }
    }
}
