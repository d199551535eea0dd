/*
 * Builds PNG previews from texture images. Each public method decodes a file or stream, derives a
 * pixel scale from the image width, and cuts rectangles measured in 64-pixel-wide units. Some
 * methods then assemble the pieces into a standing figure before encoding at a requested width.
 * Cutting, mirroring, composing and resizing all draw with filtering and antialiasing off, so
 * pixel edges stay sharp at any size. Each intermediate bitmap is released by its using
 * declaration, and callers receive only byte arrays.
 */
using System;
using System.IO;
using SkiaSharp;

namespace Gml.Launcher.Core.Services;

public static class SkinViewer
{
    public static byte[] GetHead(string skinPath, int size)
    {
        // A missing file yields an empty array instead of an exception; a file that exists but
        // cannot be decoded or has an unsupported size still throws InvalidDataException.
        if (!File.Exists(skinPath))
            return Array.Empty<byte>();

        using var skin = Decode(skinPath);
        var scale = GetSkinScale(skin);
        // Coordinates are multiplied by the scale, so a 128-pixel-wide texture (scale 2) gives a
        // 16x16 crop starting at (16,16).
        using var source = Crop(skin, 8 * scale, 8 * scale, 8 * scale, 8 * scale);
        return EncodeResized(source, size);
    }

    public static byte[] GetCloak(string cloakPath, int size)
    {
        using var cloak = Decode(cloakPath);
        // Unlike skins, the width is not validated: anything under 128 pixels wide gets scale 1,
        // and a texture smaller than 11x17 at that scale makes Crop throw.
        var scale = Math.Max(1, cloak.Width / 64);
        using var source = Crop(cloak, 0, 0, 11 * scale, 17 * scale);
        return EncodeResized(source, size);
    }

    public static byte[] GetFront(Stream skinStream, int size)
    {
        using var skin = Decode(skinStream);
        var scale = GetSkinScale(skin);
        // Textures at least 64 units tall have separate regions for the limbs on the other side;
        // shorter ones such as 64x32 have only one set, so that limb is mirrored instead.
        var hasSecondLayer = skin.Height / scale >= 64;

        using var face = Crop(skin, 8 * scale, 8 * scale, 8 * scale, 8 * scale);
        using var torso = Crop(skin, 20 * scale, 20 * scale, 8 * scale, 12 * scale);
        using var leftLeg = Crop(skin, 4 * scale, 20 * scale, 4 * scale, 12 * scale);
        using var leftArm = Crop(skin, 44 * scale, 20 * scale, 4 * scale, 12 * scale);
        using var rightLeg = hasSecondLayer ? Crop(skin, 20 * scale, 52 * scale, 4 * scale, 12 * scale) : FlipHorizontal(leftLeg);
        using var rightArm = hasSecondLayer ? Crop(skin, 36 * scale, 52 * scale, 4 * scale, 12 * scale) : FlipHorizontal(leftArm);
        // Passed last to ComposeBody, which draws it after the face so it sits on top.
        using var headOverlay = Crop(skin, 40 * scale, 8 * scale, 8 * scale, 8 * scale);
        using var body = ComposeBody(
            face,
            torso,
            leftArm,
            rightArm,
            leftLeg,
            rightLeg,
            headOverlay);

        return EncodeResized(body, size);
    }

    public static byte[] GetBack(string skinPath, int size, bool includeCloak = false)
    {
        using var skin = Decode(skinPath);
        var scale = GetSkinScale(skin);
        var hasSecondLayer = skin.Height / scale >= 64;

        // The back view reads different regions and passes no overlay, so its head is drawn
        // without a second layer.
        using var head = Crop(skin, 24 * scale, 8 * scale, 8 * scale, 8 * scale);
        using var torso = Crop(skin, 32 * scale, 20 * scale, 8 * scale, 12 * scale);
        using var rightLeg = Crop(skin, 12 * scale, 20 * scale, 4 * scale, 12 * scale);
        using var rightArm = Crop(skin, 52 * scale, 20 * scale, 4 * scale, 12 * scale);
        using var leftLeg = hasSecondLayer ? Crop(skin, 28 * scale, 52 * scale, 4 * scale, 12 * scale) : FlipHorizontal(rightLeg);
        using var leftArm = hasSecondLayer ? Crop(skin, 44 * scale, 52 * scale, 4 * scale, 12 * scale) : FlipHorizontal(rightArm);
        using var backBody = ComposeBody(
            head,
            torso,
            leftArm,
            rightArm,
            leftLeg,
            rightLeg,
            null);

        return EncodeResized(backBody, size);
    }

    /// <summary>
    /// Lays the parts out as a figure: arms on either side of the torso, head above the torso at
    /// the same x, legs side by side below. At scale 1 the canvas is 4+8+4 = 16 wide and 8+12+12 =
    /// 32 tall. The head is not centred, so it lines up only when head and torso share a width. The
    /// returned bitmap belongs to the caller.
    /// </summary>
    private static SKBitmap ComposeBody(
        SKBitmap head,
        SKBitmap body,
        SKBitmap leftArm,
        SKBitmap rightArm,
        SKBitmap leftLeg,
        SKBitmap rightLeg,
        SKBitmap? headOverlay)
    {
        var width = leftArm.Width + body.Width + rightArm.Width;
        var height = head.Height + body.Height + leftLeg.Height;
        var result = NewBitmap(width, height);
        using var canvas = new SKCanvas(result);
        // Clearing leaves the empty areas beside the head and below the arms transparent.
        canvas.Clear(SKColors.Transparent);

        var x = leftArm.Width;
        var y = head.Height;
        Draw(canvas, head, x, 0);
        Draw(canvas, body, x, y);
        Draw(canvas, leftArm, 0, y);
        Draw(canvas, rightArm, leftArm.Width + body.Width, y);
        Draw(canvas, leftLeg, leftArm.Width, head.Height + body.Height);
        Draw(canvas, rightLeg, leftArm.Width + leftLeg.Width, head.Height + body.Height);
        // Drawn after the head with SrcOver, so the overlay's transparent pixels let the face show
        // through.
        if (headOverlay != null)
            Draw(canvas, headOverlay, x, 0);

        canvas.Flush();
        return result;
    }

    private static SKBitmap Crop(SKBitmap source, int x, int y, int width, int height)
    {
        // Rejects any rectangle lying partly outside the source; this is how textures too small
        // for the requested regions surface as InvalidDataException.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > source.Width || y + height > source.Height)
            throw new InvalidDataException("Skin texture has an unsupported size");

        var result = NewBitmap(width, height);
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        using var paint = PixelPaint();
        // Source and destination rectangles are the same size, so pixels are copied one-to-one
        // without resampling.
        canvas.DrawBitmap(source, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), paint);
        canvas.Flush();
        return result;
    }

    private static SKBitmap FlipHorizontal(SKBitmap source)
    {
        var result = NewBitmap(source.Width, source.Height);
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        // Translating by the width and then negating x maps source column c to width minus c,
        // mirroring the image within the same bounds.
        canvas.Translate(source.Width, 0);
        canvas.Scale(-1, 1);
        using var paint = PixelPaint();
        canvas.DrawBitmap(source, 0, 0, paint);
        canvas.Flush();
        return result;
    }

    private static byte[] EncodeResized(SKBitmap image, int requestedWidth)
    {
        // A non-positive width means no resize, and an equal width skips the redraw.
        if (requestedWidth <= 0 || requestedWidth == image.Width)
            return EncodePng(image);

        // The height keeps the aspect ratio: a 16x32 figure requested at 64 wide becomes 32 * (64
        // / 16) = 128. Max(1, ...) stops very small widths from rounding the height to zero.
        var requestedHeight = Math.Max(1, (int)Math.Round(image.Height * (requestedWidth / (double)image.Width)));
        using var resized = NewBitmap(requestedWidth, requestedHeight);
        using var canvas = new SKCanvas(resized);
        canvas.Clear(SKColors.Transparent);
        using var paint = PixelPaint();
        canvas.DrawBitmap(
            image,
            new SKRect(0, 0, image.Width, image.Height),
            new SKRect(0, 0, requestedWidth, requestedHeight),
            paint);
        canvas.Flush();
        return EncodePng(resized);
    }

    private static byte[] EncodePng(SKBitmap image)
    {
        using var skImage = SKImage.FromBitmap(image);
        // A null encode result becomes InvalidDataException, so an encode failure surfaces the
        // same way as a decode failure.
        using var data = skImage.Encode(SKEncodedImageFormat.Png, 100)
                         ?? throw new InvalidDataException("Unable to encode skin preview");
        return data.ToArray();
    }

    private static SKBitmap Decode(string path) =>
        SKBitmap.Decode(path) ?? throw new InvalidDataException("Unable to decode texture");

    private static SKBitmap Decode(Stream stream) =>
        SKBitmap.Decode(stream) ?? throw new InvalidDataException("Unable to decode texture");

    private static int GetSkinScale(SKBitmap skin)
    {
        // The width must be a non-zero multiple of 64 and the height at least half the scaled
        // width: 64x32 and 128x128 pass, while 100x100 and 32x32 throw.
        var scale = skin.Width / 64;
        if (scale < 1 ||
            skin.Width % 64 != 0 ||
            skin.Height < 32 * scale)
            throw new InvalidDataException("Skin texture has an unsupported size");

        return scale;
    }

    /// <summary>
    /// Every working bitmap uses the same RGBA 8888 format with premultiplied alpha, so crops and
    /// composites combine without conversion.
    /// </summary>
    private static SKBitmap NewBitmap(int width, int height) =>
        new(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);

    /// <summary>
    /// With filtering off, upscaling a 16-pixel-wide figure to 256 repeats each pixel as a 16x16
    /// block instead of blurring it.
    /// </summary>
    private static SKPaint PixelPaint() => new()
    {
        IsAntialias = false,
        FilterQuality = SKFilterQuality.None,
        BlendMode = SKBlendMode.SrcOver
    };

    /// <summary>
    /// Each draw gets its own paint, which is disposed as soon as the bitmap has been drawn.
    /// </summary>
    private static void Draw(SKCanvas canvas, SKBitmap image, int x, int y)
    {
        using var paint = PixelPaint();
        canvas.DrawBitmap(image, x, y, paint);
    }
}
