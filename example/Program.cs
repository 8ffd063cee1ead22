/*
 * Command-line search: builds a request from the filter and, if given, a domain, then runs it
 * through ActiveDirectoryService. Each non-null result is printed with its type, name, Id and
 * Guid, plus the Sid for leaves, and then its members' names. The service is disposed only after
 * the loop, so every member list is read while it is still open.
 */
using System;
using System.Linq;
using Obrotro.DirectoryServices.ActiveDirectory;

/// <summary>
/// Finds the objects that an LDAP filter matches, in every forest or in one domain, and prints them.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example.exe FILTER [DOMAIN]   e.g. Example.exe \"(objectClass=user)\" corp.example");
            return 1;
        }

        var request = args.Length > 1 ? new ActiveDirectorySearchRequest(args[0], args[1]) : new ActiveDirectorySearchRequest(args[0]);
        using (var service = new ActiveDirectoryService())
        {
            foreach (var found in service.Find(request).Where(o => o != null))
            {
                var sid = found is ActiveDirectoryLeaf leaf ? " " + leaf.Sid : string.Empty;
                Console.WriteLine($"{found.GetType().Name} {found.Name} {found.Id} {found.Guid}{sid}");
                foreach (var member in found.GetMembers())
                {
                    Console.WriteLine("    member: " + member.Name);
                }
            }
        }

        return 0;
    }
}
