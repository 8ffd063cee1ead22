/*
 * Represents a directory group and answers whether users, computers and other groups belong to it.
 * Membership is settled by double dispatch: IsMemberOfInternal hands this group to the container's
 * HasMember overload, and a container group then queries the directory through HasMemberInternal
 * at the requested cost level. Members are listed by reading the group's member attribute and
 * turning each value into an object through the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public sealed class ActiveDirectoryGroup : ActiveDirectoryLeaf
    {
        internal ActiveDirectoryGroup(string id,
                                      string cn,
                                      ActiveDirectoryObjectFactory factory)
            : base(id,
                   cn,
                   factory)
        {
        }

        internal override bool HasMember(ActiveDirectoryUser user,
                                         DirectoryServiceLevel level)
        {
            return this.HasMemberInternal(user,
                                          level);
        }

        internal override bool HasMember(ActiveDirectoryComputer computer,
                                         DirectoryServiceLevel level)
        {
            return this.HasMemberInternal(computer,
                                          level);
        }

        internal override bool HasMember(ActiveDirectoryGroup group,
                                         DirectoryServiceLevel level)
        {
            return this.HasMemberInternal(group,
                                          level);
        }

        /// <summary>
        /// An OU is never counted as a member of a group.
        /// </summary>
        internal override bool HasMember(ActiveDirectoryOu ou,
                                         DirectoryServiceLevel level)
        {
            return false;
        }
        
        private bool HasMemberInternal(ActiveDirectoryObject obj,
                                       DirectoryServiceLevel level)
        {
            bool result;
            switch (level)
            {
                // Reads the candidate's memberOf values and looks for this group's Id among them,
                // so only direct membership is found and the Id must match the stored value
                // exactly.
                case DirectoryServiceLevel.Cheapest:
                    using (var memberEntry = this.Bind(obj.Id))
                    {
                        return memberEntry.Properties.Contains("memberOf")
                            && memberEntry.Properties["memberOf"].Contains(this.Id);
                    }
                // tokenGroups is computed by the directory and has to be requested through
                // RefreshCache. It holds the SIDs of the groups the object belongs to, nested ones
                // included, so this level also finds indirect membership by comparing those SIDs
                // with this group's objectSid.
                case DirectoryServiceLevel.Expensive:
                    using (var memberEntry = this.Bind(obj.Id))
                    using (var groupEntry = this.Bind())
                    {
                        memberEntry.RefreshCache(new[] { "tokenGroups" });
                        result = memberEntry.Properties["tokenGroups"].Cast<byte[]>()
                                    .Select(ByteArrayExtensions.ToSid).Contains(
                                  groupEntry.Properties["objectSid"].Cast<byte[]>()
                                             .First().ToSid());
                    }
                    break;
                // Any level other than Cheapest or Expensive gives false without touching the
                // directory.
                default:
                    return false;
            }
            return result;
        }

        /// <summary>
        /// Because this is typed as ActiveDirectoryGroup, the call picks the group overload of
        /// HasMember on obj.
        /// </summary>
        protected override bool IsMemberOfInternal(ActiveDirectoryObject obj,
                                                   DirectoryServiceLevel level)
        {
            return obj.HasMember(this,
                                 level);
        }

        protected override IReadOnlyCollection<ActiveDirectoryObject> GetMembersInternal()
        {
            using (var groupEntry = this.Bind())
            {
                // ToArray creates every member before the using block disposes groupEntry; a lazy
                // sequence would be read from the entry after it was disposed.
                return groupEntry.Properties["member"].Cast<string>()
                    .Select(this.GetObject).ToArray();
            }
        }

        /// <summary>
        /// Each member is created with this group's Cn and a null third argument.
        /// </summary>
        private ActiveDirectoryObject GetObject(string id)
        {
            return this.Factory.Create(id,
                                       this.Cn,
                                       null);
        }
    }
}
