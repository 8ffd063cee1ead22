/*
 * Searches Active Directory across the current forest, its trusted forests and individually named
 * domains, and turns each hit into an object built by a factory. Construction runs discovery
 * synchronously: it reads the current forest and its trust targets, builds a root searcher per
 * reachable forest (or, if that fails, per-domain searchers), and sets every searcher to load
 * distinguishedName, name and objectClass. FindInternal then routes each request: with no domain,
 * the query fans out in parallel over the cached searchers, each racing a timeout; with a domain,
 * one searcher per domain name is built on first use and cached. Errors are swallowed and logged
 * only in debug mode, so callers see empty or partial results instead of exceptions. The static
 * settings are shared by every instance and read at call time.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravenor.Utilities.Extensions;
using Dravenor.Utilities.Utils;
using Obrotro.DirectoryServices;

namespace Obrotro.DirectoryServices.ActiveDirectory
{
    public sealed class ActiveDirectoryService : DirectoryService<ActiveDirectoryObject, ActiveDirectorySearchRequest>
    {
        /// <summary>Obrotro ILogger interface object</summary>
        public static Dravenor.Utilities.Common.ILogger _logger = new NullLogger();

        /// <summary>Set true to enable debugmode. This should be done in the implementing application that use this library.</summary>
        public static Boolean _debug = false;
        /// <summary>Searchtimeout is used when request is made to locate neighbour forests/domains.</summary>
        public static Int32 _ADsearchtimeout = 1000;
        /// <summary>Release rununmanaged resources must be set to false in web apps, otherwise the app will throw random exceptions on NullReferences</summary>
        public static Boolean _releaserunmanagedres = true;

        /// <summary>
        /// Prepended to a domain name to form the entry path in SearchSpecificDomain, and stripped
        /// from result paths in FindDistinguishedName.
        /// </summary>
        public const String prefixOfLdap = "LDAP://";

        /// <summary>
        /// Used as a format string with the forest name as its only argument to build the root
        /// entry path of a forest searcher.
        /// </summary>
        private static readonly String LdapPrefixSearchpath = StringResolver.GetString(1245996073);
        /// <summary>
        /// A query equal to this string, by ordinal comparison, gets extendedSearchTimeout instead
        /// of _ADsearchtimeout in SearchTrustedDomains.
        /// </summary>
        private static readonly String LongRunningSearchFilter = StringResolver.GetString(1245996011);

        /// <summary>
        /// SelectOu locks and scans this list, so it must be assigned before that call. A null list
        /// throws inside the try and leaves SelectedOu unchanged.
        /// </summary>
        public List<ActiveDirectoryObject> FoundOUs { get; set; }
        /// <summary>
        /// Holds the Guid string and Name of the object matched by SelectOu, or null after a call
        /// that finds no match.
        /// </summary>
        public Tuple<String, String> SelectedOu { get; set; }

        private readonly ActiveDirectoryObjectFactory objectFactory;
        /// <summary>
        /// Built once by the constructor. Every query without a domain runs on all of these
        /// searchers in parallel.
        /// </summary>
        private readonly IList<DirectorySearcher> directorySearchers;
        /// <summary>
        /// Filled on demand by SearchSpecificDomain and keyed by the exact request.Domain string.
        /// With the default comparer the key is case-sensitive, so "Corp" and "corp" get separate
        /// searchers.
        /// </summary>
        private readonly IDictionary<String, DirectorySearcher> domainSearchers;
        /// <summary>
        /// Milliseconds, used only for LongRunningSearchFilter. 90,000,000 ms is 25 hours, so such
        /// a search in practice waits for every searcher to finish.
        /// </summary>
        private readonly Int32 extendedSearchTimeout = 90000000;

        /// <summary>
        /// Default constructor. Discovers the directory searchers of the current forest and its trusted forests.
        /// </summary>
        public ActiveDirectoryService()
        {
            // Checked before discovery, because discovery may write warnings through it.
            if (_logger == null)
            {
                throw new NullReferenceException("ILogger _logger = null");
            }

            objectFactory = new ActiveDirectoryObjectFactory();
            // Blocks until discovery of the forests finishes, so constructing the service can take
            // as long as the discovery timeouts allow.
            directorySearchers = DiscoverNeighborForests();
            domainSearchers = new Dictionary<String, DirectorySearcher>();
        }

        /// <summary>
        /// Alternative contructor that skips the forests/domains present in the configured blacklist.
        /// </summary>
        /// <param name="configuredForestBlacklist">String list contaning domains/forests/treenames</param>
        public ActiveDirectoryService(IList<String> configuredForestBlacklist)
        {
            // Same guard as the default constructor, for the same reason.
            if (_logger == null)
            {
                throw new NullReferenceException("ILogger _logger = null");
            }

            objectFactory = new ActiveDirectoryObjectFactory();
            // 120 is passed as blacklistTimeInMinutes: dynamic blacklist entries older than two
            // hours are dropped before the forest list is filtered.
            directorySearchers = DiscoverNeighborForests(configuredForestBlacklist, 120);
            domainSearchers = new Dictionary<String, DirectorySearcher>();
        }

        /// <summary>
        /// Static wrapper around _logger, so setting it through one instance changes it for all.
        /// </summary>
        public static Dravenor.Utilities.Common.ILogger ADlogger
        {
            get
            {
                return _logger;
            }

            set
            {
                _logger = value;
            }
        }

        /// <summary>
        /// Static wrapper around _debug, which gates every warning written by this class.
        /// </summary>
        public static Boolean ADdebug
        {
            get
            {
                return _debug;
            }

            set
            {
                _debug = value;
            }
        }

        /// <summary>
        /// Static wrapper around _ADsearchtimeout. A new value takes effect with the next search or
        /// discovery, because each reads the field when it starts.
        /// </summary>
        public static Int32 ADSearchTimeout
        {
            get
            {
                return _ADsearchtimeout;
            }

            set
            {
                _ADsearchtimeout = value;
            }
        }


        /// <summary>
        /// An empty or whitespace domain means search everywhere. Blocking on .Result wraps any
        /// failure in an AggregateException, which the catch turns into an empty list.
        /// </summary>
        protected override IEnumerable<ActiveDirectoryObject> FindInternal(ActiveDirectorySearchRequest request)
        {
            List<ActiveDirectoryObject> returnList = new List<ActiveDirectoryObject>();

            try
            {
                if (String.IsNullOrWhiteSpace(request.Domain))
                {
                    return SearchTrustedDomains(request.Query).Result;
                }
                else
                {
                    return SearchSpecificDomain(request);
                }
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message})");
                }
                return returnList;
            }
        }

        /// <summary>
        /// Runs one query on one searcher and appends the mapped objects to the given list. An
        /// error part way through, such as a result without a name value, ends the loop; objects
        /// already added stay, and the error is only logged.
        /// </summary>
        private void DirectorySearcherFindAllToList(String searchString, DirectorySearcher ds, List<ActiveDirectoryObject> toListreference)
        {

            try
            {
                // Setting Filter changes the shared searcher, so the next query on it replaces
                // this one.
                ds.Filter = searchString;
                using (SearchResultCollection sr = ds.FindAll())
                {
                    List<SearchResult> l = sr.Cast<SearchResult>().ToList();
                    // An empty result adds nothing and leaves the list as the caller made it.
                    if (l.Count() == 0)
                    {
                        return;
                    }
                    // Only a warning in debug mode; every result is still mapped.
                    if (l.Count() > 1000 && _debug)
                    {
                        _logger.AddWarning(MiscUtils.GetCodePath(), $"Searchlimit exceeded in domain result, got {l.Count()} objects from specific domain query '{searchString}'");
                    }
                    foreach (var result in l)
                    {
                        // The distinguished name becomes the path of the new object, with the name
                        // and objectClass values passed beside it.
                        var path = FindDistinguishedName(result);
                        var ao = objectFactory.Create(path,
                                    result.Properties["name"][0].ToString(),
                                    result.Properties["objectClass"].Cast<string>().ToArray()
                                    );

                        // A search that outlives its timeout still adds here while the caller
                        // copies this list, so both sides lock it.
                        lock (toListreference)
                        {
                            toListreference.Add(ao);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message}) Make sure that query '{searchString}' is valid");
                }
            }
        }

        /// <summary>
        /// String overload used by DirectorySearchMultithreaded. It keeps only the
        /// distinguishedName of each hit, so the searcher must load that property, as every
        /// searcher built by discovery does.
        /// </summary>
        private void DirectorySearcherFindAllToList(String searchString, DirectorySearcher ds, List<String> toListreference)
        {

            try
            {
                ds.Filter = searchString;
                using (SearchResultCollection sr = ds.FindAll())
                {
                    List<SearchResult> l = sr.Cast<SearchResult>().ToList();
                    if (l.Count() == 0)
                    {
                        return;
                    }
                    foreach (var result in l)
                    {
                        // Locked for the same reason as the object overload: the collecting method
                        // may copy this list after a timeout while this task still adds to it.
                        lock (toListreference)
                        {
                            toListreference.Add((String) result.Properties["distinguishedName"][0]);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message}) Make sure that query '{searchString}' is valid");
                }
            }
        }

        /// <summary>
        /// Fans one query out to every cached searcher. Each searcher writes to its own list, and
        /// each task races a delay; once every race has a winner, the lists are copied in searcher
        /// order. Example: timeout 1000 ms and three searchers, one needing 3 s: after about 1 s
        /// the copy holds the two fast results plus whatever the slow one has added so far, most
        /// likely nothing.
        /// </summary>
        private async Task<IEnumerable<ActiveDirectoryObject>> SearchTrustedDomains(String searchString)
        {
            
            List<ActiveDirectoryObject> toListreference = new List<ActiveDirectoryObject>();
           
            Task whenAllTask = null;
            List<Task> tasklist = new List<Task>();
            try
            {
                CancellationTokenSource cts = new CancellationTokenSource();

                Int32 domainsTmpCount = 0;
                List<ActiveDirectoryObject>[] domainsTmp = null;

                domainsTmpCount = directorySearchers.Count();
                // One list per searcher, so tasks never write to the same list and the final copy
                // keeps the order of the searchers.
                domainsTmp = new List<ActiveDirectoryObject>[domainsTmpCount];

                for (Int32 k = 0; k < domainsTmpCount; k++)
                {
                    domainsTmp[k] = new List<ActiveDirectoryObject>();
                }

                Int32 ADsearchtimeout = _ADsearchtimeout;
                // Only this exact filter gets the long timeout; every other query uses the shared
                // setting.
                if (searchString.Equals(LongRunningSearchFilter))
                {
                    ADsearchtimeout = extendedSearchTimeout;
                }

                if (domainsTmpCount > 0)
                {
                    Int32 domainIndex = 0;
                    foreach (var searcher in directorySearchers)
                    {
                        // Taken into a local on each pass, so every lambda captures its own list
                        // rather than a shared index.
                        List<ActiveDirectoryObject> domainResult = domainsTmp[domainIndex++];
                        // Task.WhenAny finishes with whichever finishes first, the search or the
                        // delay, and does not fault when the search faults. So the WhenAll below
                        // ends after at most about the timeout.
                        tasklist.Add(Task.WhenAny(Task.Run(() => DirectorySearcherFindAllToList(searchString, searcher, domainResult), cts.Token),
                            Task.Delay(ADsearchtimeout)));
                    }

                    whenAllTask = Task.WhenAll(tasklist.ToArray());
                    await whenAllTask.ConfigureAwait(false);

                    // Each list is locked while it is copied, because a search that lost its race
                    // may still be appending to it.
                    for (Int32 m = 0; m < domainsTmpCount; m++)
                    {
                        lock (domainsTmp[m])
                        {
                            toListreference.AddRange(domainsTmp[m]);
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Only logs the failures of the tasks. toListreference keeps whatever was copied
                // before the exception.
                if (whenAllTask != null)
                {
                    foreach (var ex in whenAllTask.Exception.InnerExceptions)
                    {
                        if (_debug)
                        {
                            _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({ex.Message}) from SearchTrustedDomains({ex.Source})");
                        }
                    }
                }
            }

            try
            {
                if (tasklist.Count > 0)
                {
                    foreach (var task in tasklist)
                    {
                        // Disposal errors fall into the empty catch, so they never replace the
                        // result being returned.
                        task.Dispose();
                    }
                }

                if (whenAllTask != null)
                {
                    whenAllTask.Dispose();
                }
            }
            catch (Exception)
            {

            }
            return toListreference;

        }

        /// <summary>
        /// Same fan-out as SearchTrustedDomains, but it collects distinguishedName strings, always
        /// uses _ADsearchtimeout and passes no cancellation token. GetDomainDistinguishedNameBySid
        /// uses it.
        /// </summary>
        private async Task<IEnumerable<String>> DirectorySearchMultithreaded(String searchString)
        {
            List<String> toListreference = new List<String>();

            Task whenAllTask = null;
            List<Task> tasklist = new List<Task>();
            try
            {
                Int32 domainsTmpCount = 0;
                List<String>[] domainsTmp = null;

                domainsTmpCount = directorySearchers.Count();
                domainsTmp = new List<String>[domainsTmpCount];

                for (Int32 k = 0; k < domainsTmpCount; k++)
                {
                    domainsTmp[k] = new List<String>();
                }

                if (domainsTmpCount > 0)
                {
                    Int32 domainIndex = 0;
                    foreach (var searcher in directorySearchers)
                    {
                        List<String> domainResult = domainsTmp[domainIndex++];
                        // The search task races a delay, so a searcher that does not answer in
                        // time adds nothing to the copy below.
                        tasklist.Add(Task.WhenAny(Task.Run(() => DirectorySearcherFindAllToList(searchString, searcher, domainResult)),
                            Task.Delay(_ADsearchtimeout)));
                    }

                    whenAllTask = Task.WhenAll(tasklist.ToArray());
                    await whenAllTask.ConfigureAwait(false);

                    // Copied in searcher order, so the first string found belongs to the first
                    // searcher that answered in time.
                    for (Int32 m = 0; m < domainsTmpCount; m++)
                    {
                        lock (domainsTmp[m])
                        {
                            toListreference.AddRange(domainsTmp[m]);
                        }
                    }
                }

            }
            catch (Exception)
            {
                if (whenAllTask != null)
                {
                    foreach (var ex in whenAllTask.Exception.InnerExceptions)
                    {
                        if (_debug)
                        {
                            _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({ex.Message}) from SearchTrustedDomains({ex.Source})");
                        }
                    }
                }
            }

            try
            {
                if (tasklist.Count > 0)
                {
                    foreach (var task in tasklist)
                    {
                        task.Dispose();
                    }
                }

                if (whenAllTask != null)
                {
                    whenAllTask.Dispose();
                }
            }
            catch (Exception)
            {

            }
            return toListreference;

        }

        private String FindDistinguishedName(SearchResult result)
        {
            String currentpath = result.Path;
            if (!String.IsNullOrWhiteSpace(currentpath))
            {
                if (currentpath.StartsWith(prefixOfLdap, StringComparison.OrdinalIgnoreCase))
                {
                    // Cut the ldap:// and a server name before the distinguished name from the path
                    currentpath = currentpath.Substring(prefixOfLdap.Length);
                    Int32 slash = currentpath.IndexOf('/');
                    if (slash >= 0 && slash < currentpath.IndexOf('='))
                    {
                        currentpath = currentpath.Substring(slash + 1);
                    }
                }
                else
                {
                    // A path without the LDAP prefix, or an empty one, falls back to the loaded
                    // distinguishedName value. If that value is absent, the indexer throws, and
                    // the caller's catch handles it.
                    currentpath = result.Properties["distinguishedName"][0].ToString();
                }
            }
            else
            {
                currentpath = result.Properties["distinguishedName"][0].ToString();
            }
            return currentpath;
        }

        /// <summary>
        /// Runs the query on a worker task and waits for it. Example: a timeout of 1000 ms waits
        /// 5000 ms, and 8000 ms waits 8000 ms. The searcher for the domain is built and set up
        /// once, then reused from domainSearchers.
        /// </summary>
        private IEnumerable<ActiveDirectoryObject> SearchSpecificDomain(ActiveDirectorySearchRequest request)
        {
            Task<List<ActiveDirectoryObject>> t = Task<List<ActiveDirectoryObject>>.Factory.StartNew(() =>
            {
                List<ActiveDirectoryObject> toListreference = new List<ActiveDirectoryObject>();

                try
                {                   
                    if (!domainSearchers.TryGetValue(request.Domain, out DirectorySearcher ds))
                    {
                        // If the searcher cannot be built, this returns null, the next line
                        // throws, and nothing is cached, so the next request for this domain tries
                        // again.
                        ds = DiscoverDirectorySearcher(new DirectoryEntry(prefixOfLdap + request.Domain));
                        ds.PropertiesToLoad.Add("distinguishedName");
                        ds.PropertiesToLoad.Add("name");
                        ds.PropertiesToLoad.Add("objectClass");
                        // A nonzero PageSize switches FindAll to paged retrieval, and the
                        // int.MaxValue SizeLimit lets it return all pages.
                        ds.SizeLimit = int.MaxValue;
                        ds.PageSize = Int32.MaxValue;
                        // The add comes only after set-up succeeded, so a searcher without the
                        // three loaded properties is never cached.
                        domainSearchers.Add(request.Domain, ds);
                    }

                    // Set on every call, since the cached searcher keeps the previous request's
                    // filter.
                    ds.Filter = request.Query;


                    using (var results = ds.FindAll())
                    {
                        var l = results.Cast<SearchResult>();
                        // Only a warning in debug mode; all results are still mapped below.
                        if (l.Count() > 1000 && _debug)
                        {
                            _logger.AddWarning(MiscUtils.GetCodePath(), $"Searchlimit exceeded in specific domain result, got {l.Count()} objects from specific domain {request.Domain} query '{request.Query}'");
                        }
                        foreach (var result in l)
                        {
                            var path = FindDistinguishedName(result);
                            var ao = objectFactory.Create(path,
                                               result.Properties["name"][0].ToString(),
                                               result.Properties["objectClass"].Cast<string>().ToArray()
                                               );

                            toListreference.Add(ao);
                        }
                    }
                }
                catch (Exception exc)
                {
                    if (_debug)
                    {
                        _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message}) occured in SearchSpecificDomain. Searched domain={request.Domain}. Query was '{request.Query}'. Make sure that query is valid");
                    }
                }
                return toListreference;               

            });

            if (!t.Wait(_ADsearchtimeout > 5000 ? _ADsearchtimeout : 5000))
            {
                // On timeout this returns an empty list, as a failed search does, and the search
                // keeps running in the background.
                return new List<ActiveDirectoryObject>();
            }

            return t.Result;

        }

        /// <summary>
        /// Disposes the root entry of each searcher and then the searcher itself, for both the
        /// discovered searchers and those cached per domain.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            // Releases the cached searchers and their entries, unless web apps turned it off.
            if (disposing && _releaserunmanagedres)
            {
                foreach (var searcher in directorySearchers.Concat(domainSearchers.Values))
                {
                    searcher.SearchRoot.Dispose();
                    searcher.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a searcher for the given entry that loads only distinguishedName and has no
        /// filter set. It returns null if construction throws.
        /// </summary>
        private static DirectorySearcher DiscoverDirectorySearcher(DirectoryEntry entry)
        {
            try
            {
                DirectorySearcher searcher = new DirectorySearcher(entry, null, new[] { "distinguishedName" });

                return searcher;
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message}) occured when discovering DirectorySearcher");
                }
                return null;
            }

        }

        /// <summary>
        /// Builds one searcher per domain of a forest, in parallel, and skips entries with an empty
        /// path. On failure the list is still the empty one made above, since it is replaced only
        /// when the whole query succeeds.
        /// </summary>
        private static IEnumerable<DirectorySearcher> DiscoverDirectorySearchers(Forest forest)
        {
            List<DirectorySearcher> searchers = new List<DirectorySearcher>();
            try
            {
                searchers = forest.DoAndDispose(x => x.Domains.Cast<Domain>())
                   .SelectMany(x => x)
                   .AsParallel()
                   .DoAndDispose<Domain, DirectoryEntry>(x => x.GetDirectoryEntry())
                   .Where(x => !String.IsNullOrWhiteSpace(x.Path))
                   .Select(DiscoverDirectorySearcher)
                   .ToList();
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message}) occured when discovering DirectorySearchers");
                }
            }
            
            return searchers;
            
        }

        /// <summary>
        /// Adds the searchers of one domain to a list shared by many tasks. Where and Select are
        /// deferred, so the filtering and searcher creation run inside the lock during AddRange.
        /// </summary>
        private static void DiscoverDirectorySearchers(Domain domain, List<DirectorySearcher> directorysearchers)
        {
            try
            {
                IEnumerable<DirectorySearcher> tmp = domain.DoAndDispose(x => x.GetDirectoryEntry())
                .Where(x => !String.IsNullOrWhiteSpace(x.Path))
                .Select(DiscoverDirectorySearcher);

                lock (directorysearchers)
                {
                    directorysearchers.AddRange(tmp);
                }
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message}) occured when discovering DirectorySearchers");
                }
            }            
        }

        /// <summary>
        /// First phase of discovery for one name. A forest that cannot be reached goes on the
        /// dynamic blacklist. A reachable one leaves it and gets a root searcher, or, if that
        /// fails, hands its named domains to the second phase through domains.
        /// </summary>
        private static void DiscoverForestObjects(String domainName, List<DirectorySearcher> directorysearchers, List<Domain> domains)
        {
            Forest forest = null;
            try
            {
                
                forest = Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, domainName));
            }
            catch (Exception e)
            {
                // Records the failed name so the blacklist-aware constructor skips it until the
                // entry expires.
                ActiveDirectoryDynamicBlacklist instance = ActiveDirectoryDynamicBlacklist.GetInstance();
                instance.AddToDynamicBlacklist(domainName);
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({e.Message}) occured when discovering forest objects('{domainName}')");
                }
                return;
            }

            if (forest != null)
            {
                ActiveDirectoryDynamicBlacklist instance = ActiveDirectoryDynamicBlacklist.GetInstance();
                // A successful lookup clears an earlier failure, so the name is tried again on
                // later discoveries.
                if (instance.IsInDynamicBlacklist(domainName))
                {
                    instance.removeNodeFromBlacklist(domainName);
                }
            }

            if (forest != null)
            {
                try
                {
                    var rootDir = new DirectorySearcher(new DirectoryEntry(string.Format(LdapPrefixSearchpath, domainName)));
                    // Locked because the discovery tasks for every forest add to the same list.
                    lock (directorysearchers)
                    {
                        directorysearchers.Add(rootDir);
                    }
                    forest.Dispose();
                }
                catch (Exception e)
                {                
                    // Fallback path: the forest's domains with non-blank names are queued for
                    // per-domain searchers in the second phase.
                    lock(domains)
                    {
                        domains.AddRange(forest.DoAndDispose(x => x.Domains.Cast<Domain>())
                           .SelectMany(x => x)
                           .Where(x => !String.IsNullOrWhiteSpace(x.Name))
                           .ToList());
                    }
                    if (_debug)
                    {
                        _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({e.Message}) occured when discovering DirectorySearcher or ForestNames('{domainName}')");
                    }
                }
            }
        }

        /// <summary>
        /// Two phases, each racing its tasks against _ADsearchtimeout: first a forest lookup and
        /// root searcher per name, then per-domain searchers for the forests whose root searcher
        /// failed. An empty name list skips the first phase and returns an empty list.
        /// </summary>
        private static async Task<List<DirectorySearcher>> DiscoverForestsDirectorySearchersMultithreaded(List<String> ForestNamesOrDomainNames)
        {
            CancellationTokenSource cts = new CancellationTokenSource();

            List<DirectorySearcher> DirectorySearchersRetvalue = new List<DirectorySearcher>();
            List<Domain> DomainsRetvalue = new List<Domain>();

            Int32 forestCount = ForestNamesOrDomainNames.Count();

            Task t = null;
            Task t2 = null;

            List<Task> tasklist = new List<Task>();
            try
            {
                if (forestCount > 0)
                {
                    foreach (var x in ForestNamesOrDomainNames)
                    {
                        // The foreach variable is fresh on each pass, so every task gets its own
                        // name.
                        tasklist.Add(Task.WhenAny(Task.Run(() => DiscoverForestObjects(x, DirectorySearchersRetvalue, DomainsRetvalue), cts.Token),
                            Task.Delay(_ADsearchtimeout)));
                    }

                    t = Task.WhenAll(tasklist.ToArray());
                    await t.ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                if (t != null)
                {                        
                    foreach (Exception ex in t.Exception.InnerExceptions)
                    {
                        if (_debug)
                        {
                            _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({ex.Message}) from SearchTrustedDomains({ex.Source})");
                        }
                    }
                }
            }               

            try
            {
                // Skipped when every forest got a root searcher or failed outright, since only the
                // fallback adds domains.
                if (DomainsRetvalue.Count() > 0)
                {

                    List<Task> domaintasks = new List<Task>();

                    // A first-phase task that timed out may still add to the list, so it is read
                    // under the same lock.
                    lock (DomainsRetvalue)
                    {
                        // Each domain gets its own task, which adds its searchers under the lock
                        // on DirectorySearchersRetvalue.
                        foreach (var domain in DomainsRetvalue)
                        {
                            domaintasks.Add(Task.WhenAny(Task.Run(() => DiscoverDirectorySearchers(domain, DirectorySearchersRetvalue), cts.Token), 
                                Task.Delay(_ADsearchtimeout)));
                        }
                    }

                    t2 = Task.WhenAll(domaintasks.ToArray());
                    await t2.ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                if (t2 != null)
                {
                    foreach (Exception ex in t2.Exception.InnerExceptions)
                    {
                        if (_debug)
                        {
                            _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({ex.Message}) from SearchTrustedDomains({ex.Source})");
                        }
                    }
                }
            } 

            try {

                if (tasklist.Count > 0)
                {
                    foreach(var task in tasklist)
                    {
                        task.Dispose();
                    }
                }

                if (t2 != null)
                {
                    t2.Dispose();
                }

                if (t != null)
                {
                    t.Dispose();
                }
            }
            catch(Exception)
            {
                  // No room for exception
            }

            // Searchers of tasks that timed out may still be added, so the caller gets a copy.
            lock (DirectorySearchersRetvalue)
            {
                return DirectorySearchersRetvalue.ToList();
            }
        }

        /// <summary>
        /// Gets the current forest's name and trust targets and builds its root searcher directly.
        /// If this step throws after the name was read, the name joins the list, so the two-phase
        /// discovery tries it again. Example: if reading the trusts throws, only the current forest
        /// is tried.
        /// </summary>
        private static IList<DirectorySearcher> DiscoverNeighborForests()
        {
            List<DirectorySearcher> searchers = new List<DirectorySearcher>();
            List<String> trustedforests = new List<String>();

            String ForestName = null;
            try
            {
                // The current forest is fetched twice, once for its name and once for its trusts,
                // each through DoAndDispose.
                ForestName = Forest.GetCurrentForest().DoAndDispose(x => x.Name).First();

                trustedforests = Forest.GetCurrentForest().DoAndDispose(x => x.GetAllTrustRelationships().Cast<TrustRelationshipInformation>())
                .SelectMany(x => x)
                .Where(x => !String.IsNullOrWhiteSpace(x.TargetName)).Select(x => x.TargetName).ToList();

                // Only this path builds the current forest's root searcher directly; the other
                // trust targets go through the two-phase discovery.
                var rootDir = new DirectorySearcher(new DirectoryEntry(string.Format(LdapPrefixSearchpath, ForestName)));
                searchers.Add(rootDir);

            }
            catch (Exception)
            {
                if (ForestName != null)
                {
                    trustedforests.Add(ForestName);
                }
            }

            try
            {
                // Blocks on the async discovery. Any failure is logged, and the searchers found so
                // far are kept.
                searchers.AddRange(DiscoverForestsDirectorySearchersMultithreaded(trustedforests).Result);
            }
            catch(Exception e1)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({e1.Message}) occured when discovering DirectorySearchers");
                }
            }

            // Activate virtual searchResultPagination
            if (searchers.Count() > 0)
            {
                foreach (var searcher in searchers)
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    searcher.PropertiesToLoad.Add("name");
                    searcher.PropertiesToLoad.Add("objectClass");
                    // A nonzero PageSize turns on paged search; with the int.MaxValue SizeLimit,
                    // FindAll returns every page.
                    searcher.SizeLimit = int.MaxValue;
                    searcher.PageSize = Int32.MaxValue;
                }
            }
            return searchers;
        }

        /// <summary>
        /// Like the default discovery, but the current forest also goes through the two-phase
        /// discovery, and the list is filtered by the configured blacklist (case-insensitive) and
        /// by the dynamic blacklist of forests that failed earlier.
        /// </summary>
        private static IList<DirectorySearcher> DiscoverNeighborForests(IList<String> configuredForestBlacklist, Int32 blacklistTimeInMinutes)
        {
            List<DirectorySearcher> searchers = new List<DirectorySearcher>();
            List<String> trustedforests = new List<String>();

            String ForestName = null;
            try
            {
                ForestName = Forest.GetCurrentForest().DoAndDispose(x => x.Name).First();

                // If this throws, trustedforests stays empty and ForestName may be null, so
                // discovery may end up with no names and return no searchers.
                trustedforests = Forest.GetCurrentForest().DoAndDispose(x => x.GetAllTrustRelationships().Cast<TrustRelationshipInformation>())
                .SelectMany(x => x)
                .Where(x => !String.IsNullOrWhiteSpace(x.TargetName)).Select(x => x.TargetName).ToList();

            }
            catch (Exception)
            {

            }
            try
            {
                if (ForestName != null)
                {
                    trustedforests.Add(ForestName);
                }

                ActiveDirectoryDynamicBlacklist instance = ActiveDirectoryDynamicBlacklist.GetInstance();

                // Blacklist entries older than blacklistTimeInMinutes are dropped, so forests that
                // failed earlier get tried again.
                instance.removeOverdueNodeFromBlacklist(blacklistTimeInMinutes);

                // Remove nodes from custom blacklist
                for(Int32 k = trustedforests.Count -1; k >= 0; k--)
                {
                        Boolean isInConfiguredForestBlacklist = configuredForestBlacklist.Any(x => String.Equals(x, trustedforests[k], StringComparison.OrdinalIgnoreCase));
                        Boolean isInDynamicBlacklist = instance.IsInDynamicBlacklist(trustedforests[k]);

                        if (isInConfiguredForestBlacklist || isInDynamicBlacklist)
                        {
                             trustedforests.RemoveAt(k);
                        }
                }

                // Blocks on the async discovery of the remaining names. A failure is logged, and
                // searchers stays empty.
                searchers.AddRange(DiscoverForestsDirectorySearchersMultithreaded(trustedforests).Result);
            }
            catch(Exception e1)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({e1.Message}) occured when discovering DirectorySearchers");
                }
            }

            // Activate virtual searchResultPagination
            if (searchers.Count() > 0)
            {
                foreach (var searcher in searchers)
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    searcher.PropertiesToLoad.Add("name");
                    searcher.PropertiesToLoad.Add("objectClass");
                    // Same paging set-up as the default discovery, so searchers from either
                    // constructor behave alike.
                    searcher.SizeLimit = int.MaxValue;
                    searcher.PageSize = Int32.MaxValue;
                }
            }
            return searchers;
        }

        /// <summary>
        /// Runs func and returns its value. On an exception it returns default(T), such as null for
        /// a reference or 0 for an Int32, and logs logmsg in debug mode.
        /// </summary>
        private static T DoAndIgnoreException<T>(Func<T> func, String logmsg)
        {
            T retval = default(T);
            try
            {
                retval = func.Invoke();
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception{exc.Message} {logmsg}");
                }
            }
            return retval;
        }

        /// <summary>
        /// Same as the overload above, with a fixed log text instead of a caller message.
        /// </summary>
        private static T DoAndIgnoreException<T>(Func<T> func)
        {
            T retval = default(T);
            try
            {
                retval = func.Invoke();
            }
            catch (Exception exc)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc.Message}) in Tryceleaning");
                }
            }
            return retval;
        }

        /// <summary>
        /// Clears SelectedOu first, then sets it to the first object in FoundOUs whose Cn equals
        /// fullpath with backslashes turned into forward slashes. Example: "corp\Sales" is compared
        /// as "corp/Sales". The comparison is case-sensitive, and no match leaves SelectedOu null.
        /// </summary>
        public void SelectOu(String fullpath)
        {
            try
            {
                // The lock is taken on the list itself, so callers that change FoundOUs must lock
                // the same object.
                lock(FoundOUs)
                {
                    SelectedOu = null;
                    if (FoundOUs.Count() > 0)
                    {
                        String objAsCn;
                        foreach(var obj in FoundOUs)
                        {
                            objAsCn = fullpath.Replace('\\', '/');
                            if (obj.Cn.Equals(objAsCn))
                            {
                                SelectedOu = new Tuple<String, String>(obj.Guid.ToString(), obj.Name);
                                return;
                            }

                        }
                    }
                }
            }
            catch(Exception exc1)
            {
                if (_debug)
                {
                    _logger.AddWarning(MiscUtils.GetCodePath(), $"Exception({exc1.Message}) occured when trying to Select ou('{fullpath}')");
                }
            }
        }

        /// <summary>
        /// Builds an objectSid filter from sid via ToSid and searches every cached searcher in
        /// parallel. It returns the first distinguished name found in searcher order, or null when
        /// no searcher returns one within the timeout.
        /// </summary>
        public String GetDomainDistinguishedNameBySid(String sid)
        {            
            String filter = $@"(objectSid={sid.ToSid()})";

            var dn = DirectorySearchMultithreaded(filter).Result;
            if (dn.Count() == 0)
            {
                return null;
            }

            return dn.First();
        }

    }
}
