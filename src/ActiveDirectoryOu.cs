/*
 * Wraps an organizational unit, where membership means containment in the directory tree. Listing
 * members enumerates the direct children and turns each into a wrapper through the shared factory.
 * Membership tests run a directory search beneath this OU for the candidate's Id.
 * IsMemberOfInternal reverses the question and asks the other object whether it contains this OU,
 * so each container type applies its own rule.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public sealed class ActiveDirectoryOu :
        ActiveDirectoryObject
    {
        internal ActiveDirectoryOu(string path, string cn, ActiveDirectoryObjectFactory factory)
            : base(path, cn, factory)
        {
        }

        protected override bool IsMemberOfInternal(ActiveDirectoryObject obj, DirectoryServiceLevel level)
        {
            return obj.HasMember(this, level);
        }

        protected override IReadOnlyCollection<ActiveDirectoryObject> GetMembersInternal()
        {
            using (var entry = Bind())
            {
                // Children yields only immediate entries, so deeper descendants are not listed. A
                // child whose wrapper cannot be built appears as null, because Create returns null
                // on failure.
                return entry.Children.Cast<DirectoryEntry>()
                            .Select(c => CreateDirectoryObject(c))
                            .ToArray();
            }
        }

        internal override bool HasMember(ActiveDirectoryUser user, DirectoryServiceLevel level)
        {
            return LdapSearch(user.Id, level);
        }

        internal override bool HasMember(ActiveDirectoryComputer computer, DirectoryServiceLevel level)
        {
            return LdapSearch(computer.Id, level);
        }

        internal override bool HasMember(ActiveDirectoryGroup group, DirectoryServiceLevel level)
        {
            return LdapSearch(group.Id, level);
        }

        internal override bool HasMember(ActiveDirectoryOu ou, DirectoryServiceLevel level)
        {
            return LdapSearch(ou.Id, level);
        }

        private bool LdapSearch(string path, DirectoryServiceLevel level)
        {
            // Local matches only direct children of this OU; any other level searches the whole
            // subtree beneath it.
            var scope = level == DirectoryServiceLevel.Local ? SearchScope.OneLevel : SearchScope.Subtree;

            using (var entry = Bind())
            using (var searcher = new DirectorySearcher(entry) { SearchScope = scope, Filter = $"(distinguishedName={EscapeFilterValue(path)})" })
            {
                // One hit is enough; the filter is an equality match on distinguishedName using
                // the escaped Id.
                return searcher.FindOne() != null;
            }
        }

        /// <summary>
        /// Applies LDAP filter escaping to five characters that carry meaning in a filter,
        /// replacing each with a backslash and two hex digits; for example a*b(c) becomes
        /// a\2ab\28c\29. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        builder.Append(@"\5c");
                        break;
                    case '*':
                        builder.Append(@"\2a");
                        break;
                    case '(':
                        builder.Append(@"\28");
                        break;
                    case ')':
                        builder.Append(@"\29");
                        break;
                    case '\0':
                        builder.Append(@"\00");
                        break;
                    default:
                        builder.Append(ch);
                        break;
                }
            }

            return builder.ToString();
        }

        private ActiveDirectoryObject CreateDirectoryObject(DirectoryEntry entry)
        {
            // The child entry is disposed once the wrapper is built from its distinguished name
            // (its Path without the LDAP prefix) and this OU's Cn.
            return DoWithDispose(entry, c => Factory.Create(c.Path.Substring(ActiveDirectoryService.prefixOfLdap.Length), Cn, null));
        }
    }
}
