/*
 * Sets up the headless test application and the Launcher fixture that the tests build. Launcher
 * creates a temporary folder and starts the in-memory backend from a data file. It registers the
 * app's services with an HttpClient whose handler first consults Intercept and otherwise calls the
 * backend's test server. Services and a global flag are set process-wide, so test parallelization
 * is turned off for the assembly. Dispose closes the client, stops the backend and deletes the
 * folder.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Gml.Launcher;
using Gml.Launcher.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using StandIn.Backend;

[assembly: AvaloniaTestApplication(typeof(Gml.Launcher.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gml.Launcher.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .UseReactiveUI();
}

/// <summary>
/// The launcher joined as the app joins it, on a fresh data folder, with its HTTP services answered in memory by
/// the stand-in backend (stubs/Backend) on its own data file.
/// </summary>
public sealed class Launcher : IDisposable
{
    public Launcher(string? dataFile = null)
    {
        Folder = Directory.CreateTempSubdirectory("launcher-test-").FullName;
        // Without an argument, the data file is located from the repository root, so tests find it
        // from any build output folder.
        var data = dataFile ?? Path.Combine(RepositoryRoot, "stubs", "Backend", "data", "data.json");
        Backend = StandInServer.Build(new StandInOptions(data, Path.Combine(Folder, "state"), 0),
            builder => builder.WebHost.UseTestServer());
        Backend.StartAsync().GetAwaiter().GetResult();
        Client = new HttpClient(new Interceptor(this, Backend.GetTestServer().CreateHandler()));
        App.RegisterServices(Client, Folder);
        // Reset on each construction, so a value left by an earlier test does not carry over.
        GlobalVariables.BackendInactive = false;
    }

    public static string RepositoryRoot { get; } = FindRoot(AppContext.BaseDirectory);
    public string Folder { get; }
    public WebApplication Backend { get; }
    public HttpClient Client { get; }

    /// <summary>A reply given in place of the stand-in's, or null to let the request through.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage?>? Intercept { get; set; }

    public static async Task UntilAsync(Func<bool> condition)
    {
        // Checks up to 1000 times 10 ms apart, about ten seconds, then asserts, so a condition
        // that never holds fails the test.
        for (var i = 0; i < 1000 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    public void Dispose()
    {
        Client.Dispose();
        Backend.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Folder, true);
    }

    private sealed class Interceptor(Launcher launcher, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            launcher.Intercept?.Invoke(request) is { } reply ? Task.FromResult(reply) : base.SendAsync(request, token);
    }

    /// <summary>
    /// Walks up parent folders from the test binaries until one holds the solution file.
    /// </summary>
    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "Gml.Launcher.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);
}
