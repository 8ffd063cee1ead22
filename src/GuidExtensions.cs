/*
 * Renders a Guid's bytes in ToByteArray order as backslash-prefixed, two-digit uppercase hex
 * pairs.
 */
using System;
using System.Linq;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public static class GuidExtensions
    {
        public static string ToOctet(this Guid id)
        {
            return id.ToByteArray().Aggregate(string.Empty, (a, b) => a + $@"\{b:X2}");
        }
    }
}
