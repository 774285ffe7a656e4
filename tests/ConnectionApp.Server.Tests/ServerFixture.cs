using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ConnectionApp.Server.Tests;

/// <summary>
/// The server as Program.Main builds it, on the database that appsettings.json names.
/// </summary>
public class ServerFixture : IDisposable
{
    /// <summary>
    /// One factory per fixture, and one fixture per collection, so the server is built once for all
    /// tests in it.
    /// </summary>
    public WebApplicationFactory<Program> Factory { get; } = new();

    /// <summary>
    /// The API's JSON: snake_case names, as Program.cs sets them.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Only the "accessToken=value" part of the Set-Cookie header, without its attributes.
    /// </summary>
    private readonly string accessToken;

    /// <summary>
    /// Registers and logs in the user that the signed-in clients are.
    /// </summary>
    public ServerFixture()
    {
        // Not signed in, since the token does not exist until the login below.
        var client = CreateClient(signedIn: false);
        // A fresh name each time, so registration never collides with a user already in the
        // database.
        var username = NewName();
        // .Result blocks because a constructor cannot await; a failed registration fails the whole
        // fixture.
        client.PostAsJsonAsync("/api/account/register", new { username, email = $"{username}@example.com", password = "Secret1!", confirm_password = "Secret1!" }).Result.EnsureSuccessStatusCode();
        var login = client.PostAsJsonAsync("/api/account/login", new { username, password = "Secret1!" }).Result;
        accessToken = login.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("accessToken=")).Split(';')[0];
    }

    /// <summary>
    /// A client on https, where the access token's secure cookie is sent.
    /// </summary>
    public HttpClient CreateClient(bool signedIn = true)
    {
        // The https base address is what lets the secure access-token cookie be sent.
        var client = Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        if (signedIn)
        {
            client.DefaultRequestHeaders.Add("Cookie", accessToken);
        }
        return client;
    }

    /// <summary>
    /// "u" plus the first 12 hex digits of a GUID, 13 characters, such as "u3f2a9c0b1d4e".
    /// </summary>
    public static string NewName() => "u" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Creates a project of that software and posts the files of Data/{software} to its import, in the order of their names.
    /// </summary>
    public Task<(string ProjectId, HttpResponseMessage Response)> ImportAsync(string software, int skipFiles = 0, params (int Min, int Max)[] ranges) =>
        ImportAsync(software, [], skipFiles, ranges);

    /// <summary>
    /// The same, with the text of the files named here in place of theirs.
    /// </summary>
    public async Task<(string ProjectId, HttpResponseMessage Response)> ImportAsync(string software, Dictionary<string, string> replaced, int skipFiles = 0, params (int Min, int Max)[] ranges)
    {
        var client = CreateClient();
        var created = await client.PostAsJsonAsync("/api/projects", new ProjectInfo { Name = "Frame", Client = "ACME", Software = software }, Json);
        var project = (await created.Content.ReadFromJsonAsync<ProjectInfo>(Json))!;

        using var form = new MultipartFormDataContent();
        // Files are sorted by name before skipping, so skipFiles 1 always drops the file that
        // sorts first.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data", software)).Order().Skip(skipFiles))
        {
            // Replacements are matched by file name only; a name with no file in the folder is
            // never sent.
            var content = replaced.TryGetValue(Path.GetFileName(file), out var text) ? Encoding.UTF8.GetBytes(text) : File.ReadAllBytes(file);
            form.Add(new ByteArrayContent(content), "files", Path.GetFileName(file));
        }

        for (int i = 0; i < ranges.Length; i++)
        {
            // Indexed field names let the server bind the pairs as a list of ranges.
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
