using System.Text.Json;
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

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
