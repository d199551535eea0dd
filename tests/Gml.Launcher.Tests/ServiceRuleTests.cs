/*
 * Unit rules for launcher services and helpers, run against canned HTTP replies and temporary
 * folders. Covered are the two-factor step check and code format, the media access reply parser,
 * the media directory's ownership marker and link checks, skin preview cropping, Moscow time
 * formatting and several value converters. Handler is the shared fake transport, also used by
 * QueueTests, which answers each request from a delegate and counts calls. InTemp gives each
 * file-system test its own folder and deletes it afterwards.
 */
using System.Globalization;
using System.Net;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Gml.Dto.Profile;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Core.Services;
using SkiaSharp;

namespace Gml.Launcher.Tests;

public class ServiceRuleTests
{
    /// <summary>
    /// Fake transport for HttpClient that answers each request through the reply delegate and
    /// counts it, so tests can check that no request went out. A delegate that throws surfaces as a
    /// failed send.
    /// </summary>
    internal sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        /// <summary>
        /// Public counter, incremented once per request before the reply is built.
        /// </summary>
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            return Task.FromResult(reply(request));
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode code, string body) =>
        new(code) { Content = new StringContent(body) };

    /// <summary>
    /// Runs one check against a client whose every reply has the given status and body.
    /// </summary>
    private static Task<LauncherAuthStep> Step(HttpStatusCode code, string body) =>
        new LauncherTwoFactorStepService(new HttpClient(new Handler(_ => Reply(code, body))))
            .CheckAsync("user", "pass", CancellationToken.None);

    [Fact]
    public async Task TwoFactorCheckMapsStatusAndBody()
    {
        // Only 401 means bad credentials, and any other non-200 status, including 302, is
        // Unavailable. A 200 maps by its State string. Unknown values, arrays, a missing or
        // numeric State and cut-off JSON all fall back to Unavailable.
        const string good = """{"State":"password_only"}""";
        (HttpStatusCode, string, LauncherAuthStep)[] cases =
        [
            (HttpStatusCode.Unauthorized, good, LauncherAuthStep.InvalidCredentials),
            (HttpStatusCode.Found, good, LauncherAuthStep.Unavailable),
            (HttpStatusCode.InternalServerError, good, LauncherAuthStep.Unavailable),
            (HttpStatusCode.OK, good, LauncherAuthStep.PasswordOnly),
            (HttpStatusCode.OK, """{"State":"code_required"}""", LauncherAuthStep.CodeRequired),
            (HttpStatusCode.OK, """{"State":"setup_required"}""", LauncherAuthStep.SetupRequired),
            (HttpStatusCode.OK, """{"State":"other"}""", LauncherAuthStep.Unavailable),
            (HttpStatusCode.OK, """["password_only"]""", LauncherAuthStep.Unavailable),
            (HttpStatusCode.OK, "{}", LauncherAuthStep.Unavailable),
            (HttpStatusCode.OK, """{"State":2}""", LauncherAuthStep.Unavailable),
            (HttpStatusCode.OK, """{"State":"password_only""", LauncherAuthStep.Unavailable),
        ];
        // The message names the failing case, since one assertion covers the whole table.
        foreach (var (code, body, expected) in cases)
            Assert.True(expected == await Step(code, body), $"{code} {body}");
    }

    [Fact]
    public async Task TwoFactorCheckLetsNetworkErrorsThrough()
    {
        // Unlike bad replies, a transport failure is not mapped to Unavailable but reaches the
        // caller.
        var service = new LauncherTwoFactorStepService(
            new HttpClient(new Handler(_ => throw new HttpRequestException("down"))));
        await Assert.ThrowsAsync<HttpRequestException>(() => service.CheckAsync("u", "p", CancellationToken.None));
    }

    [Fact]
    public void TwoFactorCodeFormat()
    {
        // Valid codes are six digits or twenty hex characters in either case. Five or seven
        // digits, 19 or 21 characters, a non-hex G and a trailing newline are each refused.
        Assert.True(LauncherTwoFactorStepService.IsValidCode("123456"));
        Assert.True(LauncherTwoFactorStepService.IsValidCode("0123456789abcdefABCD"));
        foreach (var code in new[] { "12345", "1234567", "0123456789abcdefABC", "0123456789abcdefABCD0",
                     "0123456789abcdefABCG", "123456\n" })
            Assert.False(LauncherTwoFactorStepService.IsValidCode(code), code);
    }

    [Fact]
    public async Task MediaBlankTokenSendsNoRequest()
    {
        // The handler would grant access, yet a blank token must fail fast: GetStateAsync throws,
        // IsEnabledAsync returns false and the call count stays 0.
        var handler = new Handler(_ => Reply(HttpStatusCode.OK, """{"enabled":true,"epoch":1}"""));
        var service = new MediaAccessService(new HttpClient(handler));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.GetStateAsync(" "));
        Assert.False(await service.IsEnabledAsync(" "));
        Assert.Equal(0, handler.Calls);
    }

    [Fact]
    public async Task MediaReadsAGoodReplyWithTheBearerToken()
    {
        string? auth = null;
        var service = new MediaAccessService(new HttpClient(new Handler(r =>
        {
            // Captures the Authorization header so the test can check that the token goes out in
            // Bearer form.
            auth = r.Headers.Authorization?.ToString();
            return Reply(HttpStatusCode.OK, """{"enabled":true,"epoch":7}""");
        })));
        Assert.Equal(new MediaAccessService.State(true, 7), await service.GetStateAsync("tok"));
        Assert.Equal("Bearer tok", auth);
        // IsEnabledAsync reports the enabled field of the same reply.
        Assert.True(await service.IsEnabledAsync("tok"));
    }

    [Fact]
    public async Task MediaRejectsBadReplies()
    {
        // The local helper builds a fresh service per call, so each reply is tested in isolation.
        Task Get(HttpStatusCode code, string body) =>
            new MediaAccessService(new HttpClient(new Handler(_ => Reply(code, body)))).GetStateAsync("tok");
        // A 204 is rejected as an HTTP failure even with a valid body. Every body below arrives
        // with 200 and must instead fail parsing.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Get(HttpStatusCode.NoContent, """{"enabled":true,"epoch":1}"""));
        // Rejected bodies are one padded past 4096 characters, a string enabled, a missing epoch,
        // a negative epoch and a fractional epoch.
        foreach (var body in new[] { """{"enabled":true,"epoch":1}""".PadRight(4097), """{"enabled":"true","epoch":1}""",
                     """{"enabled":true}""", """{"enabled":true,"epoch":-1}""", """{"enabled":true,"epoch":1.5}""" })
            await Assert.ThrowsAsync<InvalidDataException>(() => Get(HttpStatusCode.OK, body));
    }

    private static void InTemp(Action<string> test)
    {
        // CreateTempSubdirectory gives each test a unique folder, and the recursive delete in
        // finally runs whether the test passes or throws.
        var root = Directory.CreateTempSubdirectory("service-rules-").FullName;
        try { test(root); }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Registration under the given parent with a random storage id on each call.
    /// </summary>
    private static MediaDirectoryRegistration Reg(string parent) => new(parent, Guid.NewGuid().ToString(), 0);

    [Fact]
    public void MediaPathIgnoresUuidSpelling()
    {
        var id = Guid.NewGuid();
        // The expected folder uses the N form of the id, 32 hex digits without hyphens. The D, N
        // and upper-cased braced B spellings of the same id must all land there.
        var expected = Path.Combine("/p", "LorriNo-Media", id.ToString("N"));
        foreach (var spelling in new[] { id.ToString("D"), id.ToString("N"), id.ToString("B").ToUpperInvariant() })
            Assert.Equal(expected, MediaOwnedDirectory.PathFor(spelling, "/p"));
    }

    [Fact]
    public void MediaCreateVerifiesOwnership() => InTemp(root =>
    {
        string user = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
        var reg = Reg(root);
        // Create leaves exactly one marker file in the user's folder, and Verify then passes for
        // the same user and registration.
        MediaOwnedDirectory.Create(user, reg);
        var marker = Assert.Single(Directory.GetFiles(MediaOwnedDirectory.PathFor(user, root)));
        MediaOwnedDirectory.Verify(user, reg);
        // Changing only StorageId makes verification fail.
        Assert.Throws<IOException>(() => MediaOwnedDirectory.Verify(user, reg with { StorageId = Guid.NewGuid().ToString() }));
        var otherPath = Directory.CreateDirectory(MediaOwnedDirectory.PathFor(other, root)).FullName;
        // A copy of the marker in another user's folder must not verify, so the marker is tied to
        // the user as well as to the registration.
        File.Copy(marker, Path.Combine(otherPath, Path.GetFileName(marker)));
        Assert.Throws<IOException>(() => MediaOwnedDirectory.Verify(other, reg));
    });

    [Fact]
    public void MediaCreateKeepsAForeignFolder() => InTemp(root =>
    {
        var user = Guid.NewGuid().ToString();
        var path = Directory.CreateDirectory(MediaOwnedDirectory.PathFor(user, root)).FullName;
        File.WriteAllText(Path.Combine(path, "foreign.txt"), "x");
        // A folder that already holds foreign content is refused, and that content must be left as
        // it was.
        Assert.Throws<IOException>(() => MediaOwnedDirectory.Create(user, Reg(root)));
        Assert.Equal([Path.Combine(path, "foreign.txt")], Directory.GetFileSystemEntries(path));
    });

    [Fact]
    public void MediaRejectLinksRefusesASymlinkedAncestor() => InTemp(root =>
    {
        var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
        var link = Directory.CreateSymbolicLink(Path.Combine(root, "link"), real).FullName;
        // A path whose existing ancestors are real folders passes even though a and b don't exist,
        // while the same tail under a symlinked ancestor is refused.
        MediaOwnedDirectory.RejectLinks(Path.Combine(real, "a", "b"));
        Assert.Throws<IOException>(() => MediaOwnedDirectory.RejectLinks(Path.Combine(link, "a", "b")));
    });

    [Fact]
    public void MediaDeleteKeepsOnlyTheMarkerAndRefusesLinks() => InTemp(root =>
    {
        var user = Guid.NewGuid().ToString();
        var reg = Reg(root);
        MediaOwnedDirectory.Create(user, reg);
        var path = MediaOwnedDirectory.PathFor(user, root);
        var marker = Assert.Single(Directory.GetFiles(path));
        File.WriteAllText(Path.Combine(path, "a.mp4"), "x");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(path, "s", "t")).FullName, "b.mp4"), "x");
        // Delete clears files and nested folders but keeps the marker, so the folder still
        // verifies afterwards.
        MediaOwnedDirectory.Delete(user, reg);
        Assert.Equal([marker], Directory.GetFileSystemEntries(path));
        MediaOwnedDirectory.Verify(user, reg);

        var outside = Directory.CreateDirectory(Path.Combine(root, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "x");
        // A symlink inside the owned folder makes Delete throw, and the file the link points to
        // must survive.
        Directory.CreateSymbolicLink(Path.Combine(path, "link"), outside);
        Assert.Throws<IOException>(() => MediaOwnedDirectory.Delete(user, reg));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
    });

    /// <summary>
    /// Encodes a solid red PNG of the requested size as synthetic skin data.
    /// </summary>
    private static byte[] PngBytes(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Red);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static string Png(string folder, int width, int height)
    {
        var path = Path.Combine(folder, $"{width}x{height}.png");
        File.WriteAllBytes(path, PngBytes(width, height));
        return path;
    }

    /// <summary>
    /// Decodes PNG bytes to read back the width and height.
    /// </summary>
    private static (int, int) Size(byte[] png)
    {
        using var bitmap = SKBitmap.Decode(png);
        return (bitmap.Width, bitmap.Height);
    }

    /// <summary>
    /// GetFront takes a stream while the other previews take a path, so this wrapper opens the
    /// file.
    /// </summary>
    private static byte[] Front(string path, int size)
    {
        using var stream = File.OpenRead(path);
        return SkinViewer.GetFront(stream, size);
    }

    [Fact]
    public void SkinPreviewsFollowTheBodyLayout() => InTemp(root =>
    {
        var modern = Png(root, 64, 64);
        // The head of a 64x64 skin comes out at the requested 32x32, and a missing file gives an
        // empty array rather than an exception.
        Assert.Equal((32, 32), Size(SkinViewer.GetHead(modern, 32)));
        Assert.Empty(SkinViewer.GetHead(Path.Combine(root, "missing.png"), 32));
        // Both the 64x64 layout and the 64x32 layout give a 64x128 front and back for size 64,
        // twice as tall as wide.
        foreach (var skin in new[] { modern, Png(root, 64, 32) })
        {
            Assert.Equal((64, 128), Size(Front(skin, 64)));
            Assert.Equal((64, 128), Size(SkinViewer.GetBack(skin, 64)));
        }
        // A cloak requested at size 22 comes out 22x34.
        Assert.Equal((22, 34), Size(SkinViewer.GetCloak(Png(root, 64, 32), 22)));
    });

    [Fact]
    public void SkinRejectsUnsupportedSizes() => InTemp(root =>
    {
        // A 32x32 image is refused for head and front, and a 96x48 image is refused for the back
        // view.
        var small = Png(root, 32, 32);
        Assert.Throws<InvalidDataException>(() => SkinViewer.GetHead(small, 32));
        Assert.Throws<InvalidDataException>(() => Front(small, 32));
        Assert.Throws<InvalidDataException>(() => SkinViewer.GetBack(Png(root, 96, 48), 64));
    });

    [Fact]
    public void MoscowTimeIgnoresTheInputOffset()
    {
        // The zzz specifier prints the result's offset, so the test also checks that the output is
        // at +03:00.
        const string format = "dd.MM.yyyy HH:mm zzz";
        // 09:30 at UTC and 04:30 at -05:00 are the same instant, so both print 12:30 +03:00.
        Assert.Equal("01.03.2024 12:30 +03:00",
            MoscowTimeFormatter.Format(new DateTimeOffset(2024, 3, 1, 9, 30, 0, TimeSpan.Zero), format));
        Assert.Equal("01.03.2024 12:30 +03:00",
            MoscowTimeFormatter.Format(new DateTimeOffset(2024, 3, 1, 4, 30, 0, TimeSpan.FromHours(-5)), format));
    }

    [Fact]
    public void MoscowFormatDateReadsSiteDates()
    {
        // Null, blank and unparsable input each yield a dash.
        foreach (var bad in new[] { null, " ", "not a date" })
            Assert.Equal("-", MoscowTimeFormatter.FormatDate(bad));
        // A Z-suffixed time and one without an offset both come out as 12:30, so an offset-less
        // site date is read as UTC.
        Assert.Equal("01.03.2024 12:30", MoscowTimeFormatter.FormatDate("2024-03-01T09:30:00Z"));
        Assert.Equal("01.03.2024 12:30", MoscowTimeFormatter.FormatDate("2024-03-01T09:30:00"));
    }

    /// <summary>
    /// The invariant culture keeps converter output independent of the machine's culture.
    /// </summary>
    private static object? Run(IValueConverter converter, object? value) =>
        converter.Convert(value, typeof(object), null, CultureInfo.InvariantCulture);

    [Fact]
    public void ConvertersFollowTheirBranches()
    {
        // FirstElement gives null for an empty or null list, and HasElements gives false for both.
        // The online sum of null or an empty list is the string 0, and 3 plus 4 gives 7.
        // BoolReverse negates booleans and returns other values unchanged.
        Assert.Equal("a", Run(new FirstElementConverter(), new List<string> { "a", "b" }));
        Assert.Null(Run(new FirstElementConverter(), new List<string>()));
        Assert.Null(Run(new FirstElementConverter(), null));
        Assert.Equal(false, Run(new HasElementsConverter(), new List<int>()));
        Assert.Equal(false, Run(new HasElementsConverter(), null));
        Assert.Equal(true, Run(new HasElementsConverter(), new List<int> { 1 }));
        Assert.Equal("0", Run(new SumServersOnlineConverter(), null));
        Assert.Equal("0", Run(new SumServersOnlineConverter(), new List<ProfileServerReadDto>()));
        Assert.Equal("7", Run(new SumServersOnlineConverter(),
            new List<ProfileServerReadDto> { new() { Online = 3 }, new() { Online = 4 } }));
        Assert.Equal(false, Run(new BoolReverseConverter(), true));
        Assert.Equal(true, Run(new BoolReverseConverter(), false));
        Assert.Equal("x", Run(new BoolReverseConverter(), "x"));
    }

    [AvaloniaFact]
    public void Base64ToBitmapConverterGivesAnImageOnlyForPngData()
    {
        var converter = new Base64ToBitmapConverter();
        // Null, blank, invalid base64 and valid base64 of plain text all give null. Only PNG bytes
        // decode, and the bitmap keeps their 2x3 pixel size.
        foreach (var bad in new[] { null, " ", "not base64!", System.Convert.ToBase64String("hello"u8.ToArray()) })
            Assert.Null(Run(converter, bad));
        var png = System.Convert.ToBase64String(PngBytes(2, 3));
        Assert.Equal(new Avalonia.PixelSize(2, 3), Assert.IsType<Bitmap>(Run(converter, png)).PixelSize);
    }
}
