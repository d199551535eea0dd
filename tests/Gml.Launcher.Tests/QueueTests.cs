/*
 * Tests the server queue while the single place on the Survival server is held by another account.
 * Play shows a queue overlay that rides out a temporary outage of the queue endpoint and starts
 * the game once the place frees up. Cancelling while queued hides the overlay and leaves the
 * queue. A last test feeds ServerQueueService crafted replies to check which statuses and JSON
 * shapes it accepts.
 */
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Pages;
using Splat;

namespace Gml.Launcher.Tests;

public class QueueTests
{
    private const string Server = "Выживание #1";

    /// <summary>Another player takes the one place of the Survival server.</summary>
    private static async Task<string> HoldThePlaceAsync(ServerQueueService queue)
    {
        // A 20 ms poll interval keeps the queued tests fast. The setting is static, so it applies
        // to every overview created afterwards.
        OverviewPageViewModel.QueuePollInterval = TimeSpan.FromMilliseconds(20);
        // Signing in as builder directly through the client manager gives a second token without
        // touching the UI.
        var (holder, _) = await Locator.Current.GetService<IGmlClientManager>()!.Authorize("builder", "build123", null);
        Assert.True((await queue.JoinAsync(holder!.AccessToken, Server)).Admitted);
        return holder.AccessToken;
    }

    [AvaloniaFact]
    public async Task QueuedLaunchShowsTheOverlayAndStartsTheGameWhenAdmitted()
    {
        using var launcher = new Launcher();
        var queue = new ServerQueueService(launcher.Client);
        var holder = await HoldThePlaceAsync(queue);
        var overview = await LaunchTests.SelectAsync(launcher, 0);
        var play = overview.PlayCommand.Execute().ToTask();
        try
        {
            await Launcher.UntilAsync(() => overview.IsQueueVisible);
            Assert.Equal(("#1", "Сервер: " + Server), (overview.QueuePositionText, overview.QueueServerText));

            // Every /queue request now fails with 503. The overlay must stay visible and show a
            // connection message, and that message clears once the intercept is removed.
            launcher.Intercept = request => request.RequestUri!.AbsolutePath.EndsWith("/queue")
                ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null;
            await Launcher.UntilAsync(() => overview.QueueConnectionText is not null);
            Assert.True(overview.IsQueueVisible);
            launcher.Intercept = null;
            await Launcher.UntilAsync(() => overview.QueueConnectionText is null);

            // Freeing the place lets the queued player in, and game arguments appearing under
            // Survival show that the launch happened.
            await queue.LeaveAsync(holder);
            await LaunchTests.GameArgumentsAsync(Path.Combine(LaunchTests.Games(launcher), "Survival"));
            Assert.False(overview.IsQueueVisible);
        }
        finally
        {
            // Cancel runs even when an assertion fails, so the play task completes and can be
            // awaited.
            await overview.CancelQueueCommand.Execute();
            await play;
        }

        // The holder is admitted again, which shows that the launched player no longer occupies
        // the place after cancel.
        Assert.True((await queue.JoinAsync(holder, Server)).Admitted);
    }

    [AvaloniaFact]
    public async Task CancelWhileQueuedLeavesTheQueue()
    {
        using var launcher = new Launcher();
        var queue = new ServerQueueService(launcher.Client);
        await HoldThePlaceAsync(queue);
        var overview = await LaunchTests.SelectAsync(launcher, 0);
        var play = overview.PlayCommand.Execute().ToTask();
        await Launcher.UntilAsync(() => overview.IsQueueVisible);
        await overview.CancelQueueCommand.Execute();
        await play;
        Assert.False(overview.IsQueueVisible || overview.IsProcessing);
        // After cancel, the player's token has no queue state, so the lookup fails with an HTTP
        // error.
        await Assert.ThrowsAsync<HttpRequestException>(() => queue.GetStateAsync(overview.User.AccessToken));
    }

    [Fact]
    public async Task QueueRepliesAreCheckedStrictly()
    {
        // The handler lambda captures status and body, so changing them changes the next reply
        // without building a new client.
        HttpStatusCode status = HttpStatusCode.OK;
        var body = "";
        var queue = new ServerQueueService(new HttpClient(new ServiceRuleTests.Handler(_ => new HttpResponseMessage(status)
            { Content = new StringContent(body) })));
        const string good = """{"state":"waiting","position":2,"lane":"priority","etaSeconds":120,"server":"S"}""";
        body = good;
        // State waiting gives Admitted false, while position 2, the priority lane, the 120-second
        // estimate and the server name carry over as given.
        Assert.Equal(new ServerQueueService.State(false, 2, "priority", 120, "S"), await queue.GetStateAsync("token"));
        // A blank token is refused with UnauthorizedAccessException rather than an HTTP error.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => queue.GetStateAsync(" "));
        // A 302 redirect counts as failure, not success.
        status = HttpStatusCode.Found;
        await Assert.ThrowsAsync<HttpRequestException>(() => queue.GetStateAsync("token"));
        status = HttpStatusCode.OK;
        // Each bad body breaks one rule: not an object, cut-off JSON, an unknown state, position
        // 0, a numeric lane, a string ETA, a missing server, or a 4096-character server name.
        // Every one must raise InvalidDataException.
        foreach (var bad in new[]
                 {
                     "[]", "{", good.Replace("waiting", "done"), good.Replace("\"position\":2", "\"position\":0"),
                     good.Replace("\"lane\":\"priority\"", "\"lane\":1"), good.Replace("120", "\"120\""),
                     good.Replace(",\"server\":\"S\"", ""), good.Replace("\"S\"", "\"" + new string('s', 4096) + "\"")
                 })
        {
            body = bad;
            await Assert.ThrowsAsync<InvalidDataException>(() => queue.GetStateAsync("token"));
        }
    }
}
