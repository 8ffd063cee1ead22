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
                case DirectoryServiceLevel.Cheapest:
                    using (var objEntry = this.Bind(obj.Id))
                    {
                        return objEntry.Properties.Contains("memberOf")
                            && objEntry.Properties["memberOf"].Contains(this.Id);
                    }
                case DirectoryServiceLevel.Expensive:
                    using (var objEntry = this.Bind(obj.Id))
                    using (var objectEntry = this.Bind())
                    {
                        objEntry.RefreshCache(new[] { "tokenGroups" });
                        result = objEntry.Properties["tokenGroups"].Cast<byte[]>()
                                    .Select(ByteArrayExtensions.ToSid).Contains(
                                  objectEntry.Properties["objectSid"].Cast<byte[]>()
                                             .First().ToSid());
                    }
                    break;
                default:
                    return false;
            }
            return result;
        }

        protected override bool IsMemberOfInternal(ActiveDirectoryObject obj,
                                                   DirectoryServiceLevel level)
        {
            return obj.HasMember(this,
                                 level);
        }

        protected override IReadOnlyCollection<ActiveDirectoryObject> GetMembersInternal()
        {
            using (var objectEntry = this.Bind())
            {
                return objectEntry.Properties["member"].Cast<string>()
                    .Select(this.GetObject).ToArray();
            }
        }

        private ActiveDirectoryObject GetObject(string id)
        {
            return this.Factory.Create(id,
                                       this.Cn,
                                       null);
        }
    }
}
