/*
 * Runs imports and reads through the HTTP API of the server that ServerFixture shares across the
 * "Server" collection. Each import creates its own project, so the tests do not see each other's
 * data. Helpers deserialize with the fixture's snake_case options. Physical elements are read as
 * raw JSON and picked by their physical_element number.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ConnectionApp.Server.Models.ActionResults;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Tests;

[Collection("Server")]
public class ImportTests(ServerFixture server)
{
    /// <summary>
    /// The fixture signs this client in through the access token cookie.
    /// </summary>
    private readonly HttpClient client = server.CreateClient();

    private async Task<T> Get<T>(string url) => (await client.GetFromJsonAsync<T>(url, ServerFixture.Json))!;

    private async Task<List<MemberForceInfo>> Forces(string projectId) =>
        (await Get<MemberForcesActionResult>($"/api/member-forces/project/{projectId}?size=1000")).Value.ToList();

    private async Task<JsonNode> Physical(string projectId, int number) =>
        (await Get<JsonArray>($"/api/physical-elements/project/{projectId}")).Single(e => (int)e!["physical_element"]! == number)!;

    [Fact]
    public async Task LiraImportStoresTheFrameWithItsConditionsAndForces()
    {
        // This imports the unchanged Lira files from the Data folder.
        var (projectId, response) = await server.ImportAsync("lira");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(5, (await Get<GeometryInfo[]>($"/api/geometries/project/{projectId}")).Length);
        var analyticals = await Get<AnalyticalElementInfo[]>($"/api/analyticalelements/project/{projectId}");
        Assert.Equal(4, analyticals.Length);
        // The release of item 3 stores "0" under Uy.
        Assert.Equal("0", analyticals.Single(a => a.Item == 3).Release["Uy"]);
        var beam = await Physical(projectId, 3);
        Assert.Equal("Beam", (string?)beam["name_physical"]);
        // Start P and end R give M. The main member here is a column, which gives c.
        Assert.Equal(["P", "R", "Mc-1"], new[] { "start_condition", "end_condition", "group_name" }.Select(k => (string?)beam[k]));
        var start = (await Forces(projectId)).Single(f => f.Analytical == 3 && f.LoadCase == "1" && f.StartEnd == "S");
        // The start of analytical 3 in load case 1 is at node 2, with Fy -6 and My -4.
        Assert.Equal((-6f, 2, -4f), (start.Fy, start.Node, start.My));
        // The project is still readable after the import.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/projects/{projectId}")).StatusCode);
    }

    [Fact]
    public async Task LiraImportFindsTheMainBeamAtTheRealEndsOfEachChain()
    {
        // Beam 2 goes on from beam 1 the other way round; beam 3 meets them at a right angle, its second element drawn backwards.
        var (projectId, response) = await server.ImportAsync("lira", new Dictionary<string, string>
        {
            ["1-elements.csv"] = "Element;Type;Stiffness;Node;Angel\n1;10;1;1,2;0\n2;10;1;3,2;0\n3;10;1;4,5;0\n4;10;1;2,5;0\n",
            ["3-block-groups.csv"] = "Physical_element;Items\n1;1\n2;2\n3;3_4\n",
            ["5-nodes.csv"] = "Node;Coord/X;Coord/Y;Coord/Z;Conn/X;Conn/Y;Conn/Z;Conn/UX;Conn/UY;Conn/UZ;Conn/W\n"
                + string.Concat(new[] { "1;0;0", "2;3;0", "3;6;0", "4;3;3", "5;3;1,5" }.Select(n => n + ";3;-;-;-;-;-;-;-\n")),
        });

        // Nodes 1 to 5 lie at (0,0), (3,0), (6,0), (3,3) and (3,1.5), written with a decimal
        // comma. Element 2 runs 3→2, and element 4 runs 2→5, against the 4→5 of element 3. Chain 3
        // therefore really runs 4→5→2 and ends at node 2.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Beam 1 ends at node 2, where chain 3 meets it, so its end main member is 3.
        Assert.Equal(3, (int)(await Physical(projectId, 1))["end_main_physical"]!);
        // Chain 3's real end is node 2, on beam 1, although element 4 lists node 2 first.
        Assert.Equal(1, (int)(await Physical(projectId, 3))["end_main_physical"]!);
    }

    [Fact]
    public async Task StaadImportSwapsTheAxesAndKeepsTheLoadCasesAsked()
    {
        // The single range 1 to 2 should leave only load cases 1 and 2 in the stored forces.
        var (projectId, response) = await server.ImportAsync("staad", 0, (1, 2));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var forces = await Forces(projectId);
        Assert.Equal(["1", "2"], forces.Select(f => f.LoadCase).Distinct().Order());
        var start = forces.Single(f => f.Analytical == 3 && f.LoadCase == "1" && f.StartEnd == "S");
        // These are the stored N, Fy, Fz and Mz of analytical 3's start in load case 1.
        Assert.Equal((-5f, 2f, -10f, -3f), (start.N, start.Fy, start.Fz, start.Mz));
        Assert.Equal("Pc-1", (string?)(await Physical(projectId, 3))["group_name"]);

        // Without ranges, case 101 is also stored.
        var (allCases, _) = await server.ImportAsync("staad");
        Assert.Contains(await Forces(allCases), f => f.LoadCase == "101");
    }

    [Fact]
    public async Task Sap2000ImportStoresPhysicalElementsGroupsAndEndForces()
    {
        var (projectId, response) = await server.ImportAsync("sap2000");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(3, (await Get<AnalyticalElementInfo[]>($"/api/analyticalelements/project/{projectId}")).Length);
        // Only the groups C-1 and Pc-1 are created.
        Assert.Equal(["C-1", "Pc-1"], (await Get<PhysicalElementGroupInfo[]>($"/api/physical-elements/groups/project/{projectId}")).Select(g => g.GroupName));
        var beam = await Physical(projectId, 3);
        // The beam's start condition is stored empty and its end as P.
        Assert.Equal(["Beam", "", "P"], new[] { "name_physical", "start_condition", "end_condition" }.Select(k => (string?)beam[k]));
        var forces = await Forces(projectId);
        Assert.Equal(6, forces.Count);
        // Every force row is linked to a physical element.
        Assert.All(forces, f => Assert.False(string.IsNullOrEmpty(f.PhysicalId)));
        Assert.Equal(4, forces.Single(f => f.Analytical == 3 && f.StartEnd == "E").Node);
    }

    [Fact]
    public async Task ImportRefusesMissingFilesUnknownSoftwareAndUnknownProjects()
    {
        // Skipping the first file in name order leaves the set incomplete.
        var (_, missingFile) = await server.ImportAsync("sap2000", skipFiles: 1);
        // The project is created with software "tekla", which the import is expected to refuse.
        var tekla = await (await client.PostAsJsonAsync("/api/projects", new ProjectInfo { Software = "tekla" }, ServerFixture.Json)).Content.ReadFromJsonAsync<ProjectInfo>(ServerFixture.Json);
        var form = new MultipartFormDataContent { { new StringContent("x"), "files", "x.csv" } };
        var unknownSoftware = await client.PostAsync($"/api/projects/{tekla!.Id}/import", form);
        // The same one-file form is posted to a project id that does not exist.
        var unknownProject = await client.PostAsync("/api/projects/unknown/import", form);

        Assert.Equal(HttpStatusCode.BadRequest, missingFile.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, unknownSoftware.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknownProject.StatusCode);
    }

    [Fact]
    public async Task MemberForcesAreReadByPageElementGroupAndNode()
    {
        var (projectId, _) = await server.ImportAsync("lira");
        var beamId = (string)(await Physical(projectId, 3))["id"]!;

        var page = await Get<MemberForcesActionResult>($"/api/member-forces/project/{projectId}?page=1&size=5");
        var byPhysical = await Get<MemberForceInfo[]>($"/api/member-forces/physical/{beamId}");
        var byGroup = await Get<MemberForceInfo[]>($"/api/member-forces/project/{projectId}/group/C-1");
        var noIndex = await Get<MemberForceInfo[]>($"/api/member-forces/project/{projectId}/group/C-1/no-index");
        // Node 2 in load case 1 is the end of analytical 1 and the start of analytical 3.
        var byNode = await Get<MemberForceInfo[]>($"/api/member-forces/project/{projectId}/node/2/loadcase/1");
        // An empty list is posted to the Pb-9 change route. The later assertions show Pb-9 then
        // answers with no rows, while Zz-9 gives 404.
        await client.PostAsJsonAsync($"/api/physical-elements/groups/project/{projectId}/change/Pb-9", Array.Empty<int>());

        // With size 5, page 1 returns 5 of the 12 rows.
        Assert.Equal((1, 5, 12, 5), (page.Page, page.Size, page.TotalEntries, page.Value.Count()));
        // Physical 3 yields the start of analytical 3 and the end of analytical 4, the two ends of
        // its chain.
        Assert.Equal([(3, "S"), (4, "E")], byPhysical.Select(f => (f.Analytical, f.StartEnd)));
        Assert.All(byPhysical, f => Assert.Equal(1, f.IndexTotal));
        // Group C-1 holds physical elements 1 and 2.
        Assert.Equal([1, 2], byGroup.Select(f => f.Physical).Distinct().Order());
        Assert.Equal(4, noIndex.Length);
        Assert.Equal([(1, "E"), (3, "S")], byNode.Select(f => (f.Analytical, f.StartEnd)).Order());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/member-forces/project/{projectId}/group/Zz-9")).StatusCode);
        Assert.Empty(await Get<MemberForceInfo[]>($"/api/member-forces/project/{projectId}/group/Pb-9"));
        Assert.Empty(await Get<MemberForceInfo[]>($"/api/member-forces/project/{projectId}/group/Pb-9/no-index"));
    }
}
