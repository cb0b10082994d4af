/*
 * Flag values for security levels; AllLevels combines Safe, ExternalAccess and Unsafe.
 */
namespace Virtuoso.Hosting.Security
{
    using System;
    [Serializable]
    [Flags]
    public enum VirtuosoSecurityLevels
    {
        None = 0,
        Safe = 1,
        ExternalAccess = 2,
        Unsafe = 4,
        AllLevels = 7
    }
}
