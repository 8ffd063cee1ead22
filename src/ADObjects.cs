using Dravenor.Utilities.Common;
using System.Collections.Concurrent;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// Determines what kinds of objects to list when enumerating.
    /// </summary>
    public enum ADObjects
    {
        /// <summary>
        /// User, Group, Computer and OrganizationalUnit each occupy a distinct bit, so these four
        /// can be combined.
        /// </summary>
        None = 0x0,
        User = 0x1,
        Group = 0x2,
        Computer = 0x4,
        OrganizationalUnit = 0x8,
        ADSearchTimeout = 0x10,
        FMANonDomainJoined = 0x1000,
        MachineCatalog = 0x100
    }
}
