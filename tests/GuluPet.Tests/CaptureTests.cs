/*
 * Tests the capture helpers on made-up pixel buffers with four bytes per pixel. GifEncoder writes
 * three 6×4 frames to a temporary file, which is checked for its signature and screen size and has
 * its images counted by walking the GIF block layout. ScrollStitcher is fed overlapping windows
 * cut from a generated page; it must report a match on every append and finish at the full
 * stitched size.
 */
using GuluPet.Capture;
using Xunit;

namespace GuluPet.Tests;

public class CaptureTests
{
    [Fact]
    public void GifEncoder_WritesHeaderSizeAndEveryFrame()
    {
        const int w = 6, h = 4;
        var frames = new List<byte[]>();
        for (int f = 0; f < 3; f++)
        {
            var px = new byte[w * h * 4];
            // The first byte changes with the frame index (0, 80, 160) and the second with the
            // byte offset, so the frames differ and each holds several colours.
            for (int i = 0; i < px.Length; i += 4) { px[i] = (byte)(f * 80); px[i + 1] = (byte)i; px[i + 2] = 200; px[i + 3] = 255; }
            frames.Add(px);
        }
        var path = Path.Combine(Path.GetTempPath(), "gulu-test-" + Guid.NewGuid().ToString("N") + ".gif");
        try
        {
            GifEncoder.Encode(path, frames, w, h, delayMs: 100);
            var b = File.ReadAllBytes(path);
            Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(b, 0, 6));
            // The GIF logical screen width and height are 16-bit little-endian values at offsets 6
            // and 8.
            Assert.Equal(w, BitConverter.ToUInt16(b, 6));
            Assert.Equal(h, BitConverter.ToUInt16(b, 8));
            Assert.Equal(3, CountImages(b));
        }
        finally { File.Delete(path); }
    }

    // Walks the GIF blocks: extensions and image data are runs of sub-blocks ending in a zero.
    private static int CountImages(byte[] b)
    {
        // Blocks start after the 6-byte signature and the 7-byte screen descriptor. Bit 0x80 of
        // byte 10 flags a global colour table of 3·2^(n+1) bytes; for example, n=7 gives 3 << 8 =
        // 768.
        int p = 13, images = 0;
        if ((b[10] & 0x80) != 0) p += 3 << ((b[10] & 7) + 1);
        while (b[p] != 0x3B)
        {
            // An extension is 0x21 plus a label byte; skipping these two bytes lands on its
            // sub-blocks, which the loop below walks.
            if (b[p] == 0x21) p += 2;
            else
            {
                Assert.Equal(0x2C, b[p]);
                images++;
                // The image descriptor keeps its flags at offset 9 and is 10 bytes long. A local
                // colour table is sized like the global one, and the final p++ skips the LZW
                // minimum code size byte.
                int flags = b[p + 9];
                p += 10;
                if ((flags & 0x80) != 0) p += 3 << ((flags & 7) + 1);
                p++;
            }
            while (b[p] != 0) p += b[p] + 1;
            p++;
        }
        return images;
    }

    [Fact]
    public void ScrollStitcher_JoinsOverlappingFramesIntoOnePage()
    {
        const int w = 200, pageH = 1300, frameH = 400, step = 300;
        var page = new byte[w * pageH * 4];
        var rnd = new Random(7);
        for (int y = 0; y < pageH; y++)
        {
            // Each row band has its own shade and a text-like dash, so every offset is unique.
            byte shade = (byte)rnd.Next(40, 220);
            int dash = rnd.Next(0, w - 40);
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                byte v = x >= dash && x < dash + 30 ? (byte)(255 - shade) : shade;
                page[i] = page[i + 1] = page[i + 2] = v; page[i + 3] = 255;
            }
        }
        using var st = new ScrollStitcher(w, frameH);
        // Frames start at rows 0, 300, 600 and 900; a start at 1200 would overrun 1300. So four
        // frames overlap by 100 rows each, giving 400 + 3·300 = 1300 rows.
        for (int y0 = 0; y0 + frameH <= pageH; y0 += step)
        {
            var frame = new byte[w * frameH * 4];
            Array.Copy(page, y0 * w * 4, frame, 0, frame.Length);
            Assert.True(st.Append(frame).Matched);
        }
        st.Finish(out int outW, out int outH);
        Assert.Equal(w, outW);
        Assert.Equal(frameH + 3 * step, outH);
    }
}
