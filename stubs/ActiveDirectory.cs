// Stand-in for System.DirectoryServices.ActiveDirectory, the forest and trust discovery of the
// directory client: answered from the in-memory directory (InMemoryDirectory.cs). A domain is a
// domainDNS entry; a forest is named after its root domain and holds the domains at or below it.
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Forest
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            this.Name = name;
        }

        internal string Name { get; }
    }

    public class TrustRelationshipInformation
    {
        internal TrustRelationshipInformation(string targetName)
        {
            this.TargetName = targetName;
        }

        public string TargetName { get; }
    }

    public class Domain : IDisposable
    {
        private readonly DirectoryRecord record;

        internal Domain(DirectoryRecord record)
        {
            this.record = record;
        }

        public string Name => InMemoryDirectory.DnsName(this.record);

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(InMemoryDirectory.Prefix + this.record.Dn);
        }

        public void Dispose()
        {
        }
    }

    public class Forest : IDisposable
    {
        private readonly DirectoryRecord root;

        private Forest(DirectoryRecord root)
        {
            this.root = root;
        }

        public string Name => InMemoryDirectory.DnsName(this.root);

        public Domain[] Domains => this.DomainRecords().Select(record => new Domain(record)).ToArray();

        /// <summary>The forest of the first domain in the directory.</summary>
        public static Forest GetCurrentForest()
        {
            return new Forest(InMemoryDirectory.ForestRootOf(InMemoryDirectory.Records.First(r => r.IsA("domainDNS"))));
        }

        /// <summary>Throws, as for a forest that can't be reached, when no root domain has the name.</summary>
        public static Forest GetForest(DirectoryContext context)
        {
            var root = InMemoryDirectory.Records.FirstOrDefault(r => r.IsA("domainDNS")
                && InMemoryDirectory.DomainAbove(r.Dn) == null
                && string.Equals(InMemoryDirectory.DnsName(r), context.Name, StringComparison.OrdinalIgnoreCase));
            return new Forest(root ?? throw new COMException("The forest " + context.Name + " can't be contacted."));
        }

        /// <summary>One item for each trustedDomain entry in the forest, named after its trustPartner.</summary>
        public TrustRelationshipInformation[] GetAllTrustRelationships()
        {
            var domains = this.DomainRecords();
            return InMemoryDirectory.Records
                .Where(r => r.IsA("trustedDomain") && domains.Contains(InMemoryDirectory.DomainOf(r)))
                .SelectMany(r => r.Values("trustPartner"))
                .Select(partner => new TrustRelationshipInformation((string)partner))
                .ToArray();
        }

        public void Dispose()
        {
        }

        private DirectoryRecord[] DomainRecords()
        {
            return InMemoryDirectory.Records
                .Where(r => r.IsA("domainDNS") && InMemoryDirectory.ForestRootOf(r) == this.root)
                .ToArray();
        }
    }
}
