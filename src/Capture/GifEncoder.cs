/*
 * Writes raw 32-bit frames to a looping animated GIF file. Encode checks every argument first,
 * then BuildPalette builds one global palette shared by all frames, plus a table that maps each
 * 5:5:5 colour bucket to a palette index. Each frame then goes through MapFrame, the per-frame
 * header blocks and LzwEncode, whose codes BlockWriter packs into length-prefixed data sub-blocks.
 * A single BlockWriter and its hash arrays serve every frame of one Encode call. SelfCheck encodes
 * a tiny synthetic animation and walks the resulting bytes with ValidateGif.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GuluPet.Capture
{
    /// <summary>
    /// Minimal GIF89a encoder for Gulu's screen recorder.
    /// Each captured frame is reduced to at most 256 colours with a small
    /// median-cut quantizer, then every frame is encoded with GIF LZW.
    /// The class is static and does not keep references to encoded buffers.
    /// </summary>
    public static class GifEncoder
    {
        /// <summary>
        /// Caps the number of median-cut boxes, so every palette index fits in one byte.
        /// </summary>
        private const int MaxPaletteEntries = 256;
        /// <summary>
        /// 32768 = 2^15, one bucket for each combination of 5-bit red, green and blue.
        /// </summary>
        private const int HistogramBuckets = 32768;
        /// <summary>
        /// The LZW hash table has twice LzwMaxCodes slots, so it is at most about half full. The
        /// mask wraps linear probing back to slot 0.
        /// </summary>
        private const int LzwHashSize = 8192;
        private const int LzwHashMask = 8191;
        /// <summary>
        /// 12-bit code limit. When nextCode reaches this value, LzwEncode emits a clear code and
        /// resets its dictionary.
        /// </summary>
        private const int LzwMaxCodes = 4096;

        /// <summary>
        /// Written first by Encode, and compared byte for byte by ValidateGif.
        /// </summary>
        private static readonly byte[] Gif89aHeader = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };

        /// <summary>
        /// Written once, after the global palette, when loop is true. ValidateGif reports a failure
        /// if it cannot find this extension.
        /// </summary>
        private static readonly byte[] NetscapeLoopExtension =
        {
            0x21, 0xFF, 0x0B,
            0x4E, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2E, 0x30,
            0x03, 0x01, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Each frame must be exactly width*height*4 bytes, in blue, green, red, alpha order; alpha
        /// is ignored. delayMs applies to every frame. progress receives (frames done, total) after
        /// each frame. All argument errors are thrown before the file is opened, and
        /// FileMode.Create replaces any existing file.
        /// </summary>
        public static void Encode(
            string path,
            IReadOnlyList<byte[]> frames,
            int width,
            int height,
            int delayMs,
            bool loop = true,
            Action<int, int> progress = null)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("输出路径不能为空。", nameof(path));
            if (frames == null)
                throw new ArgumentException("帧列表不能为 null。", nameof(frames));
            if (frames.Count == 0)
                throw new ArgumentException("至少需要一帧。", nameof(frames));
            if (width <= 0)
                throw new ArgumentException("宽度必须大于 0。", nameof(width));
            if (height <= 0)
                throw new ArgumentException("高度必须大于 0。", nameof(height));
            if (width > ushort.MaxValue)
                throw new ArgumentException("GIF 宽度不能超过 65535。", nameof(width));
            if (height > ushort.MaxValue)
                throw new ArgumentException("GIF 高度不能超过 65535。", nameof(height));
            if (delayMs < 0)
                throw new ArgumentException("帧延时必须为非负数。", nameof(delayMs));

            // Sizes are computed in long so the check itself cannot overflow. For example,
            // 30000x20000 pixels need 2.4e9 bytes, which is more than int.MaxValue, so the call
            // throws.
            long pixelCountLong = (long)width * height;
            long frameByteCountLong = pixelCountLong * 4;
            if (frameByteCountLong > int.MaxValue)
                throw new ArgumentException("单帧像素数据超过 2GB，无法编码。", nameof(width));

            int pixelCount = (int)pixelCountLong;
            int frameByteCount = (int)frameByteCountLong;
            for (int i = 0; i < frames.Count; i++)
            {
                byte[] frame = frames[i];
                // Every frame's length is checked before any byte is written.
                if (frame == null || frame.Length != frameByteCount)
                {
                    string actual = frame == null ? "null" : frame.Length.ToString();
                    throw new ArgumentException(
                        "第 " + i + " 帧的字节长度应为 " + frameByteCount + "，实际为 " + actual + "。",
                        nameof(frames));
                }
            }

            // Converts milliseconds to GIF centiseconds, rounding half up and capping at 65535.
            // For example, 100 ms gives 10, 33 ms gives 3 and 45 ms gives 5.
            int delayCs = (int)Math.Min(ushort.MaxValue, (delayMs + 5L) / 10);
            BuildPalette(
                frames,
                width,
                height,
                out byte[] paletteR,
                out byte[] paletteG,
                out byte[] paletteB,
                out int paletteCount,
                out byte[] colorToIndex);

            // tableCodes is the smallest power of two that is at least paletteCount, and never
            // below 2; bitsPerPixel is its base-2 log. For example, 200 colours give 256 entries
            // and 8 bits, while 1 colour gives 2 entries, 1 bit and a minCodeSize raised to the
            // GIF minimum of 2.
            int tableCodes = 2;
            while (tableCodes < paletteCount) tableCodes <<= 1;
            int bitsPerPixel = 1;
            while ((1 << bitsPerPixel) < tableCodes) bitsPerPixel++;
            if (bitsPerPixel > 8) bitsPerPixel = 8;
            int minCodeSize = bitsPerPixel < 2 ? 2 : bitsPerPixel;

            byte[] logicalScreenDescriptor = new byte[7];
            logicalScreenDescriptor[0] = (byte)width;
            logicalScreenDescriptor[1] = (byte)(width >> 8);
            logicalScreenDescriptor[2] = (byte)height;
            logicalScreenDescriptor[3] = (byte)(height >> 8);
            // Sets the global-table flag and stores bitsPerPixel-1 as both the colour resolution
            // and the table size field. A size field of n means 2^(n+1) entries, which is how
            // ValidateGif reads it back.
            logicalScreenDescriptor[4] =
                (byte)(0x80 | ((bitsPerPixel - 1) << 4) | (bitsPerPixel - 1));
            logicalScreenDescriptor[5] = 0; // background colour index
            logicalScreenDescriptor[6] = 0; // pixel aspect ratio unspecified

            byte[] globalPalette = new byte[tableCodes * 3];
            for (int i = 0; i < tableCodes; i++)
            {
                // Padding entries repeat the last real colour. No pixel refers to them, because
                // colorToIndex only holds indices below paletteCount.
                int source = i < paletteCount ? i : paletteCount - 1;
                int output = i * 3;
                globalPalette[output] = paletteR[source];
                globalPalette[output + 1] = paletteG[source];
                globalPalette[output + 2] = paletteB[source];
            }

            // One index buffer is reused for every frame.
            byte[] indexedFrame = new byte[pixelCount];
            using var stream = new FileStream(
                path,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                FileOptions.SequentialScan);

            stream.Write(Gif89aHeader, 0, Gif89aHeader.Length);
            stream.Write(logicalScreenDescriptor, 0, logicalScreenDescriptor.Length);
            stream.Write(globalPalette, 0, globalPalette.Length);

            if (loop)
                stream.Write(NetscapeLoopExtension, 0, NetscapeLoopExtension.Length);

            var blockWriter = new BlockWriter(stream);
            for (int frameIndex = 0; frameIndex < frames.Count; frameIndex++)
            {
                // Each frame is written in a fixed order: the graphic control extension, the image
                // descriptor, the LZW minimum code size byte, then the LZW data sub-blocks.
                MapFrame(frames[frameIndex], colorToIndex, indexedFrame);
                WriteGraphicControlExtension(stream, delayCs);
                WriteImageDescriptor(stream, width, height);
                stream.WriteByte((byte)minCodeSize);
                LzwEncode(indexedFrame, minCodeSize, blockWriter);

                if (progress != null)
                {
                    // Exceptions thrown by the progress callback are swallowed, so reporting
                    // cannot abort the encode.
                    try { progress(frameIndex + 1, frames.Count); } catch { }
                }
            }

            stream.WriteByte(0x3B); // GIF Trailer
        }

        /// <summary>
        /// Generates a small synthetic animated GIF, then reads the file back and
        /// performs a complete structural validation of the relevant GIF blocks,
        /// including LZW sub-block framing. The temporary file is always removed.
        /// </summary>
        public static bool SelfCheck(out string detail)
        {
            // Both stay null until they are created, so the finally block only deletes what
            // actually exists.
            string directory = null;
            string path = null;
            try
            {
                // A GUID in the directory name keeps concurrent or repeated self-checks apart.
                directory = Path.Combine(
                    Path.GetTempPath(),
                    "GuluPetGifSelfCheck_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                path = Path.Combine(directory, "selftest.gif");

                const int width = 32;
                const int height = 24;
                const int frameCount = 3;
                var frames = new List<byte[]>(frameCount);
                for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
                {
                    byte[] frame = new byte[width * height * 4];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int pixel = (y * width + x) * 4;
                            // Spreads 0..255 across the image: with width 32, x = 31 gives 255 and
                            // x = 15 gives 3825/31 = 123.
                            int horizontal = x * 255 / (width - 1);
                            int vertical = y * 255 / (height - 1);

                            byte b = 0, g = 0, r = 0;
                            // Each frame rotates which channels carry the two gradients and which
                            // stays at 48. The frames therefore differ, and the palette has to
                            // cover three colour families.
                            if (frameIndex == 0)
                            {
                                r = (byte)horizontal;
                                g = (byte)vertical;
                                b = 48;
                            }
                            else if (frameIndex == 1)
                            {
                                g = (byte)horizontal;
                                b = (byte)vertical;
                                r = 48;
                            }
                            else
                            {
                                b = (byte)horizontal;
                                r = (byte)vertical;
                                g = 48;
                            }

                            frame[pixel] = b;
                            frame[pixel + 1] = g;
                            frame[pixel + 2] = r;
                            frame[pixel + 3] = 255;
                        }
                    }

                    frames.Add(frame);
                }

                // 100 ms becomes 10 centiseconds. loop is true because ValidateGif requires the
                // loop extension.
                Encode(path, frames, width, height, delayMs: 100, loop: true);
                byte[] data = File.ReadAllBytes(path);
                // ValidateGif returns null when every check passes.
                string failure = ValidateGif(data, width, height, frameCount);
                if (failure != null)
                {
                    detail = "fail: " + failure;
                    return false;
                }

                detail = "ok " + frameCount + " frames " + data.Length + " bytes";
                return true;
            }
            catch (Exception ex)
            {
                detail = "fail: " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                // Cleanup errors are swallowed, so they cannot replace the result or the detail
                // already set.
                try
                {
                    if (path != null && File.Exists(path)) File.Delete(path);
                }
                catch { }

                try
                {
                    if (directory != null && Directory.Exists(directory))
                        Directory.Delete(directory, recursive: true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Outputs parallel R, G and B arrays of length paletteCount, plus colorToIndex, which
        /// gives a palette index for each of the 32768 buckets. The palette comes from median cut
        /// over the non-empty histogram buckets, weighted by pixel counts.
        /// </summary>
        private static void BuildPalette(
            IReadOnlyList<byte[]> frames,
            int width,
            int height,
            out byte[] paletteR,
            out byte[] paletteG,
            out byte[] paletteB,
            out int paletteCount,
            out byte[] colorToIndex)
        {
            int pixelCount = width * height;
            int[] bucketCounts = new int[HistogramBuckets];
            long[] sumR = new long[HistogramBuckets];
            long[] sumG = new long[HistogramBuckets];
            long[] sumB = new long[HistogramBuckets];

            // Histogram of 5:5:5 buckets over up to 8 evenly spread frames,
            // subsampled to roughly 500k pixels per frame.
            int sampleFrames = Math.Min(8, frames.Count);
            // For 1920x1080 (2,073,600 pixels), stride is 4, so about 518k pixels are sampled per
            // frame.
            int stride = pixelCount > 500000 ? pixelCount / 500000 : 1;
            for (int sample = 0; sample < sampleFrames; sample++)
            {
                // Spreads the samples evenly from the first frame to the last. For example, with
                // 20 frames, sample 1 picks frame 19/7 = 2 and sample 7 picks frame 19.
                int frameIndex = sampleFrames <= 1
                    ? 0
                    : (int)((long)sample * (frames.Count - 1) / (sampleFrames - 1));
                byte[] frame = frames[frameIndex];
                // The starting offset shifts with each sample, so different frames sample
                // different pixel phases. For example, with stride 4, sample 1 starts at 131 % 4 =
                // 3.
                int pixel = stride > 1 ? sample * 131 % stride : 0;
                for (; pixel < pixelCount; pixel += stride)
                {
                    int offset = pixel << 2;
                    int b = frame[offset];
                    int g = frame[offset + 1];
                    int r = frame[offset + 2];
                    // The bucket packs the top 5 bits of red, green and blue. For example, r=255,
                    // g=0, b=8 gives 31744 | 0 | 1 = 31745.
                    int bucket = ((r & 0xF8) << 7) | ((g & 0xF8) << 2) | (b >> 3);
                    bucketCounts[bucket]++;
                    // The 8-bit sums are kept exactly, so palette colours are averages of real
                    // pixels rather than bucket centres.
                    sumR[bucket] += r;
                    sumG[bucket] += g;
                    sumB[bucket] += b;
                }
            }

            // Builds a compact list of the non-empty buckets. The median cut works on positions in
            // this list.
            int usedCount = 0;
            int[] usedBuckets = new int[HistogramBuckets];
            for (int bucket = 0; bucket < HistogramBuckets; bucket++)
            {
                if (bucketCounts[bucket] != 0)
                    usedBuckets[usedCount++] = bucket;
            }

            // Fallback when nothing was sampled: a single black entry, with every bucket mapped to
            // index 0.
            if (usedCount == 0)
            {
                paletteR = new byte[1];
                paletteG = new byte[1];
                paletteB = new byte[1];
                paletteCount = 1;
                colorToIndex = new byte[HistogramBuckets];
                return;
            }

            int[] bucketPixels = new int[usedCount];
            byte[] bucketR5 = new byte[usedCount];
            byte[] bucketG5 = new byte[usedCount];
            byte[] bucketB5 = new byte[usedCount];
            // order is a permutation that is sorted in place. Each box owns the contiguous range
            // [Start, End) of it.
            int[] order = new int[usedCount];
            for (int i = 0; i < usedCount; i++)
            {
                int bucket = usedBuckets[i];
                bucketPixels[i] = bucketCounts[bucket];
                bucketR5[i] = (byte)((bucket >> 10) & 31);
                bucketG5[i] = (byte)((bucket >> 5) & 31);
                bucketB5[i] = (byte)(bucket & 31);
                order[i] = i;
            }

            var boxes = new List<ColorBox>(MaxPaletteEntries)
            {
                CreateBox(0, usedCount, order, bucketPixels, bucketR5, bucketG5, bucketB5)
            };
            // Scratch arrays are allocated once and reused by every CountingSort call.
            int[] temp = new int[usedCount];
            int[] counting = new int[32];

            // Each round splits the box with the largest Range*PixelCount, breaking ties by the
            // larger Range. A box with Range 0 holds one bucket and cannot split. The loop stops
            // at 256 boxes or when no box can split.
            while (boxes.Count < MaxPaletteEntries)
            {
                int bestIndex = -1;
                long bestScore = -1;
                int bestRange = 0;
                for (int i = 0; i < boxes.Count; i++)
                {
                    ColorBox candidate = boxes[i];
                    if (candidate.Range == 0) continue;
                    long score = candidate.Range * candidate.PixelCount;
                    if (score > bestScore || (score == bestScore && candidate.Range > bestRange))
                    {
                        bestScore = score;
                        bestRange = candidate.Range;
                        bestIndex = i;
                    }
                }

                if (bestIndex < 0) break;

                ColorBox box = boxes[bestIndex];
                int spanR = box.MaxR - box.MinR;
                int spanG = box.MaxG - box.MinG;
                int spanB = box.MaxB - box.MinB;
                int channel;
                // Splits along the channel with the widest 5-bit span; ties prefer red, then
                // green.
                if (spanR >= spanG && spanR >= spanB) channel = 0;
                else if (spanG >= spanB) channel = 1;
                else channel = 2;

                // Sorting the box's range by that channel lets the median split separate low
                // values from high ones.
                CountingSort(order, box.Start, box.End, channel, bucketR5, bucketG5, bucketB5, temp, counting);

                // Split at the pixel-weighted median.
                long total = box.PixelCount;
                long running = 0;
                int split = box.End - 1;
                // Finds the first prefix that holds at least half the pixel weight. For example,
                // weights 5,1,1,1 (total 8) reach 5*2 >= 8 at the first entry, so split = Start+1
                // and the halves are {5} and {1,1,1}.
                for (int i = box.Start; i < box.End - 1; i++)
                {
                    running += bucketPixels[order[i]];
                    if (running * 2 >= total)
                    {
                        split = i + 1;
                        break;
                    }
                }

                // The clamps keep both halves non-empty. A splittable box always has at least two
                // entries.
                if (split <= box.Start) split = box.Start + 1;
                if (split >= box.End) split = box.End - 1;

                // The left half replaces the original box in place, and the right half is
                // appended.
                boxes[bestIndex] = CreateBox(box.Start, split, order, bucketPixels, bucketR5, bucketG5, bucketB5);
                boxes.Add(CreateBox(split, box.End, order, bucketPixels, bucketR5, bucketG5, bucketB5));
            }

            int boxCount = boxes.Count;
            byte[] outR = new byte[boxCount];
            byte[] outG = new byte[boxCount];
            byte[] outB = new byte[boxCount];
            var seenColors = new HashSet<int>();
            int colorCount = 0;
            // Each palette colour is the pixel-weighted mean of the exact sums, rounded to
            // nearest. For example, totalR 1001 over 4 pixels gives (1001+2)/4 = 250.
            for (int i = 0; i < boxCount; i++)
            {
                ColorBox box = boxes[i];
                long pixels = 0, totalR = 0, totalG = 0, totalB = 0;
                for (int j = box.Start; j < box.End; j++)
                {
                    int bucket = usedBuckets[order[j]];
                    pixels += bucketCounts[bucket];
                    totalR += sumR[bucket];
                    totalG += sumG[bucket];
                    totalB += sumB[bucket];
                }

                if (pixels == 0) continue;

                byte r = (byte)((totalR + pixels / 2) / pixels);
                byte g = (byte)((totalG + pixels / 2) / pixels);
                byte b = (byte)((totalB + pixels / 2) / pixels);
                int key = (r << 16) | (g << 8) | b;
                // Boxes that average to the same colour are kept only once, so paletteCount can be
                // lower than the number of boxes.
                if (seenColors.Add(key))
                {
                    outR[colorCount] = r;
                    outG[colorCount] = g;
                    outB[colorCount] = b;
                    colorCount++;
                }
            }

            if (colorCount == 0)
            {
                outR[0] = 0;
                outG[0] = 0;
                outB[0] = 0;
                colorCount = 1;
            }

            paletteR = new byte[colorCount];
            paletteG = new byte[colorCount];
            paletteB = new byte[colorCount];
            Array.Copy(outR, paletteR, colorCount);
            Array.Copy(outG, paletteG, colorCount);
            Array.Copy(outB, paletteB, colorCount);

            // The map covers all 32768 buckets, including unsampled ones, because MapFrame looks
            // up every pixel of every frame, not only the histogram samples.
            colorToIndex = new byte[HistogramBuckets];
            for (int bucket = 0; bucket < HistogramBuckets; bucket++)
            {
                int r, g, b;
                int count = bucketCounts[bucket];
                // Sampled buckets use their mean colour. Unsampled buckets use the bucket centre,
                // for example 5-bit value 31 gives (31<<3)|4 = 252.
                if (count > 0)
                {
                    r = (int)((sumR[bucket] + count / 2) / count);
                    g = (int)((sumG[bucket] + count / 2) / count);
                    b = (int)((sumB[bucket] + count / 2) / count);
                }
                else
                {
                    r = (((bucket >> 10) & 31) << 3) | 4;
                    g = (((bucket >> 5) & 31) << 3) | 4;
                    b = ((bucket & 31) << 3) | 4;
                }

                int nearest = 0;
                int nearestDistance = int.MaxValue;
                // Linear search for the smallest squared RGB distance. It stops early on an exact
                // match, and on ties it keeps the lower index.
                for (int i = 0; i < colorCount; i++)
                {
                    int dr = r - paletteR[i];
                    int dg = g - paletteG[i];
                    int db = b - paletteB[i];
                    int distance = dr * dr + dg * dg + db * db;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = i;
                        if (distance == 0) break;
                    }
                }

                colorToIndex[bucket] = (byte)nearest;
            }

            paletteCount = colorCount;
        }

        /// <summary>
        /// Scans [start, end) for the 5-bit minimum and maximum of each channel and the total pixel
        /// weight. The entries are distinct buckets, so Range is 0 only when the range holds a
        /// single entry.
        /// </summary>
        private static ColorBox CreateBox(
            int start,
            int end,
            int[] order,
            int[] bucketPixels,
            byte[] bucketR5,
            byte[] bucketG5,
            byte[] bucketB5)
        {
            int minR = 31, maxR = 0;
            int minG = 31, maxG = 0;
            int minB = 31, maxB = 0;
            long pixels = 0;
            for (int i = start; i < end; i++)
            {
                int entry = order[i];
                int r = bucketR5[entry];
                int g = bucketG5[entry];
                int b = bucketB5[entry];
                if (r < minR) minR = r;
                if (r > maxR) maxR = r;
                if (g < minG) minG = g;
                if (g > maxG) maxG = g;
                if (b < minB) minB = b;
                if (b > maxB) maxB = b;
                pixels += bucketPixels[entry];
            }

            return new ColorBox
            {
                Start = start,
                End = end,
                PixelCount = pixels,
                MinR = minR,
                MaxR = maxR,
                MinG = minG,
                MaxG = maxG,
                MinB = minB,
                MaxB = maxB,
                Range = Math.Max(maxR - minR, Math.Max(maxG - minG, maxB - minB))
            };
        }

        /// <summary>
        /// Stable counting sort of order[start..end) by one 5-bit channel, using temp at the same
        /// positions before copying back. Both scratch arrays must be sized by the caller.
        /// </summary>
        private static void CountingSort(
            int[] order,
            int start,
            int end,
            int channel,
            byte[] bucketR5,
            byte[] bucketG5,
            byte[] bucketB5,
            int[] temp,
            int[] counting)
        {
            byte[] values = channel == 0 ? bucketR5 : channel == 1 ? bucketG5 : bucketB5;

            Array.Clear(counting, 0, 32);
            for (int i = start; i < end; i++)
                counting[values[order[i]]]++;

            int position = start;
            for (int v = 0; v < 32; v++)
            {
                int count = counting[v];
                // Turns the counts into starting positions: counting[v] becomes the first slot for
                // value v within the range.
                counting[v] = position;
                position += count;
            }

            for (int i = start; i < end; i++)
            {
                int entry = order[i];
                temp[counting[values[entry]]++] = entry;
            }

            Array.Copy(temp, start, order, start, end - start);
        }

        /// <summary>
        /// Reads pixels as blue, green, red and ignores alpha. It uses the same bucket formula as
        /// the histogram, so the lookup matches the buckets the map was built for.
        /// </summary>
        private static void MapFrame(byte[] source, byte[] colorToIndex, byte[] indices)
        {
            int offset = 0;
            for (int i = 0; i < indices.Length; i++, offset += 4)
            {
                int bucket = ((source[offset + 2] & 0xF8) << 7)
                             | ((source[offset + 1] & 0xF8) << 2)
                             | (source[offset] >> 3);
                indices[i] = colorToIndex[bucket];
            }
        }

        private static void WriteGraphicControlExtension(Stream stream, int delayCs)
        {
            stream.WriteByte(0x21); // extension introducer
            stream.WriteByte(0xF9); // graphic control label
            stream.WriteByte(4);    // block size
            stream.WriteByte(4);    // disposal: do not dispose
            // The delay is written little-endian, low byte first.
            stream.WriteByte((byte)(delayCs & 0xFF));
            stream.WriteByte((byte)((delayCs >> 8) & 0xFF));
            stream.WriteByte(0);    // transparent colour index
            stream.WriteByte(0);    // block terminator
        }

        private static void WriteImageDescriptor(Stream stream, int width, int height)
        {
            stream.WriteByte(0x2C); // image separator
            stream.WriteByte(0);    // left
            stream.WriteByte(0);
            stream.WriteByte(0);    // top
            stream.WriteByte(0);
            // Each frame covers the full logical screen at offset 0,0, with its size written
            // little-endian.
            stream.WriteByte((byte)(width & 0xFF));
            stream.WriteByte((byte)((width >> 8) & 0xFF));
            stream.WriteByte((byte)(height & 0xFF));
            stream.WriteByte((byte)((height >> 8) & 0xFF));
            stream.WriteByte(0);    // no local colour table
        }

        /// <summary>
        /// Dictionary entries are keyed by (prefix code &lt;&lt; 8) | next index. A prefix below
        /// 4096 keeps the key below 2^20, so keys are never negative and -1 can mark an empty slot.
        /// prefix always holds the code of the longest string matched so far.
        /// </summary>
        private static void LzwEncode(byte[] indices, int minCodeSize, BlockWriter writer)
        {
            int clearCode = 1 << minCodeSize;
            int endCode = clearCode + 1;
            int nextCode = endCode + 1;
            // For example, minCodeSize 8 gives clear code 256, end code 257, first new code 258
            // and a starting width of 9 bits.
            int codeSize = minCodeSize + 1;
            int[] keys = writer.HashKeys;
            int[] values = writer.HashValues;
            // The hash arrays belong to the shared writer, so they are reset at the start of every
            // frame.
            Array.Fill(keys, -1);

            writer.WriteCode(clearCode, codeSize);
            // Reading indices[0] is valid because Encode requires width and height above 0.
            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                int pixel = indices[i];
                int key = (prefix << 8) | pixel;
                int slot = HashKey(key);
                while (true)
                {
                    int existing = keys[slot];
                    if (existing == key)
                    {
                        prefix = values[slot];
                        break;
                    }

                    // An empty slot means the extended string is new: the current prefix is
                    // emitted, then the new string gets the next code.
                    if (existing < 0)
                    {
                        writer.WriteCode(prefix, codeSize);
                        if (nextCode < LzwMaxCodes)
                        {
                            keys[slot] = key;
                            values[slot] = nextCode;
                            nextCode++;
                            // Code width grows once nextCode passes 1<<codeSize, up to 12 bits.
                            // For example, at 9 bits, nextCode reaching 513 raises the width to
                            // 10.
                            if (nextCode > (1 << codeSize) && codeSize < 12)
                                codeSize++;
                        }
                        else
                        {
                            // The dictionary is full: a clear code is emitted at the current
                            // width, and the codes and width are reset. The string that did not
                            // match is not added.
                            writer.WriteCode(clearCode, codeSize);
                            Array.Fill(keys, -1);
                            nextCode = endCode + 1;
                            codeSize = minCodeSize + 1;
                        }

                        prefix = pixel;
                        break;
                    }

                    // Linear probing to the next slot, wrapping with the mask.
                    slot = (slot + 1) & LzwHashMask;
                }
            }

            // Emits the final pending string, then the end code. Finish writes out any partial
            // byte and the terminator.
            writer.WriteCode(prefix, codeSize);
            writer.WriteCode(endCode, codeSize);
            writer.Finish();
        }

        private static int HashKey(int key)
        {
            // Multiplicative hash that keeps the top 13 bits of the 32-bit product, giving a slot
            // in 0..8191 that matches LzwHashSize.
            return (int)(((uint)key * 2654435761u) >> 19);
        }

        /// <summary>
        /// Returns null on success or a message describing the first problem. It walks the block
        /// framing and sub-block lengths without decoding any LZW data.
        /// </summary>
        private static string ValidateGif(byte[] data, int expectedWidth, int expectedHeight, int expectedFrames)
        {
            // 14 bytes is the smallest possible file: the 6-byte header, the 7-byte logical screen
            // descriptor and the 1-byte trailer.
            if (data.Length < 14) return "文件过短";
            for (int i = 0; i < Gif89aHeader.Length; i++)
            {
                if (data[i] != Gif89aHeader[i]) return "文件头不是 GIF89a";
            }
            if (data[data.Length - 1] != 0x3B) return "文件尾不是 0x3B";

            int screenWidth = data[6] | (data[7] << 8);
            int screenHeight = data[8] | (data[9] << 8);
            if (screenWidth != expectedWidth || screenHeight != expectedHeight)
            {
                return "逻辑屏幕尺寸为 " + screenWidth + "x" + screenHeight +
                       "，期望 " + expectedWidth + "x" + expectedHeight;
            }

            int packed = data[10];
            bool hasGlobalTable = (packed & 0x80) != 0;
            // A size field of n means 2 << n entries; for example, 7 gives 256.
            int globalEntries = 2 << (packed & 7);
            int pos = 13;
            if (hasGlobalTable) pos += globalEntries * 3;
            if (pos > data.Length) return "全局调色板越界";

            int frameCount = 0;
            bool hasLoop = false;
            bool hasTrailer = false;
            while (pos < data.Length)
            {
                byte marker = data[pos++];
                if (marker == 0x3B)
                {
                    // The trailer must be the very last byte.
                    if (pos != data.Length) return "Trailer 之后还有多余字节";
                    hasTrailer = true;
                    break;
                }

                if (marker == 0x21)
                {
                    if (pos >= data.Length) return "扩展块被截断";
                    byte label = data[pos++];
                    bool firstBlock = true;
                    while (true)
                    {
                        if (pos >= data.Length) return "扩展子块被截断";
                        int size = data[pos++];
                        if (size == 0) break;
                        if (pos + size > data.Length) return "扩展子块越界";
                        // Only the first sub-block of a 0xFF-labelled extension with 11 bytes is
                        // compared with the loop identifier.
                        if (firstBlock && label == 0xFF && size == 11 &&
                            Encoding.ASCII.GetString(data, pos, 11) == "NETSCAPE2.0")
                        {
                            hasLoop = true;
                        }
                        pos += size;
                        firstBlock = false;
                    }
                }
                else if (marker == 0x2C)
                {
                    if (pos + 9 > data.Length) return "图像描述符被截断";
                    // pos points just after the separator, so bytes 0–3 are left and top, and
                    // width and height start at +4.
                    int frameWidth = data[pos + 4] | (data[pos + 5] << 8);
                    int frameHeight = data[pos + 6] | (data[pos + 7] << 8);
                    int framePacked = data[pos + 8];
                    pos += 9;
                    if (frameWidth != expectedWidth || frameHeight != expectedHeight)
                        return "第 " + (frameCount + 1) + " 帧尺寸为 " + frameWidth + "x" + frameHeight;

                    // Skips a local colour table when the descriptor's flag is set.
                    if ((framePacked & 0x80) != 0)
                        pos += (2 << (framePacked & 7)) * 3;

                    if (pos >= data.Length) return "缺少 LZW 最小码长";
                    // Skips the LZW minimum code size byte. The data sub-blocks are then walked by
                    // their lengths up to the zero terminator.
                    pos++;

                    while (true)
                    {
                        if (pos >= data.Length) return "图像数据子块被截断";
                        int size = data[pos++];
                        if (size == 0) break;
                        if (pos + size > data.Length) return "图像数据子块越界";
                        pos += size;
                    }

                    frameCount++;
                }
                else
                {
                    return "未知块标记 0x" + marker.ToString("X2");
                }
            }

            if (!hasTrailer) return "缺少 Trailer";
            if (frameCount != expectedFrames) return "帧数为 " + frameCount + "，期望 " + expectedFrames;
            if (!hasLoop) return "缺少 NETSCAPE2.0 循环扩展";
            return null;
        }

        /// <summary>
        /// Packs LZW codes least-significant bit first and buffers up to 255 bytes per sub-block.
        /// It also owns the hash arrays that LzwEncode reuses for every frame.
        /// </summary>
        private sealed class BlockWriter
        {
            private readonly Stream _stream;
            private readonly byte[] _block = new byte[255];
            public readonly int[] HashKeys = new int[LzwHashSize];
            public readonly int[] HashValues = new int[LzwHashSize];
            private int _pos;
            private uint _bits;
            private int _bitCount;

            public BlockWriter(Stream stream)
            {
                _stream = stream;
            }

            public void WriteCode(int code, int size)
            {
                // For example, a 9-bit code written while 3 bits are pending lands at bit 3; that
                // makes 12 bits, so one byte is emitted and 4 bits stay pending.
                _bits |= (uint)(code << _bitCount);
                _bitCount += size;
                while (_bitCount >= 8)
                {
                    _block[_pos++] = (byte)_bits;
                    _bits >>= 8;
                    _bitCount -= 8;
                    // 255 is the largest length a single sub-block can declare.
                    if (_pos == 255)
                        FlushBlock();
                }
            }

            /// <summary>
            /// Pads the last partial byte with zero bits, flushes, and writes the zero-length
            /// terminator. The writer is left empty, ready for the next frame.
            /// </summary>
            public void Finish()
            {
                if (_bitCount > 0)
                {
                    _block[_pos++] = (byte)_bits;
                    _bits = 0;
                    _bitCount = 0;
                    if (_pos == 255)
                        FlushBlock();
                }

                if (_pos > 0)
                    FlushBlock();
                _stream.WriteByte(0);
            }

            private void FlushBlock()
            {
                // Each sub-block starts with its byte count.
                _stream.WriteByte((byte)_pos);
                _stream.Write(_block, 0, _pos);
                _pos = 0;
            }
        }

        /// <summary>
        /// A median-cut box: a range of order, its total pixel weight, the 5-bit bounds of each
        /// channel, and Range as the widest span.
        /// </summary>
        private sealed class ColorBox
        {
            public int Start;
            public int End;
            public long PixelCount;
            public int MinR;
            public int MaxR;
            public int MinG;
            public int MaxG;
            public int MinB;
            public int MaxB;
            public int Range;
        }
    }
}
