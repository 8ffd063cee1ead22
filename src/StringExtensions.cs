/*
 * Parses strings into a security identifier in its S-1 text form, or into a Guid; malformed input
 * makes either constructor throw.
 */
using System;
using System.Security.Principal;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public static class StringExtensions
    {
        public static SecurityIdentifier ToSid(this string sid)
        {
            return new SecurityIdentifier(sid);
        }

        public static Guid ToGuid(this string guid)
        {
            return new Guid(guid);
        }
    }
}
