// The stand-in's endpoints. Paths are unique across the three host names, so routing is by path alone.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace StandIn.Backend;

public static class StandInServer
{
    private const int SecondsPerPlace = 60;

    public static WebApplication Build(StandInOptions options, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        configure?.Invoke(builder);
        var app = builder.Build();
        var state = new StandInState(options);

        app.MapGet("/api/v1/health", () => Results.Ok(new { status = "ok" }));

        // Backend: sign-in and session.
        app.MapPost("/api/v1/auth/signin", (SignIn request) =>
        {
            var user = state.FindUser(request.Login);
            if (user is null || user.Password != request.Password)
                return Results.Json(new { message = "Неверный логин или пароль" }, statusCode: 401);
            if (user.TwoFactor == "setup")
                return Results.Json(new { message = "Включите двухфакторную аутентификацию на сайте" }, statusCode: 403);
            if (user.TwoFactor == "code" && !state.UseCode(user, request.Code))
                return Results.Json(new { message = "Неверный код подтверждения" }, statusCode: 403);
            return Results.Ok(LauncherUser(state, user, state.IssueToken(user)));
        });
        app.MapGet("/api/v1/auth/session", (HttpRequest request) =>
            Authorized(state, request, user => Results.Ok(LauncherUser(state, user, Token(request)!))));

        // Backend: profiles, their files, images and news.
        app.MapGet("/api/v1/profiles", (HttpRequest request) => Authorized(state, request, _ =>
            Results.Ok(state.Data.Profiles.Select(profile => new
            {
                profile.Name, profile.DisplayName, profile.Description, profile.GameVersion, profile.LaunchVersion,
                profile.State, profile.CreateDate,
                IconBase64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(state.DataFolder, profile.Icon))),
                Background = $"{request.Scheme}://{request.Host}/api/v1/images/{Uri.EscapeDataString(Path.GetFileName(profile.Background))}",
                Servers = profile.Servers.Select(server => new { server.Name, server.Online })
            }))));
        app.MapGet("/api/v1/profiles/{name}/files", (HttpRequest request, string name) => Authorized(state, request, _ =>
            Profile(state, name) is { } profile
                ? Results.Ok(new
                {
                    profile.Launch,
                    Files = profile.Files.Select(file =>
                    {
                        var bytes = File.ReadAllBytes(Path.Combine(state.DataFolder, file.Source));
                        return new { file.Path, Hash = Convert.ToHexString(SHA256.HashData(bytes)), Size = bytes.Length };
                    })
                })
                : Results.NotFound()));
        app.MapGet("/api/v1/files/{name}/{**path}", async (HttpRequest request, string name, string path) =>
        {
            await Task.Delay(state.Data.FileDelayMilliseconds, request.HttpContext.RequestAborted);
            return Authorized(state, request, _ =>
                Profile(state, name)?.Files.FirstOrDefault(file => file.Path == path) is { } file
                    ? Results.File(Path.Combine(state.DataFolder, file.Source), "application/octet-stream")
                    : Results.NotFound());
        });
        app.MapGet("/api/v1/images/{file}", (string file) =>
        {
            var path = Path.Combine(state.DataFolder, "images", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });
        app.MapGet("/api/v1/news", () => Results.Ok(new { data = state.Data.News.Select(news => new { news.Title, news.Content, news.Date }) }));
        app.MapGet("/api/v1/textures/{name}", (HttpRequest request, string name) =>
            state.FindUser(name) is { } user && state.SkinPath(user) is not null
                ? Results.Ok(new { fullSkinUrl = SkinUrl(user) })
                : Results.NotFound());

        // Backend: media access and the server queue.
        app.MapGet("/api/v1/launcher/media", (HttpRequest request) => Authorized(state, request, user =>
            Results.Ok(new { enabled = user.Media?.Enabled ?? false, epoch = user.Media?.Epoch ?? 0 })));
        app.MapPost("/api/v1/launcher/queue", (HttpRequest request, QueueJoin join) => Authorized(state, request, user =>
        {
            var server = state.Data.Profiles.SelectMany(profile => profile.Servers).FirstOrDefault(s => s.Name == join.Server);
            if (server is null) return Results.NotFound();
            lock (state.Queues)
            {
                foreach (var (name, queue) in state.Queues)
                    if (name != server.Name) queue.Leave(user.Login);
                if (!state.Queues.TryGetValue(server.Name, out var place)) state.Queues[server.Name] = place = new ServerQueue();
                place.Join(user, server.Slots);
                return QueueState(state, user);
            }
        }));
        app.MapGet("/api/v1/launcher/queue", (HttpRequest request) => Authorized(state, request, user =>
        {
            lock (state.Queues) return QueueState(state, user);
        }));
        app.MapDelete("/api/v1/launcher/queue", (HttpRequest request) => Authorized(state, request, user =>
        {
            lock (state.Queues)
                foreach (var queue in state.Queues.Values) queue.Leave(user.Login);
            return Results.NoContent();
        }));

        // Site: the sign-in step, the profile page and skins.
        app.MapPost("/launcher-auth-step.php", (SignIn request) =>
        {
            var user = state.FindUser(request.Login);
            if (user is null || user.Password != request.Password) return Results.Json(new { message = "Неверный логин или пароль" }, statusCode: 401);
            // The site names the field State, as the launcher reads it.
            return Results.Json(new
            {
                State = user.TwoFactor switch { "code" => "code_required", "setup" => "setup_required", _ => "password_only" }
            }, new System.Text.Json.JsonSerializerOptions());
        });
        app.MapGet("/launcher-profile.php", (HttpRequest request) =>
            Authorized(state, request, user => Results.Ok(new { ok = true, user = SiteProfile(state, request, user) })));
        app.MapPost("/launcher-skin.php", async (HttpRequest request) =>
        {
            var user = state.UserOfToken(Token(request));
            if (user is null) return Results.Json(new { ok = false, message = "Сессия истекла" }, statusCode: 401);
            var form = await request.ReadFormAsync();
            if (form.Files["skin"] is not { } file) return Results.BadRequest(new { ok = false, message = "Файл скина не получен" });
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            if (!IsSkin(bytes)) return Results.BadRequest(new { ok = false, message = "Скин должен быть PNG шириной 64 (или кратной 64) пикселя" });
            Directory.CreateDirectory(Path.GetDirectoryName(state.UploadedSkinPath(user))!);
            await File.WriteAllBytesAsync(state.UploadedSkinPath(user), bytes);
            return Results.Ok(new { ok = true, user = SiteProfile(state, request, user) });
        });
        app.MapGet("/skins/{file}", (string file) => Skin(state, Path.GetFileNameWithoutExtension(file)));
        app.MapGet("/launcher-skin/{name}", (string name) => Skin(state, name));
        return app;
    }

    private static string? Token(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") ? header[7..] : null;

    private static IResult Authorized(StandInState state, HttpRequest request, Func<UserData, IResult> reply) =>
        state.UserOfToken(Token(request)) is { } user ? reply(user) : Results.Json(new { message = "Сессия истекла" }, statusCode: 401);

    private static ProfileData? Profile(StandInState state, string name) =>
        state.Data.Profiles.FirstOrDefault(profile => profile.Name == name);

    private static string SkinUrl(UserData user) =>
        $"https://site.example/skins/{Uri.EscapeDataString(user.Login)}.png";

    private static object LauncherUser(StandInState state, UserData user, string token) => new
    {
        name = user.Login, uuid = user.Uuid, accessToken = token,
        textureUrl = state.SkinPath(user) is null ? null : SkinUrl(user)
    };

    private static object SiteProfile(StandInState state, HttpRequest request, UserData user) => new
    {
        name = user.Login, hasSkin = state.SkinPath(user) is not null, balance = user.Site.Balance,
        playtime = user.Site.Playtime, role = user.Site.Role, roleLabel = user.Site.RoleLabel, rank = user.Site.Rank,
        uuid = user.Uuid, registeredAt = user.Site.RegisteredAt, lastLogin = user.Site.LastLogin,
        skinUrl = state.SkinPath(user) is null ? null : SkinUrl(user)
    };

    private static IResult Skin(StandInState state, string name) =>
        state.FindUser(name) is { } user && state.SkinPath(user) is { } path ? Results.File(path, "image/png") : Results.NotFound();

    /// <summary>A PNG whose width is a multiple of 64 and whose height is the width or half of it.</summary>
    private static bool IsSkin(byte[] bytes)
    {
        if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return false;
        var width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16));
        var height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
        return width > 0 && width % 64 == 0 && (height == width || height * 2 == width);
    }

    /// <summary>
    /// Promotes waiting players into free places, then tells this user where they stand.
    /// </summary>
    private static IResult QueueState(StandInState state, UserData user)
    {
        foreach (var server in state.Data.Profiles.SelectMany(profile => profile.Servers))
        {
            if (!state.Queues.TryGetValue(server.Name, out var queue)) continue;
            queue.Promote(server.Slots);
            if (queue.Admitted.Contains(user.Login))
                return Results.Ok(new { state = "admitted", position = 0, lane = user.Priority ? "priority" : "standard", etaSeconds = 0, server = server.Name });
            var index = queue.Waiting.FindIndex(entry => entry.Login == user.Login);
            if (index >= 0)
                return Results.Ok(new
                {
                    state = "waiting", position = index + 1, lane = user.Priority ? "priority" : "standard",
                    etaSeconds = (index + 1) * SecondsPerPlace, server = server.Name
                });
        }

        return Results.NotFound();
    }

    private sealed record SignIn(string? Login, string? Password, string? Code);

    private sealed record QueueJoin(string Server);
}
