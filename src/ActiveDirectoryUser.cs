/*
 * Models a user directory entry with double-dispatch membership checks: asking whether the user
 * belongs to an object passes the question to that object's user overload of HasMember, while the
 * user reports no members.
 */
using System.DirectoryServices;
using Obrotro.DirectoryServices;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public sealed class ActiveDirectoryUser : ActiveDirectoryLeaf
    {
        internal ActiveDirectoryUser(string id, string cn, ActiveDirectoryObjectFactory factory)
            : base(id, cn, factory)
        {

        }

        /// <summary>
        /// Reverses the call so the overload chosen for obj decides, with this typed as a user.
        /// </summary>
        protected override bool IsMemberOfInternal(ActiveDirectoryObject obj, DirectoryServiceLevel level)
        {
            return obj.HasMember(this, level);
        }

        /// <summary>
        /// A user contains nothing, so this and the three overloads below return false.
        /// </summary>
        internal override bool HasMember(ActiveDirectoryUser obj, DirectoryServiceLevel level)
        {
            return false;
        }

        internal override bool HasMember(ActiveDirectoryComputer obj, DirectoryServiceLevel level)
        {
            return false;
        }

        internal override bool HasMember(ActiveDirectoryGroup obj, DirectoryServiceLevel level)
        {
            return false;
        }

        internal override bool HasMember(ActiveDirectoryOu obj, DirectoryServiceLevel level)
        {
            return false;
        }
    }
}
