/*
 * Tests the grouping rules of PhysicalElementGroups.Calculate and Utils.SortGroups in memory, plus
 * one argument check in DataService. Calculate takes the groups that already exist, a list it
 * fills with the groups it creates, and the elements, and it sets each element's GroupId. The
 * tests then map each element back to its group's name.
 */
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using Microsoft.Extensions.Configuration;

namespace ConnectionApp.Server.Tests;

public class GroupRulesTests
{
    /// <summary>
    /// Only the name, profile and end data vary between elements, and every element gets ProjectId
    /// "p". Unset conditions and main members stay empty strings.
    /// </summary>
    private static PhysicalElementInfo Element(string name, string profile = "I20", string start = "", string end = "", string startMain = "", string endMain = "") =>
        new() { ProjectId = "p", NamePhysical = name, Profile = profile, StartCondition = start, EndCondition = end, StartMainName = startMain, EndMainName = endMain };

    /// <summary>
    /// Single throws unless exactly one new group has the element's GroupId. This also fails the
    /// test when an element is left without a group or two groups share an id.
    /// </summary>
    private static List<string> GroupNames(List<PhysicalElementInfo> elements, List<PhysicalElementGroupInfo> groups) =>
        elements.Select(e => groups.Single(g => g.GroupId == e.GroupId).GroupName).ToList();

    [Fact]
    public void BeamsAreGroupedByConditionAndMainMember()
    {
        var elements = new List<PhysicalElementInfo>
        {
            Element("Beam", start: "P", end: "P", startMain: "Beam", endMain: "Beam"),
            Element("Beam", start: "P", end: "P", startMain: "Column", endMain: "Column"),
            Element("Beam", start: "R", end: "R", startMain: "Beam", endMain: "Beam"),
            Element("Beam", start: "R", end: "R", startMain: "Column", endMain: "Column"),
            Element("Beam", start: "P", end: "R", startMain: "Beam", endMain: "Beam"),
            Element("Beam", start: "R", end: "P", startMain: "Column", endMain: "Column"),
            Element("Beam", start: "P", end: "P", startMain: "Beam", endMain: "Column"),
            Element("Beam", start: "R", end: "R", startMain: "Column", endMain: "Beam"),
            Element("Beam", start: "P", end: "R", startMain: "Beam", endMain: "Column"),
            Element("Column"),
            Element("H-Brace"),
            Element("V-Brace"),
        };
        var newGroups = new List<PhysicalElementGroupInfo>();

        PhysicalElementGroups.Calculate([], newGroups, elements);

        // By these expectations, P at both ends gives P, R at both ends gives R, and mixed P/R or
        // R/P gives M. The lower-case letter is b when both main members are beams, c when both
        // are columns, and m when they differ.
        Assert.Equal(["Pb-1", "Pc-1", "Rb-1", "Rc-1", "Mb-1", "Mc-1", "Pm-1", "Rm-1", "Mm-1", "C-1", "Hb-1", "Vb-1"], GroupNames(elements, newGroups));
    }

    [Fact]
    public void EachProfileHasItsNumberWithinAGroup()
    {
        // The two I20 columns should share a number and the I30 column should get the next one.
        var elements = new List<PhysicalElementInfo> { Element("Column", "I20"), Element("Column", "I30"), Element("Column", "I20") };
        var newGroups = new List<PhysicalElementGroupInfo>();

        PhysicalElementGroups.Calculate([], newGroups, elements);

        Assert.Equal(["C-1", "C-2", "C-1"], GroupNames(elements, newGroups));
        // The repeated profile adds no third group.
        Assert.Equal(2, newGroups.Count);
    }

    [Fact]
    public void RecalculatingKeepsTheNumbersAlreadyUsed()
    {
        // Existing groups already hold C-1 and C-2, so the new profile must skip those numbers.
        var existing = new List<PhysicalElementGroupInfo> { new() { GroupName = "C-1" }, new() { GroupName = "C-2" } };
        var elements = new List<PhysicalElementInfo> { Element("Column", "I40") };
        var newGroups = new List<PhysicalElementGroupInfo>();

        PhysicalElementGroups.Calculate(existing, newGroups, elements, true);

        // Calculated with the last argument true, the I40 column takes 3, the first number not yet
        // used.
        Assert.Equal("C-3", newGroups.Single().GroupName);
        Assert.Equal(newGroups[0].GroupId, elements[0].GroupId);
    }

    [Fact]
    public async Task GroupingsAtTheSameTimeKeepTheirOwnNumbers()
    {
        var numbers = Enumerable.Range(1, 1000).ToList();
        // The barrier makes all four runs enter Calculate together. LongRunning gives each run its
        // own thread, so the four blocked waits cannot hold up one another.
        using var start = new Barrier(4);

        var runs = await Task.WhenAll(Enumerable.Range(0, 4).Select(run => Task.Factory.StartNew(() =>
        {
            // Each run has 1000 profiles of its own, so it should number them 1 to 1000 in order
            // whatever the other runs do at the same time.
            var elements = numbers.Select(i => Element("Column", $"I{run}-{i}")).ToList();
            var newGroups = new List<PhysicalElementGroupInfo>();
            start.SignalAndWait();
            PhysicalElementGroups.Calculate([], newGroups, elements);
            return GroupNames(elements, newGroups);
        }, TaskCreationOptions.LongRunning)));

        Assert.All(runs, names => Assert.Equal(numbers.Select(i => $"C-{i}"), names));
    }

    [Fact]
    public void GroupsAreSortedByNameThenNumber()
    {
        var groups = new[] { "Rb-2", "Mm", "Pb-10", "C-1", "Pb-2" }.Select(n => new PhysicalElementGroupInfo { GroupName = n }).ToList();

        // Numbers compare as numbers, so Pb-2 comes before Pb-10. Mm has no number and comes after
        // Rb-2.
        Assert.Equal(["C-1", "Pb-2", "Pb-10", "Rb-2", "Mm"], Utils.SortGroups(groups).Select(g => g.GroupName));
    }

    [Fact]
    public async Task DeletingByColumnRefusesANameThatIsNotAWord()
    {
        // The configuration is empty, so the name has to be refused by the check itself.
        var dataService = new DataService(new ConfigurationBuilder().Build());

        await Assert.ThrowsAsync<ArgumentException>(() => dataService.DeleteByColumnValueAsync<GeometryInfo>("project_id = 1 OR 1", "x"));
    }
}
