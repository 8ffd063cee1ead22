/*
 * Converts byte arrays into a security identifier read from offset zero, or into a Guid, which
 * needs exactly 16 bytes.
 */
using System;
using System.Security.Principal;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public static class ByteArrayExtensions
    {
        public static SecurityIdentifier ToSid(this byte[] sid)
        {
            return new SecurityIdentifier(sid, 0);
        }

        public static Guid ToGuid(this byte[] guid)
        {
            return new Guid(guid);
        }
    }
}
