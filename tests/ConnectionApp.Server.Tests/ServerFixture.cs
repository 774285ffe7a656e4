using Microsoft.AspNetCore.Mvc.Testing;

namespace ConnectionApp.Server.Tests;

/// <summary>
/// The server as Program.Main builds it, on the database that appsettings.json names.
/// </summary>
public class ServerFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; } = new();

    public HttpClient CreateClient() => Factory.CreateClient();

    public static string NewName() => "u" + Guid.NewGuid().ToString("N")[..12];

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
