// Stand-in for Active Directory itself: an in-memory directory read once from an LDIF file, the one
// that DIRECTORY_LDIF names, else directory.ldif beside the program. Every answer of the stand-in
// types in System.DirectoryServices is computed from it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    internal sealed class DirectoryRecord
    {
        public DirectoryRecord(string dn)
        {
            this.Dn = dn;
        }

        public string Dn { get; }

        public Dictionary<string, List<object>> Attributes { get; } = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public List<object> Values(string name)
        {
            return this.Attributes.TryGetValue(name, out var values) ? values : new List<object>();
        }

        public void Add(string name, object value)
        {
            if (!this.Attributes.ContainsKey(name))
            {
                this.Attributes[name] = new List<object>();
            }

            this.Attributes[name].Add(value);
        }

        public bool IsA(string objectClass)
        {
            return this.Values("objectClass").Any(c => string.Equals((string)c, objectClass, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class InMemoryDirectory
    {
        public const string Prefix = "LDAP://";

        private static readonly Lazy<List<DirectoryRecord>> records = new Lazy<List<DirectoryRecord>>(Load);

        public static List<DirectoryRecord> Records => records.Value;

        /// <summary>
        /// "LDAP://DN" names that DN; "LDAP://corp.example" the domain DC=corp,DC=example, and
        /// "LDAP://corp.example/DN" that DN on the server of corp.example.
        /// </summary>
        public static DirectoryRecord Bind(string path)
        {
            var server = Server(path);
            var name = WithoutPrefix(path);
            name = server == null || name == server ? name : name.Substring(server.Length + 1);
            var dn = name.Contains("=") ? name : string.Join(",", name.Split('.').Select(part => "DC=" + part));
            return Find(dn) ?? throw new COMException("There is no such object on the server: " + path);
        }

        /// <summary>The server that a path names before its DN, as corp.example in "LDAP://corp.example/DN", else null.</summary>
        public static string Server(string path)
        {
            var server = WithoutPrefix(path).Split('/')[0];
            return server.Contains("=") ? null : server;
        }

        private static string WithoutPrefix(string path)
        {
            return path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? path.Substring(Prefix.Length) : path;
        }

        public static DirectoryRecord Find(string dn)
        {
            return Records.FirstOrDefault(r => SameDn(r.Dn, dn));
        }

        public static bool SameDn(string dn, string other)
        {
            return string.Equals(dn, other, StringComparison.OrdinalIgnoreCase);
        }

        public static string[] SplitDn(string dn)
        {
            return Regex.Split(dn, @"(?<!\\),");
        }

        public static string Parent(string dn)
        {
            var parts = SplitDn(dn);
            return parts.Length > 1 ? string.Join(",", parts.Skip(1)) : null;
        }

        /// <summary>DC=corp,DC=example is corp.example.</summary>
        public static string DnsName(DirectoryRecord domain)
        {
            return string.Join(".", SplitDn(domain.Dn).Select(RdnValue));
        }

        /// <summary>CN=Alice is Alice.</summary>
        private static string RdnValue(string rdn)
        {
            return rdn.Substring(rdn.IndexOf('=') + 1);
        }

        /// <summary>The nearest domainDNS entry at or above the record.</summary>
        public static DirectoryRecord DomainOf(DirectoryRecord record)
        {
            return record.IsA("domainDNS") ? record : DomainAbove(record.Dn);
        }

        public static DirectoryRecord DomainAbove(string dn)
        {
            for (var parent = Parent(dn); parent != null; parent = Parent(parent))
            {
                var record = Find(parent);
                if (record != null)
                {
                    return DomainOf(record);
                }
            }

            return null;
        }

        /// <summary>The root domain that names the forest of a domain.</summary>
        public static DirectoryRecord ForestRootOf(DirectoryRecord domain)
        {
            for (var above = DomainAbove(domain.Dn); above != null; above = DomainAbove(domain.Dn))
            {
                domain = above;
            }

            return domain;
        }

        /// <summary>An attribute as a DirectoryEntry reads it; tokenGroups is constructed on request.</summary>
        public static List<object> Read(DirectoryRecord record, string name)
        {
            if (!string.Equals(name, "tokenGroups", StringComparison.OrdinalIgnoreCase))
            {
                return record.Values(name);
            }

            var groups = new List<DirectoryRecord>();
            var pending = new Queue<object>(record.Values("memberOf"));
            while (pending.Count > 0)
            {
                var group = Find((string)pending.Dequeue());
                if (group != null && !groups.Contains(group))
                {
                    groups.Add(group);
                    group.Values("memberOf").ForEach(pending.Enqueue);
                }
            }

            return groups.SelectMany(group => group.Values("objectSid")).ToList();
        }

        /// <summary>The records under root in the scope, inside root's domain, that match the RFC 4515 filter.</summary>
        public static IEnumerable<DirectoryRecord> Search(DirectoryRecord root, string filter, SearchScope scope)
        {
            var position = 0;
            var match = ParseFilter(filter, ref position);
            if (position != filter.Length)
            {
                throw new ArgumentException("Invalid search filter: " + filter);
            }

            var domain = DomainOf(root);
            return Records.Where(r => InScope(r.Dn, root.Dn, scope) && DomainOf(r) == domain && match(r)).ToList();
        }

        public static bool InScope(string dn, string baseDn, SearchScope scope)
        {
            switch (scope)
            {
                case SearchScope.Base:
                    return SameDn(dn, baseDn);
                case SearchScope.OneLevel:
                    return SameDn(Parent(dn), baseDn);
                default:
                    return SameDn(dn, baseDn)
                        || dn.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static Func<DirectoryRecord, bool> ParseFilter(string filter, ref int position)
        {
            if (position >= filter.Length || filter[position] != '(')
            {
                throw new ArgumentException("Invalid search filter: " + filter);
            }

            position++;
            Func<DirectoryRecord, bool> match;
            var kind = position < filter.Length ? filter[position] : ')';
            if (kind == '&' || kind == '|' || kind == '!')
            {
                position++;
                var parts = new List<Func<DirectoryRecord, bool>>();
                while (position < filter.Length && filter[position] == '(')
                {
                    parts.Add(ParseFilter(filter, ref position));
                }

                if (parts.Count == 0 || (kind == '!' && parts.Count != 1))
                {
                    throw new ArgumentException("Invalid search filter: " + filter);
                }

                match = kind == '&' ? r => parts.All(p => p(r))
                      : kind == '|' ? r => parts.Any(p => p(r))
                      : (Func<DirectoryRecord, bool>)(r => !parts[0](r));
            }
            else
            {
                var end = filter.IndexOfAny(new[] { '(', ')' }, position);
                if (end < 0 || filter[end] != ')')
                {
                    throw new ArgumentException("Invalid search filter: " + filter);
                }

                match = ParseItem(filter.Substring(position, end - position));
                position = end;
            }

            if (position >= filter.Length || filter[position] != ')')
            {
                throw new ArgumentException("Invalid search filter: " + filter);
            }

            position++;
            return match;
        }

        /// <summary>
        /// Only presence, equality and substring items are parsed. An item such as
        /// (whenCreated&gt;=x) fails the name check below and throws, though LDAP filters also
        /// allow &gt;=, &lt;= and ~= items.
        /// </summary>
        private static Func<DirectoryRecord, bool> ParseItem(string item)
        {
            var equals = item.IndexOf('=');
            var name = equals < 0 ? string.Empty : item.Substring(0, equals);
            if (!Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9-]*$"))
            {
                throw new ArgumentException("Invalid search filter item: " + item);
            }

            var value = item.Substring(equals + 1);
            if (value == "*")
            {
                return r => r.Values(name).Count > 0;
            }

            var pieces = value.Split('*').Select(Unescape).ToArray();
            if (pieces.Length > 1)
            {
                var pattern = new Regex("^" + string.Join(".*", pieces.Select(p => Regex.Escape(Encoding.UTF8.GetString(p)))) + "$",
                                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return r => r.Values(name).OfType<string>().Any(pattern.IsMatch);
            }

            var text = Encoding.UTF8.GetString(pieces[0]);
            var isSid = string.Equals(name, "objectSid", StringComparison.OrdinalIgnoreCase);
            return r => r.Values(name).Any(v => v is byte[] bytes
                ? bytes.SequenceEqual(pieces[0]) || (isSid && string.Equals(new SecurityIdentifier(bytes, 0).Value, text, StringComparison.OrdinalIgnoreCase))
                : string.Equals((string)v, text, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A filter value as bytes: each \XX escape is one byte, other characters UTF-8.</summary>
        private static byte[] Unescape(string value)
        {
            var bytes = new List<byte>();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] != '\\')
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                }
                else if (i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    throw new ArgumentException("Invalid escape in search filter value: " + value);
                }
            }

            return bytes.ToArray();
        }

        private static List<DirectoryRecord> Load()
        {
            var file = Environment.GetEnvironmentVariable("DIRECTORY_LDIF")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.ldif");
            var loaded = new List<DirectoryRecord>();
            DirectoryRecord current = null;
            // Folded LDIF lines, which continue a value on a line starting with a space, are not
            // joined. Such a line is skipped if it has no colon, or else read as a separate
            // attribute.
            foreach (var line in File.ReadAllLines(file))
            {
                var colon = line.IndexOf(':');
                if (line.Trim().Length == 0)
                {
                    current = null;
                    continue;
                }

                if (line.StartsWith("#") || colon < 0)
                {
                    continue;
                }

                var name = line.Substring(0, colon);
                var isBase64 = colon + 1 < line.Length && line[colon + 1] == ':';
                var value = line.Substring(colon + (isBase64 ? 2 : 1)).Trim();
                if (current == null)
                {
                    current = new DirectoryRecord(value);
                    current.Add("distinguishedName", value);
                    current.Add("name", RdnValue(SplitDn(value)[0]));
                    loaded.Add(current);
                }
                else
                {
                    current.Add(name, isBase64 ? (object)Convert.FromBase64String(value) : value);
                }
            }

            foreach (var group in loaded)
            {
                foreach (string member in group.Values("member"))
                {
                    loaded.FirstOrDefault(r => SameDn(r.Dn, member))?.Add("memberOf", group.Dn);
                }
            }

            return loaded;
        }
    }
}
