/*
 * Exercises the REST endpoints for geometries, analytical elements and physical elements against
 * the shared server. Each test writes rows under its own project id, reads them back by id, by
 * project and as the full list, and then deletes them one by one and by project. The status codes
 * it expects are 201 for a create, 204 for an update or delete, 404 for an unknown id and 400 for
 * a body with no project id. The physical element test also checks how groups are joined, moved
 * and rebuilt.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Tests;

[Collection("Server")]
public class ElementsTests(ServerFixture server)
{
    /// <summary>
    /// A signed-in client, because the element endpoints refuse anonymous callers (see the 401 in
    /// the analytical element test).
    /// </summary>
    private readonly HttpClient client = server.CreateClient();
    /// <summary>
    /// xUnit makes a new instance of this class for each test, so each test gets its own project id
    /// and filters out rows that other tests leave on the shared server.
    /// </summary>
    private readonly string projectId = ServerFixture.NewName();

    /// <summary>
    /// Deserializes with the fixture's JSON options, and the ! assumes the endpoint never returns a
    /// null body.
    /// </summary>
    private async Task<T> Get<T>(string url) => (await client.GetFromJsonAsync<T>(url, ServerFixture.Json))!;

    /// <summary>
    /// Serializes with the body's runtime type, so anonymous objects and arrays keep all their
    /// properties. The fixture's options give the snake_case names, such as physical_element, that
    /// the API uses.
    /// </summary>
    private Task<HttpResponseMessage> Send(HttpMethod method, string url, object body) =>
        client.SendAsync(new HttpRequestMessage(method, url) { Content = JsonContent.Create(body, body.GetType(), options: ServerFixture.Json) });

    [Fact]
    public async Task GeometriesAreCreatedReadUpdatedAndDeleted()
    {
        const string url = "/api/geometries";
        var geometry = new GeometryInfo { ProjectId = projectId, Node = 1, X = 1.5f };

        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url, geometry)).StatusCode);
        // The batch endpoint takes an array and also answers 201. It adds nodes 2 and 3 next to
        // node 1.
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url + "/batch",
            new[] { new GeometryInfo { ProjectId = projectId, Node = 2 }, new GeometryInfo { ProjectId = projectId, Node = 3 } })).StatusCode);
        // Only Y changes on the local object, and the PUT sends the whole entity under the same
        // Id.
        geometry.Y = 2.25f;
        Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Put, url, geometry)).StatusCode);

        Assert.Equal(2.25f, (await Get<GeometryInfo>($"{url}/{geometry.Id}")).Y);
        // Order() is used because the endpoint does not promise an order. All three nodes are
        // expected, the batch ones included.
        Assert.Equal([1, 2, 3], (await Get<GeometryInfo[]>($"{url}/project/{projectId}")).Select(g => g.Node).Order());
        // A body with no project id gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, url, new { node = 4 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{url}/unknown")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/{geometry.Id}")).StatusCode);
        // A second delete of the same id gets 404, not 204.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{url}/{geometry.Id}")).StatusCode);
        // The full list covers every project, so it is filtered: 3 geometries created minus 1
        // deleted leaves 2.
        Assert.Equal(2, (await Get<GeometryInfo[]>(url)).Count(g => g.ProjectId == projectId));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/project/{projectId}")).StatusCode);
        Assert.Empty(await Get<GeometryInfo[]>($"{url}/project/{projectId}"));
    }

    [Fact]
    public async Task AnalyticalElementsKeepTheirReleases()
    {
        const string url = "/api/analyticalelements";
        // The collection initializer adds START_Mz to the dictionary that Release already holds;
        // it does not assign a new one.
        var element = new AnalyticalElementInfo { ProjectId = projectId, Item = 1, NodeStart = 1, NodeEnd = 2, Release = { ["START_Mz"] = "1" } };

        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url, element)).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url + "/batch", new[] { new AnalyticalElementInfo { ProjectId = projectId, Item = 2 } })).StatusCode);
        // An unsigned DELETE carrying an Origin header gets 401, and the response still carries
        // Access-Control-Allow-Origin for that origin, so a browser page on it can read the
        // refusal.
        var anonymous = await server.CreateClient(signedIn: false).SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"{url}/project/{projectId}") { Headers = { { "Origin", "http://localhost:5173" } } });
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("http://localhost:5173", anonymous.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("1", (await Get<AnalyticalElementInfo>($"{url}/{element.Id}")).Release["START_Mz"]);
        // Release is replaced as a whole. After the PUT only END_Mz is stored, so an update
        // overwrites the dictionary and does not merge it.
        element.Release = new() { ["END_Mz"] = "-1" };
        Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Put, url, element)).StatusCode);

        var stored = await Get<AnalyticalElementInfo[]>($"{url}/project/{projectId}");
        Assert.Equal(["END_Mz"], stored.Single(e => e.Item == 1).Release.Keys);
        Assert.Contains(await Get<AnalyticalElementInfo[]>(url), e => e.Id == element.Id);
        // A new element has an Id the server has never stored, so a PUT of it gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Put, url, new AnalyticalElementInfo { ProjectId = projectId })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/{element.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{url}/{element.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/project/{projectId}")).StatusCode);
        Assert.Empty(await Get<AnalyticalElementInfo[]>($"{url}/project/{projectId}"));
    }

    [Fact]
    public async Task PhysicalElementsAreJoinedWithTheirGroupsAndRegrouped()
    {
        const string url = "/api/physical-elements";
        // GroupId "none" matches no group, which is why group_name is null in the joined listing
        // below. AllAnalyticals is a list that has to survive the round trip as [1, 2].
        var beam = new PhysicalElementInfo { ProjectId = projectId, GroupId = "none", PhysicalElement = 1, NamePhysical = "Beam", Profile = "I20", AllAnalyticals = [1, 2] };
        var column = new PhysicalElementInfo { ProjectId = projectId, GroupId = "none", PhysicalElement = 2, NamePhysical = "Column", Profile = "I30" };

        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url, beam)).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await Send(HttpMethod.Post, url + "/batch", new[] { column })).StatusCode);
        // A body with no project id gets 400 here too.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, url, new { physical_element = 3 })).StatusCode);
        Assert.Equal([1, 2], (await Get<PhysicalElementInfo>($"{url}/{beam.Id}")).AllAnalyticals);

        // Read as a JsonArray because the project listing adds group_name, which
        // PhysicalElementInfo does not have.
        var joined = await Get<JsonArray>($"{url}/project/{projectId}");
        Assert.All(joined, e => Assert.Null(e!["group_name"]));

        // The route names the target group, and the body lists physical element numbers. Element 1
        // then shows group_name Rb-2.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"{url}/groups/project/{projectId}/change/Rb-2", new[] { 1 })).StatusCode);
        joined = await Get<JsonArray>($"{url}/project/{projectId}");
        Assert.Equal("Rb-2", joined.Single(e => (int)e!["physical_element"]! == 1)!["group_name"]!.GetValue<string>());

        beam.StartCondition = beam.EndCondition = "P";
        beam.StartMainName = beam.EndMainName = "Column";
        // The route is spelled update-properites. After both elements are updated with these start
        // and end values, the group list must come back in exactly this order, and Rb-2 is still
        // listed even though the beam has left it.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, $"{url}/update-properites", new[] { beam, column })).StatusCode);
        var groups = await Get<PhysicalElementGroupInfo[]>($"{url}/groups/project/{projectId}");
        Assert.Equal(["C-1", "Pc-1", "Rb-2"], groups.Select(g => g.GroupName));
        // groups[1] is Pc-1, so the beam's GroupId must now point to Pc-1.
        Assert.Equal(groups[1].GroupId, (await Get<PhysicalElementInfo>($"{url}/{beam.Id}")).GroupId);
        Assert.Equal("Pc-1", (await Get<PhysicalElementGroupInfo[]>($"{url}/groups/physical/{beam.Id}")).Single().GroupName);

        beam.Profile = "I40";
        Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Put, url, beam)).StatusCode);
        Assert.Equal("I40", (await Get<PhysicalElementInfo>($"{url}/{beam.Id}")).Profile);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/{beam.Id}")).StatusCode);
        // A second delete of the same id gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{url}/{beam.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{url}/project/{projectId}")).StatusCode);
        Assert.Empty(await Get<JsonArray>($"{url}/project/{projectId}"));
    }
}
