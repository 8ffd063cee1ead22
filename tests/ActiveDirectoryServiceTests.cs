/*
 * xUnit tests of ActiveDirectoryService against the sample directory. They cover forest discovery
 * and the dynamic blacklist, typed results, domain-limited search, SID lookup, OU selection,
 * attribute reading, membership levels and failure logging. Each test runs on a fresh instance:
 * the constructor sets the static search timeout, and Dispose restores the static debug flag and
 * logger. Names are sorted so comparisons don't depend on result order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.DirectoryServices;
using Obrotro.DirectoryServices.ActiveDirectory;
using Xunit;

// The tests change the library's static settings, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs of the library on the sample directory, stubs/directory.ldif.</summary>
public class ActiveDirectoryServiceTests : IDisposable
{
    private const string Alice = "CN=Alice,OU=Sales,DC=corp,DC=example";
    /// <summary>
    /// Read when the class is first used, before any test swaps the logger, so Dispose can restore
    /// it.
    /// </summary>
    private static readonly Dravenor.Utilities.Common.ILogger DefaultLogger = ActiveDirectoryService.ADlogger;

    public ActiveDirectoryServiceTests()
    {
        ActiveDirectoryService.ADSearchTimeout = 30000;
    }

    public void Dispose()
    {
        ActiveDirectoryService.ADdebug = false;
        ActiveDirectoryService.ADlogger = DefaultLogger;
    }

    private static ActiveDirectoryObject[] Find(ActiveDirectoryService service, string filter, string domain = null)
    {
        var request = domain == null ? new ActiveDirectorySearchRequest(filter) : new ActiveDirectorySearchRequest(filter, domain);
        return service.Find(request).ToArray();
    }

    private static ActiveDirectoryObject FindOne(string name)
    {
        // Single throws unless exactly one object across all forests has the name, so the sample
        // names must be unique.
        return Find(new ActiveDirectoryService(), $"(name={name})").Single();
    }

    private static string[] Names(IEnumerable<ActiveDirectoryObject> objects)
    {
        return objects.Select(o => o.Name).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void DiscoversEveryReachableForestAndBlacklistsTheOthers()
    {
        var blacklist = ActiveDirectoryDynamicBlacklist.GetInstance();
        // The asserts require that discovery takes the reachable partner.example off the list
        // again and searches it, while the unreachable gone.example is put on.
        blacklist.AddToDynamicBlacklist("partner.example");

        var service = new ActiveDirectoryService();

        Assert.Equal(new[] { "Alice", "Bob", "Carol", "Dave", "WS01" }, Names(Find(service, "(objectClass=user)")));
        Assert.True(blacklist.IsInDynamicBlacklist("gone.example"));
        Assert.False(blacklist.IsInDynamicBlacklist("partner.example"));
    }

    [Fact]
    public void SkipsConfiguredForestsInAnyCaseAndThoseOnTheDynamicBlacklist()
    {
        // Run once first so that gone.example is already on the dynamic blacklist before the
        // recording logger is installed. The last assert then checks that a blacklisted forest is
        // not tried again, which would have logged a warning.
        new ActiveDirectoryService();
        var logger = new RecordingLogger();
        ActiveDirectoryService.ADlogger = logger;
        ActiveDirectoryService.ADdebug = true;

        // The skip list is given in other letter case; losing Dave shows the comparison ignores
        // case.
        var service = new ActiveDirectoryService(new List<string> { "PARTNER.Example" });

        Assert.Equal(new[] { "Alice", "Bob", "Carol", "WS01" }, Names(Find(service, "(objectClass=user)")));
        Assert.DoesNotContain(logger.Warnings, w => w.Contains("gone.example"));
    }

    [Fact]
    public void FindsTypedObjectsInEveryForest()
    {
        var found = Find(new ActiveDirectoryService(), "(|(objectClass=user)(objectClass=group)(objectClass=organizationalUnit))")
            .ToDictionary(o => o.Name);

        Assert.IsType<ActiveDirectoryUser>(found["Dave"]);
        Assert.IsType<ActiveDirectoryComputer>(found["WS01"]);
        Assert.IsType<ActiveDirectoryGroup>(found["Staff"]);
        Assert.IsType<ActiveDirectoryOu>(found["Europe"]);
    }

    [Fact]
    public void FindsInOneDomainAloneNotItsChildDomain()
    {
        var service = new ActiveDirectoryService();

        Assert.Equal(new[] { "Alice", "Bob", "WS01" }, Names(Find(service, "(objectClass=user)", "corp.example")));
        Assert.Equal(new[] { "Carol" }, Names(Find(service, "(objectClass=user)", "emea.corp.example")));
        Assert.Equal(Alice, Find(service, "(name=Alice)", "corp.example").Single().Id);
        // A filter of only whitespace is refused at construction with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new ActiveDirectorySearchRequest(" "));
    }

    [Fact]
    public void FindsTheDistinguishedNameOfASid()
    {
        var service = new ActiveDirectoryService();

        Assert.Equal(Alice, service.GetDomainDistinguishedNameBySid("S-1-5-21-1000-2000-3000-1104"));
        Assert.Null(service.GetDomainDistinguishedNameBySid("S-1-5-21-1000-2000-3000-9999"));
    }

    [Fact]
    public void SelectsTheOuWhoseCnIsThePath()
    {
        var service = new ActiveDirectoryService();
        service.SelectOu("Europe");
        // Before FoundOUs is filled there is nothing to choose from, so SelectedOu stays null.
        Assert.Null(service.SelectedOu);

        service.FoundOUs = Find(service, "(objectClass=organizationalUnit)").ToList();
        service.SelectOu("Europe");
        var europe = service.FoundOUs.Single(o => o.Name == "Europe");
        // The selection is a pair of the OU's Guid as a string and its name; an unmatched name
        // below clears it again.
        Assert.Equal(Tuple.Create(europe.Guid.ToString(), "Europe"), service.SelectedOu);

        service.SelectOu("Nowhere");
        Assert.Null(service.SelectedOu);
    }

    [Fact]
    public void ReadsWhatTheDirectoryHolds()
    {
        var alice = (ActiveDirectoryUser)FindOne("Alice");

        Assert.Equal(Alice, alice.Id);
        Assert.Equal("Alice", alice.Cn);
        Assert.Equal("Alice", alice.Name);
        Assert.Equal(new Guid(Convert.FromBase64String("JIoekk6P0K4uGpSSozBfGA==")), alice.Guid);
        Assert.Equal("S-1-5-21-1000-2000-3000-1104", alice.Sid.Value);
    }

    [Fact]
    public void TestsMembershipAtEachLevel()
    {
        var bob = FindOne("Bob");
        var staff = FindOne("Staff");
        var sales = FindOne("Sales");

        Assert.True(FindOne("Alice").IsMemberOf(staff, DirectoryServiceLevel.Cheapest));
        // For groups, Cheapest counts direct membership only. Bob is not a direct member of Staff
        // (see the member list below) and is found only at Expensive.
        Assert.False(bob.IsMemberOf(staff, DirectoryServiceLevel.Cheapest));
        Assert.True(bob.IsMemberOf(staff, DirectoryServiceLevel.Expensive));
        // For OUs, Local takes only objects directly under the OU, as WS01 is. Cheapest also takes
        // Bob, who is not directly under Sales.
        Assert.True(FindOne("WS01").IsMemberOf(sales, DirectoryServiceLevel.Local));
        Assert.False(bob.IsMemberOf(sales, DirectoryServiceLevel.Local));
        Assert.True(bob.IsMemberOf(sales, DirectoryServiceLevel.Cheapest));
        Assert.False(staff.IsMemberOf(bob, DirectoryServiceLevel.Expensive));
        Assert.False(sales.IsMemberOf(staff, DirectoryServiceLevel.Cheapest));
    }

    [Fact]
    public void ListsTheMembersOfGroupsAndOus()
    {
        // Only direct members are listed: Bob, a member of Staff at Expensive level, is absent. An
        // OU lists its immediate children, OUs and groups included.
        Assert.Equal(new[] { "Alice", "Managers", "WS01" }, Names(FindOne("Staff").GetMembers()));
        Assert.Equal(new[] { "Alice", "Europe", "Managers", "Staff", "WS01" }, Names(FindOne("Sales").GetMembers()));
        Assert.Empty(FindOne("WS01").GetMembers());
    }

    [Fact]
    public void FindsAnObjectByTheOctetTextOfItsGuid()
    {
        var service = new ActiveDirectoryService();
        var guid = FindOne("Alice").Guid;

        Assert.Equal(Alice, Find(service, $"(objectGUID={guid.ToOctet()})").Single().Id);
    }

    [Fact]
    public void ReportsAFailedSearchWhenDebuggingAndNeedsALogger()
    {
        var service = new ActiveDirectoryService();
        var logger = new RecordingLogger();
        ActiveDirectoryService.ADlogger = logger;

        // The unclosed filter fails. Find gives an empty result instead of throwing, and logs
        // nothing while ADdebug is off.
        Assert.Empty(Find(service, "(name=Alice"));
        Assert.Empty(logger.Warnings);

        ActiveDirectoryService.ADdebug = true;
        Assert.Empty(Find(service, "(name=Alice"));
        // With debugging on, the warning begins with the method as Type.Method and quotes the bad
        // filter.
        Assert.Contains(logger.Warnings, w => w.StartsWith("ActiveDirectoryService.") && w.Contains("(name=Alice"));

        ActiveDirectoryService.ADlogger = null;
        // Constructing a service needs a logger: with ADlogger null it throws
        // NullReferenceException, and Dispose puts the default back afterwards.
        Assert.Throws<NullReferenceException>(() => new ActiveDirectoryService());
    }
}
