// Stand-in for System.DirectoryServices, the directory client, which can't be had here: the types
// and members that src/ calls, answered from the in-memory directory (InMemoryDirectory.cs).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base,
        OneLevel,
        Subtree
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> values;

        internal PropertyValueCollection(IEnumerable<object> values)
        {
            this.values = values.ToList();
        }

        public int Count => this.values.Count;

        public object this[int index] => this.values[index];

        public bool Contains(object value)
        {
            return this.values.Contains(value);
        }

        public IEnumerator GetEnumerator()
        {
            return this.values.GetEnumerator();
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> properties = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryRecord record, IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                this.Load(record, name);
            }
        }

        public PropertyValueCollection this[string name] =>
            this.properties.TryGetValue(name, out var values) ? values : new PropertyValueCollection(new object[0]);

        public bool Contains(string name)
        {
            return this.properties.ContainsKey(name);
        }

        internal void Load(DirectoryRecord record, string name)
        {
            var values = InMemoryDirectory.Read(record, name);
            if (values.Count > 0)
            {
                this.properties[name] = new PropertyValueCollection(values);
            }
        }
    }

    public class DirectoryEntry : IDisposable
    {
        private PropertyCollection properties;

        public DirectoryEntry(string path)
        {
            this.Path = path;
        }

        public string Path { get; }

        /// <summary>The RDN, such as "CN=Alice".</summary>
        public string Name => InMemoryDirectory.SplitDn(this.Record.Dn)[0];

        public Guid Guid => new Guid((byte[])this.Properties["objectGUID"][0]);

        public PropertyCollection Properties =>
            this.properties ?? (this.properties = new PropertyCollection(this.Record, this.Record.Attributes.Keys));

        public IEnumerable<DirectoryEntry> Children
        {
            get
            {
                var dn = this.Record.Dn;
                return InMemoryDirectory.Records
                    .Where(r => InMemoryDirectory.InScope(r.Dn, dn, SearchScope.OneLevel))
                    .Select(r => new DirectoryEntry(InMemoryDirectory.Prefix + r.Dn))
                    .ToList();
            }
        }

        internal DirectoryRecord Record => InMemoryDirectory.Bind(this.Path);

        public void RefreshCache(string[] propertyNames)
        {
            foreach (var name in propertyNames)
            {
                this.Properties.Load(this.Record, name);
            }
        }

        /// <summary>
        /// Empty in this stub; the real DirectoryEntry releases its underlying directory connection
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        /// <summary>A result of a search rooted at a named server carries that server in its path.</summary>
        internal SearchResult(DirectoryRecord record, string server, IEnumerable<string> propertiesToLoad)
        {
            this.Path = InMemoryDirectory.Prefix + (server == null ? string.Empty : server + "/") + record.Dn;
            this.Properties = new PropertyCollection(record, propertiesToLoad.Any() ? propertiesToLoad : record.Attributes.Keys);
        }

        public string Path { get; }

        public PropertyCollection Properties { get; }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public IEnumerator GetEnumerator()
        {
            return this.results.GetEnumerator();
        }

        /// <summary>
        /// Empty in this stub, unlike the real collection, whose Dispose frees the unmanaged search
        /// handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
            : this(searchRoot, "(objectClass=*)", new string[0])
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad)
        {
            this.searchRoot = searchRoot;
            this.Filter = filter;
            this.PropertiesToLoad.AddRange(propertiesToLoad);
        }

        public string Filter { get; set; }

        public DirectoryEntry SearchRoot => this.searchRoot;

        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        /// <summary>The most results a search gives; 0 for no limit.</summary>
        public int SizeLimit { get; set; }

        /// <summary>
        /// Ignored by this stub's FindAll, which returns all results at once; the real searcher
        /// runs a paged search when this is nonzero.
        /// </summary>
        public int PageSize { get; set; }

        public SearchResultCollection FindAll()
        {
            var names = this.PropertiesToLoad.Cast<string>().Distinct().ToList();
            var server = InMemoryDirectory.Server(this.searchRoot.Path);
            return new SearchResultCollection(InMemoryDirectory.Search(this.searchRoot.Record, this.Filter, this.SearchScope)
                .Take(this.SizeLimit > 0 ? this.SizeLimit : int.MaxValue)
                .Select(record => new SearchResult(record, server, names))
                .ToList());
        }

        public SearchResult FindOne()
        {
            return this.FindAll().Cast<SearchResult>().FirstOrDefault();
        }

        public void Dispose()
        {
        }
    }
}
