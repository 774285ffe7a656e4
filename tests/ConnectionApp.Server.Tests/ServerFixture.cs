using System.Net.Http.Json;
using System.Text.Json;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Mvc.Testing;

// PhysicalElementGroups keeps its counters in a static field: no two tests may group at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectionApp.Server.Tests;

/// <summary>
/// The server as Program.Main builds it, on the database that appsettings.json names.
/// </summary>
public class ServerFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; } = new();

    /// <summary>
    /// The API's JSON: snake_case names, as Program.cs sets them.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public HttpClient CreateClient() => Factory.CreateClient();

    public static string NewName() => "u" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Creates a project of that software and posts the files of Data/{software} to its import, in the order of their names.
    /// </summary>
    public async Task<(string ProjectId, HttpResponseMessage Response)> ImportAsync(string software, int skipFiles = 0, params (int Min, int Max)[] ranges)
    {
        var client = CreateClient();
        var created = await client.PostAsJsonAsync("/api/projects", new ProjectInfo { Name = "Frame", Client = "ACME", Software = software }, Json);
        var project = (await created.Content.ReadFromJsonAsync<ProjectInfo>(Json))!;

        using var form = new MultipartFormDataContent();
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data", software)).Order().Skip(skipFiles))
        {
            form.Add(new ByteArrayContent(File.ReadAllBytes(file)), "files", Path.GetFileName(file));
        }

        for (int i = 0; i < ranges.Length; i++)
        {
            form.Add(new StringContent(ranges[i].Min.ToString()), $"load_case_ranges[{i}].min");
            form.Add(new StringContent(ranges[i].Max.ToString()), $"load_case_ranges[{i}].max");
        }

        return (project.Id, await client.PostAsync($"/api/projects/{project.Id}/import", form));
    }

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
