/*
 * Builds one tall BGRA image from successive captures of a scrolling view. For each frame it
 * measures, on grayscale thumbnails, how many rows the frame moved against the last reference
 * frame, and appends only the rows that are new. Append drives everything: it thumbnails the
 * frame, runs the full-band offset search and falls back to a lower-band search. It then
 * classifies the frame as scrolled, still, rolled back or unmatched, and only scrolled frames
 * reach AppendRows. The reference thumbnail, the chunk list and the row count are shared state, so
 * frames must be fed in capture order. A static self-test runs synthetic pages through the same
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using GuluPet.Core;

namespace GuluPet.Capture
{
    /// <summary>
    /// 滚动截图长图拼接（纯算法，无 UI/GDI 依赖）。
    /// 每次 Append 喂入一帧，只把和已有内容无重叠的新增行接到长图。
    ///
    ///   1) 帧差匹配：在灰度缩略图上用 NCC 求本帧相对上帧的下移行数 dy；整块失败时再只搜下半带；
    ///   2) 静止帧 / 重复帧：不追加，判到底；回滚帧：不追加、不判到底；
    ///   3) 达到高度上限后不再追加，判到底。
    ///
    /// 像素缓冲约定：BGRA 32bpp，stride = width*4，左上角原点，row0 = 当前可见最顶行。
    /// 完成态长图按行分块存在 byte[×512 行] 的链表里，追加新行不复制已有像素。
    /// </summary>
    public sealed class ScrollStitcher : IDisposable
    {
        /// <summary>
        /// Thumbnails keep the full frame height but use at most 200 columns; a width of 800 gives
        /// 200 columns that sample every fourth source column.
        /// </summary>
        private const int TargetSmallWidth = 200;   // 匹配用灰度缩略图的宽度上限
        private const int ChunkRows = 512;          // 输出缓冲分块行数（约 8MB@4096px 宽）
        /// <summary>
        /// A candidate offset is accepted only at or above this correlation. The same bar decides
        /// whether a frame counts as still or as scrolled back.
        /// </summary>
        private const double NccMatchThreshold = 0.90;
        /// <summary>
        /// Offsets of 1 or 2 that still correlate above the threshold are treated as no movement.
        /// Such a frame ends capture instead of appending a sliver of rows.
        /// </summary>
        private const int MinNewRows = 3;                // 至少下移 3 行才算有效滚动
        private const int CoarseStep = 1;                // 粗搜 dy 步长
        private const int FineRadius = 2;                // 粗搜中心 ±2 再精搜
        private const int CoarseBandRows = 128;          // 粗搜比对带行数上限
        private const int CoarseRowStride = 2;           // 粗搜隔行
        private const int CoarseColStride = 2;           // 粗搜隔列，精搜逐列
        private const int MinBandRows = 12;              // 比对带最少行数
        /// <summary>
        /// The full search tries dy only up to the frame height minus 24, so at least 24 rows of
        /// the two frames always overlap.
        /// </summary>
        private const int MinimumOverlapRows = 24;       // 接受匹配的最小重叠行数
        /// <summary>
        /// This is applied in NormalizedCorrelation as a variance floor, so a blank band scores 0
        /// instead of a misleading high value.
        /// </summary>
        private const double MinBandVariance = 4.0;      // 比对带灰度方差下限（过平坦则拒绝匹配）
        private const double StillMargin = 0.02;         // 匹配分须高出静止分的余量

        private readonly int _width;
        private readonly int _height;
        private readonly int _maxOutputHeight;
        private readonly int _stride;
        private readonly int _chunkRows;
        private readonly int _chunkBytes;
        /// <summary>
        /// Stitched rows in order. Every chunk is full except the last one, which holds
        /// _rowsInLastChunk rows.
        /// </summary>
        private readonly List<byte[]> _chunks = new List<byte[]>();

        private int _rowsInLastChunk;   // 最后一块已写入的行数
        private int _totalRows;         // 长图累计行数
        private bool _capReached;       // 曾经触顶（后续 Append 仅报到底）
        private bool _hasPrev;          // 已有上一帧可比（首帧直接接入）
        private bool _disposed;

        // ── 行 NCC 匹配缓冲（_smallW×_height 灰度缩略图）
        private readonly int _smallW;
        private readonly int[] _colMap;          // 缩略列 → 原图列
        private readonly int _corrLeft;
        private readonly int _corrRight;         // 列区间 [_corrLeft, _corrRight)：排除左右约束白边
        /// <summary>
        /// Holds the thumbnail of the last frame that was accepted, judged still or judged rolled
        /// back. An unmatched frame leaves it unchanged, so the next frame is compared against
        /// older content.
        /// </summary>
        private readonly byte[] _prevSmall;      // 上一帧缩略灰度
        private readonly byte[] _curSmall;       // 本帧缩略灰度

        public int CurrentHeight => _totalRows;

        /// <summary>
        /// maxOutputHeight 超限后不再接收新行，旧数据原样保留（不报错、不裁剪）。
        /// </summary>
        public ScrollStitcher(int width, int height, int maxOutputHeight = 20000)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "抓取宽度必须大于 0");
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "抓取高度必须大于 0");
            if (maxOutputHeight <= 0) throw new ArgumentOutOfRangeException(nameof(maxOutputHeight), "长图高度上限必须大于 0");

            _width = width;
            _height = height;
            _maxOutputHeight = maxOutputHeight;
            // Frames have no row padding, and Append's length check relies on this packed layout.
            _stride = width * 4;
            // The chunk size is capped at the height limit, so a small limit never allocates a
            // full 512-row chunk.
            _chunkRows = Math.Min(ChunkRows, maxOutputHeight);
            _chunkBytes = _chunkRows * _stride;

            _smallW = Math.Min(width, TargetSmallWidth);
            _colMap = new int[_smallW];
            // The 64-bit product avoids overflow for wide frames. Thumbnail column c maps to
            // floor(c*width/_smallW); with width 1000, column 7 maps to source column 35.
            for (int c = 0; c < _smallW; c++) _colMap[c] = (int)((long)c * width / _smallW);
            // 左右各去掉 1/3，仅剩中间 1/3 列参与匹配。
            _corrLeft = _smallW / 3;
            _corrRight = _smallW - _smallW / 3;
            // Narrow thumbnails fall back to all columns. Width 11 gives a middle range of 3..8,
            // only 5 columns, so the full 0..11 range is used instead.
            if (_corrRight - _corrLeft < 8)
            {
                _corrLeft = 0;
                _corrRight = _smallW;
            }

            // Both thumbnails are sized once for the frame height, so every later frame must have
            // the same geometry.
            _prevSmall = new byte[_smallW * _height];
            _curSmall = new byte[_smallW * _height];
        }

        /// <summary>把一帧新抓图合并进长图：首帧整帧接入，之后只接入相对上一帧新增的行。</summary>
        public ScrollMatch Append(byte[] frame)
        {
            ThrowIfDisposed();
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            // Only a minimum length is checked; trailing bytes beyond it are ignored.
            int need = _height * _stride;
            if (frame.Length < need)
                throw new ArgumentException("帧数据不足：需要 " + need + " 字节（" + _width + "×" + _height + " BGRA，stride=" + _stride + "），实际收到 " + frame.Length + " 字节", nameof(frame));

            // Once the limit is reached, frames are not even thumbnailed and every call reports
            // the end.
            if (_totalRows >= _maxOutputHeight)
            {
                _capReached = true;
                return new ScrollMatch { Matched = false, NewRows = 0, ReachedEnd = true };
            }

            BuildSmall(frame, _curSmall);

            // The first frame, which is also the first frame after Reset, has nothing to compare
            // against, so all of its rows go in. It reports the end only if the height limit
            // truncated it.
            if (!_hasPrev)
            {
                int added = AppendRows(frame, 0, _height);
                Buffer.BlockCopy(_curSmall, 0, _prevSmall, 0, _curSmall.Length);
                _hasPrev = true;
                return new ScrollMatch
                {
                    Matched = true,
                    NewRows = added,
                    ReachedEnd = added < _height || _capReached,
                };
            }

            double bestNcc;
            // dy is how many rows the content moved up: row y of this frame matches row y+dy of
            // the reference frame.
            int dy = FindOffset(_prevSmall, _curSmall, out bestNcc);

            // 匹配成立：分数过线、位移足够，且在静止分也过线时须高出静止分 StillMargin。
            double stillNcc = StillNcc();
            bool matched = bestNcc >= NccMatchThreshold && dy >= MinNewRows
                           && (stillNcc < NccMatchThreshold || bestNcc > stillNcc + StillMargin);

            // 整块匹配失败 → 只搜索下半带再试一次。
            if (!matched)
            {
                double lowerNcc;
                int lowerDy = FindOffsetLowerBand(_prevSmall, _curSmall, out lowerNcc);
                if (lowerNcc >= NccMatchThreshold && lowerDy >= MinNewRows)
                {
                    Log.Info("长图：整块匹配失败，下半带命中 dy=" + lowerDy + " ncc=" + lowerNcc.ToString("0.000"));
                    dy = lowerDy;
                    bestNcc = lowerNcc;
                    matched = true;
                }
            }

            if (matched)
            {
                // The new content is the bottom dy rows. With height 400 and dy 300, rows 100..399
                // are added after the existing image.
                int added = AppendRows(frame, _height - dy, dy);
                Buffer.BlockCopy(_curSmall, 0, _prevSmall, 0, _curSmall.Length);
                return new ScrollMatch
                {
                    Matched = true,
                    NewRows = added,
                    ReachedEnd = added < dy || _capReached,
                };
            }

            // A high same-position score, or a tiny shift above the threshold, means the view did
            // not move. The reference is still refreshed, and the frame ends capture without
            // adding rows.
            if (stillNcc >= NccMatchThreshold || (bestNcc >= NccMatchThreshold && dy < MinNewRows))
            {
                Buffer.BlockCopy(_curSmall, 0, _prevSmall, 0, _curSmall.Length);
                return new ScrollMatch { Matched = false, NewRows = 0, ReachedEnd = true };
            }
            // 反向匹配成立 → 回滚帧：不追加、不判到底。
            int reverseDy = FindOffset(_curSmall, _prevSmall, out double reverseNcc);
            if (reverseNcc >= NccMatchThreshold && reverseDy >= MinNewRows)
            {
                Buffer.BlockCopy(_curSmall, 0, _prevSmall, 0, _curSmall.Length);
                return new ScrollMatch { Matched = false, NewRows = 0, ReachedEnd = false };
            }
            // Nothing matched: the frame is dropped, the reference stays on the last good frame,
            // and only the height limit can report the end.
            return new ScrollMatch { Matched = false, NewRows = 0, ReachedEnd = _capReached };
        }

        /// <summary>
        /// 完成拼出的长图（BGRA 32bpp 行优先，stride = outWidth*4）。
        /// 一次性拷贝全部分块并返回；高 = outHeight。
        /// </summary>
        public byte[] Finish(out int outWidth, out int outHeight)
        {
            ThrowIfDisposed();
            outWidth = _width;
            outHeight = _totalRows;

            // The size is computed in 64 bits so the check runs before any int overflow can occur.
            long total = (long)_width * _totalRows * 4;
            // With no frames yet, or after Reset, the result is an empty array with height 0.
            if (total <= 0)
                return Array.Empty<byte>();
            if (total > int.MaxValue)
                throw new OutOfMemoryException("长图过大：" + _width + "×" + _totalRows + " BGRA 超过 2GB，无法一次性返回");

            byte[] result = new byte[(int)total];
            int dstRow = 0;
            // Each chunk supplies full rows except the last one. For example, 700 rows in 512-row
            // chunks are copied as 512 rows and then 188 rows.
            for (int i = 0; i < _chunks.Count; i++)
            {
                int rows = Math.Min(_chunkRows, _totalRows - dstRow);
                if (rows <= 0) break;
                Buffer.BlockCopy(_chunks[i], 0, result, dstRow * _stride, rows * _stride);
                dstRow += rows;
            }
            // No state changes here, so Finish can be called again and Append can continue
            // afterwards.
            return result;
        }

        /// <summary>清空所有缓冲回到初始态（用于复用实例拼下一段长图）。</summary>
        public void Reset()
        {
            // Clearing _hasPrev is enough to drop the old reference, because the next frame takes
            // the first-frame path and overwrites _prevSmall. Geometry and the limit are kept.
            _chunks.Clear();
            _rowsInLastChunk = 0;
            _totalRows = 0;
            _capReached = false;
            _hasPrev = false;
        }

        public void Dispose()
        {
            // Calling Dispose again does nothing. Afterwards, Append and Finish throw.
            if (_disposed) return;
            _disposed = true;
            _chunks.Clear();
            _rowsInLastChunk = 0;
            _totalRows = 0;
            _hasPrev = false;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ScrollStitcher), "拼接器已释放，请重新创建");
        }

        /// <summary>把 BGRA 帧按 _colMap 抽列并转为灰度缩略图。</summary>
        private void BuildSmall(byte[] frame, byte[] dst)
        {
            int[] colMap = _colMap;
            int sw = _smallW;
            int stride = _stride;
            for (int y = 0; y < _height; y++)
            {
                int srcRow = y * stride;
                int dstRow = y * sw;
                for (int c = 0; c < sw; c++)
                {
                    int p = srcRow + colMap[c] * 4;
                    int b = frame[p];
                    int g = frame[p + 1];
                    int r = frame[p + 2];
                    // Integer luma: the weights sum to 256, so the shift by 8 keeps the result in
                    // 0..255. Bytes 0, 1 and 2 are blue, green and red, and alpha is ignored; a
                    // white pixel gives (255*256)>>8 = 255.
                    dst[dstRow + c] = (byte)((r * 77 + g * 150 + b * 29) >> 8);
                }
            }
        }

        // ── 行 NCC 匹配（上一帧 anchor 的第 y+dy 行 对应 本帧 target 的第 y 行）

        private int FindOffsetLowerBand(byte[] anchor, byte[] target, out double bestNcc)
        {
            // Compares a fixed lower band of the current frame against the reference shifted by
            // dy. It returns 0 with score -1 when the frame is too short.
            bestNcc = -1d;
            int bH = _height;
            // 只用下半带做比对
            int bandTop = (int)(bH * 0.45);
            int bandRows = bH - bandTop;
            if (bandRows > (int)(bH * 0.45)) bandRows = (int)(bH * 0.45);
            // Frames shorter than 27 rows give a band under 12 rows, so the search is abandoned.
            if (bandRows < MinBandRows) return 0;
            // With height 400, the band starts at row 180 and spans 180 rows. So maxDy = 400 - 180
            // - 180 = 40, which keeps reference rows 180+dy..359+dy inside the frame.
            int maxDy = bH - bandTop - bandRows;
            if (maxDy < MinNewRows) return 0;

            int center = 0;
            double centerNcc = -1d;
            // The coarse pass tries every second dy (3, 5, 7, ...) on every second row and column.
            // The fine pass then retests center±3 on every row, still skipping alternate columns.
            for (int dy = MinNewRows; dy <= maxDy; dy += CoarseStep + 1)
            {
                double ncc = Ncc(anchor, dy + bandTop, target, bandTop, bandRows, CoarseRowStride, CoarseColStride);
                if (ncc > centerNcc) { centerNcc = ncc; center = dy; }
            }
            int fromCenter = Math.Max(MinNewRows, center - 3);
            int toCenter = Math.Min(maxDy, center + 3);
            for (int dy = fromCenter; dy <= toCenter; dy++)
            {
                double ncc = Ncc(anchor, dy + bandTop, target, bandTop, bandRows, 1, CoarseColStride);
                if (ncc > centerNcc) { centerNcc = ncc; center = dy; }
            }
            bestNcc = centerNcc;
            return center;
        }

        private int FindOffset(byte[] anchor, byte[] target, out double bestNcc)
        {
            bestNcc = -1d;
            int bH = _height;
            // Offsets always leave at least 24 overlapping rows, so frames of 24 rows or fewer
            // return 0 with score -1.
            int maxDy = bH - MinimumOverlapRows;
            if (maxDy < 1) return 0;

            int bestCoarseDy = -1;
            int secondCoarseDy = -1;
            double bestCoarseNcc = double.NegativeInfinity;
            double secondCoarseNcc = double.NegativeInfinity;

            // For each dy, the band starts a quarter of the way into the overlap and spans half of
            // it, capped at 128 rows. With height 400 and dy 300, the overlap is 100 rows, the
            // band is 50 rows, and target rows 25..74 are compared with reference rows 325..374.
            for (int dy = 1; dy <= maxDy; dy += CoarseStep)
            {
                int overlap = bH - dy;
                int bandRows = overlap / 2;
                if (bandRows > CoarseBandRows) bandRows = CoarseBandRows;
                if (bandRows < MinBandRows) continue;
                int offset = overlap / 4;
                double ncc = Ncc(anchor, dy + offset, target, offset, bandRows, CoarseRowStride, CoarseColStride);
                // Tracks the best and the runner-up coarse offsets; the runner-up is kept for a
                // second fine search.
                if (ncc > bestCoarseNcc)
                {
                    secondCoarseNcc = bestCoarseNcc;
                    secondCoarseDy = bestCoarseDy;
                    bestCoarseNcc = ncc;
                    bestCoarseDy = dy;
                }
                else if (ncc > secondCoarseNcc)
                {
                    secondCoarseNcc = ncc;
                    secondCoarseDy = dy;
                }
            }
            if (bestCoarseDy < 0) return 0;

            int center = bestCoarseDy;
            FineSearch(anchor, target, bestCoarseDy, maxDy, ref center, ref bestNcc);

            // If refining the best coarse peak stays below the threshold and the runner-up lies
            // more than 4 rows away, the runner-up is refined too. Both refinements share bestNcc,
            // so the higher-scoring offset wins.
            if (bestNcc < NccMatchThreshold && secondCoarseDy >= 0 && Math.Abs(secondCoarseDy - bestCoarseDy) > 4)
                FineSearch(anchor, target, secondCoarseDy, maxDy, ref center, ref bestNcc);
            return center;
        }

        /// <summary>
        /// Refines within ±2 rows of a coarse centre, using every row and column of the middle
        /// strip. It updates the result only on a strictly higher score, and unlike the coarse pass
        /// its band is not capped at 128 rows.
        /// </summary>
        private void FineSearch(byte[] anchor, byte[] target, int center, int maxDy, ref int bestDy, ref double bestNcc)
        {
            int bH = _height;
            int from = Math.Max(1, center - FineRadius);
            int to = Math.Min(maxDy, center + FineRadius);
            for (int dy = from; dy <= to; dy++)
            {
                int overlap = bH - dy;
                int bandRows = overlap / 2;
                if (bandRows < MinBandRows) continue; // 精搜：带行太少(<12 行)不可靠
                int offset = overlap / 4;
                double ncc = Ncc(anchor, dy + offset, target, offset, bandRows, 1, 1);
                if (ncc > bestNcc) { bestNcc = ncc; bestDy = dy; }
            }
        }

        /// <summary>上一帧与本帧同位置中间半区的 NCC（静止时接近 1）</summary>
        private double StillNcc()
        {
            // Compares rows H/4 through H/4+H/2 at the same position in both thumbnails; height
            // 400 compares rows 100..299. Frames under 24 rows score 0.
            int bandRows = _height / 2;
            if (bandRows < MinBandRows) return 0d;
            int band = _height / 4;
            return Ncc(_prevSmall, band, _curSmall, band, bandRows, 1, 1);
        }

        /// <summary>
        /// Pearson correlation of two equal-sized bands, sampling every rowStride-th row and every
        /// colStride-th column within the middle column range. The band must fit inside both
        /// thumbnails.
        /// </summary>
        private double Ncc(byte[] anchor, int anchorTop, byte[] target, int targetTop, int rows, int rowStride, int colStride)
        {
            int sw = _smallW;
            int l = _corrLeft, r = _corrRight;
            long sumA = 0, sumT = 0, sumAA = 0, sumTT = 0, sumAT = 0;
            int n = 0;
            for (int i = 0; i < rows; i += rowStride)
            {
                int aBase = (anchorTop + i) * sw;
                int tBase = (targetTop + i) * sw;
                for (int col = l; col < r; col += colStride)
                {
                    int a = anchor[aBase + col];
                    int t = target[tBase + col];
                    sumA += a;
                    sumT += t;
                    sumAA += a * a;
                    sumTT += t * t;
                    sumAT += a * t;
                    n++;
                }
            }
            return NormalizedCorrelation(sumA, sumT, sumAA, sumTT, sumAT, n);
        }

        private static double NormalizedCorrelation(long sumA, long sumT, long sumAA, long sumTT, long sumAT, int n)
        {
            // Fewer than 8 samples score 0.
            if (n < 8) return 0d;
            // da and dt are n² times the variance of each band; zero or less means a flat band.
            long da = (long)n * sumAA - sumA * sumA;
            long dt = (long)n * sumTT - sumT * sumT;
            if (da <= 0 || dt <= 0) return 0d;
            // Rejects bands with a variance under 4 grey levels squared, that is, a standard
            // deviation under 2.
            double minVar = MinBandVariance * n * n;
            if (da < minVar || dt < minVar) return 0d;
            double denom = Math.Sqrt((double)da * dt);
            if (denom <= 0) return 0d;
            double ncc = ((double)n * sumAT - (double)sumA * sumT) / denom;
            // Floating-point rounding can push the ratio slightly past ±1, so it is clamped.
            if (ncc > 1d) return 1d;
            if (ncc < -1d) return -1d;
            return ncc;
        }

        /// <summary>
        /// 把帧中从 srcRow 起的 rowCount 行接到长图末尾；超剩余空间则截断（超上限之外的内容直接丢弃）。
        /// </summary>
        private int AppendRows(byte[] frame, int srcRow, int rowCount)
        {
            // Rows beyond the remaining room are dropped and the limit flag is set. The return
            // value tells the caller how many rows actually went in.
            int room = _maxOutputHeight - _totalRows;
            if (room <= 0)
            {
                _capReached = true;
                return 0;
            }
            if (rowCount > room)
            {
                rowCount = room;
                _capReached = true;
            }

            int appended = 0;
            while (appended < rowCount)
            {
                // A new zero-filled chunk is added when there is none yet or the last one is full.
                if (_chunks.Count == 0 || _rowsInLastChunk >= _chunkRows)
                {
                    _chunks.Add(new byte[_chunkBytes]);
                    _rowsInLastChunk = 0;
                }

                byte[] chunk = _chunks[_chunks.Count - 1];
                int rows = rowCount - appended;
                int chunkRoom = _chunkRows - _rowsInLastChunk;
                // A copy that crosses a chunk boundary is split: with 500 rows already in a
                // 512-row chunk, 300 new rows go in as 12 and then 288.
                if (rows > chunkRoom) rows = chunkRoom;

                Buffer.BlockCopy(frame, (srcRow + appended) * _stride, chunk, _rowsInLastChunk * _stride, rows * _stride);

                _rowsInLastChunk += rows;
                _totalRows += rows;
                appended += rows;
            }

            if (_totalRows >= _maxOutputHeight)
                _capReached = true;
            return appended;
        }

        /// <summary>
        /// 用合成长图 + 合成帧自检：ok h= w= mae= matches= back= end= Nms
        /// back：回滚帧不匹配、不判到底、不改长图；end：重复帧判到底与高度上限截断。
        /// </summary>
        public static bool SelfCheck(out string detail)
        {
            // Stitches six synthetic frames and checks the width, height and pixel error, then
            // runs the scroll-back and end/limit checks. Any exception becomes a failure message
            // instead of propagating.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                int pageW = 800;
                int pageH = 2000;
                int frameW = 800;
                int frameH = 400;
                byte[] page = BuildSyntheticPage(pageW, pageH);

                byte[] stitched;
                int outW;
                int outH;
                int matches = 0;
                using (var st = new ScrollStitcher(frameW, frameH, 20000))
                {
                    for (int i = 0; i < 6; i++)
                    {
                        // Frames start at rows 0, 300, ... 1500 with height 400. Each later frame
                        // should therefore match at dy 300, giving 400 + 5×300 = 1900 rows, above
                        // the 1800-row minimum.
                        int y0 = i * 300;
                        byte[] frame = CropFrame(page, pageW, pageH, y0, frameH, seed: 1000 + i);
                        ScrollMatch m = st.Append(frame);
                        if (!m.Matched)
                        {
                            detail = "fail: 第 " + (i + 1) + " 帧未匹配（y0=" + y0 + "，当前高 " + st.CurrentHeight + "）";
                            return false;
                        }
                        matches++;
                    }
                    stitched = st.Finish(out outW, out outH);
                }
                if (outW != frameW)
                {
                    detail = "fail: 输出宽度 " + outW + " != " + frameW;
                    return false;
                }
                if (outH < pageH - 200)
                {
                    detail = "fail: 输出高度 " + outH + " < " + (pageH - 200);
                    return false;
                }

                int cmpRows = Math.Min(outH, pageH);
                long diff = 0;
                long cnt = 0;
                // The result is compared channel by channel with the noise-free page. Noise of
                // -2..2 alone averages 1.2, so a mean error of 3 or more means rows were
                // misplaced.
                for (int r = 0; r < cmpRows; r++)
                {
                    for (int c = 0; c < frameW; c++)
                    {
                        int idx = (r * frameW + c) * 4;
                        diff += Math.Abs(stitched[idx] - page[idx]);
                        diff += Math.Abs(stitched[idx + 1] - page[idx + 1]);
                        diff += Math.Abs(stitched[idx + 2] - page[idx + 2]);
                        cnt += 3;
                    }
                }
                double mae = cnt == 0 ? 999 : (double)diff / cnt;
                if (mae >= 3.0)
                {
                    detail = string.Format(CultureInfo.InvariantCulture, "fail: h={0} mae={1:0.00} (期望 < 3.00) matches={2}", outH, mae, matches);
                    return false;
                }

                bool back = CheckScrollBack(out string backMsg);
                bool end = CheckEndAndCap(out string endMsg);

                detail = string.Format(CultureInfo.InvariantCulture,
                    "ok h={0} w={1} mae={2:0.00} matches={3} back={4} end={5} {6}ms",
                    outH, outW, mae, matches,
                    back ? "ok" : "FAIL(" + backMsg + ")",
                    end ? "ok" : "FAIL(" + endMsg + ")",
                    sw.ElapsedMilliseconds);
                return back && end;
            }
            catch (Exception ex)
            {
                detail = "fail: " + ex.GetType().Name + " " + ex.Message;
                return false;
            }
        }

        private static bool CheckScrollBack(out string msg)
        {
            int pageW = 400;
            int pageH = 1200;
            int frameW = 400;
            int frameH = 240;
            byte[] page = BuildSyntheticPage(pageW, pageH);
            using (var st = new ScrollStitcher(frameW, frameH, 20000))
            {
                // Frames at rows 0 and 200 should stitch with dy 200. The frame at row 40 shows
                // content 160 rows lower, which must be neither matched nor treated as the end,
                // and must leave the height unchanged.
                ScrollMatch m0 = st.Append(CropFrame(page, pageW, pageH, 0, frameH, seed: 21));
                ScrollMatch m1 = st.Append(CropFrame(page, pageW, pageH, 200, frameH, seed: 22));
                int heightAfterScrolls = st.CurrentHeight;
                ScrollMatch m2 = st.Append(CropFrame(page, pageW, pageH, 40, frameH, seed: 23));
                if (!m0.Matched || !m1.Matched || m0.NewRows != frameH || m1.NewRows != 200)
                {
                    msg = "下滚两帧应匹配（dy=200）";
                    return false;
                }
                if (m2.Matched || m2.ReachedEnd)
                {
                    msg = "回滚未被识别（matched=" + m2.Matched + " end=" + m2.ReachedEnd + "）";
                    return false;
                }
                if (st.CurrentHeight != heightAfterScrolls)
                {
                    msg = "回滚改动了长图";
                    return false;
                }
                msg = "ok";
                return true;
            }
        }

        private static bool CheckEndAndCap(out string msg)
        {
            int pageW = 400;
            int pageH = 800;
            int frameW = 400;
            int frameH = 240;
            byte[] page = BuildSyntheticPage(pageW, pageH);

            using (var st = new ScrollStitcher(frameW, frameH, 20000))
            {
                byte[] frame = CropFrame(page, pageW, pageH, 0, frameH, seed: 31);
                st.Append(frame);
                // A byte-identical copy has a still score of 1, so it must report the end without
                // adding rows.
                byte[] dup = (byte[])frame.Clone();
                ScrollMatch m = st.Append(dup);
                if (!m.ReachedEnd || m.Matched || m.NewRows != 0)
                {
                    msg = "重复帧应判到底且不追加（end=" + m.ReachedEnd + " newRows=" + m.NewRows + "）";
                    return false;
                }
                if (st.CurrentHeight != frameH)
                {
                    msg = "重复帧改动了长图";
                    return false;
                }
            }

            // With a 300-row limit, the first frame's 240 rows leave room for only 60 of the 200
            // new rows. The second frame must therefore report 60 new rows, report the end, and
            // produce a 300-row result.
            using (var st = new ScrollStitcher(frameW, frameH, 300))
            {
                st.Append(CropFrame(page, pageW, pageH, 0, frameH, seed: 32));
                ScrollMatch m = st.Append(CropFrame(page, pageW, pageH, 200, frameH, seed: 33));
                int rw, rh;
                byte[] res = st.Finish(out rw, out rh);
                if (!m.Matched || m.NewRows != 60 || !m.ReachedEnd)
                {
                    msg = "超上限截断不正确（newRows=" + m.NewRows + " end=" + m.ReachedEnd + "）";
                    return false;
                }
                if (rh != 300 || res.Length != frameW * 300 * 4)
                {
                    msg = "超上限后成品高 " + rh + "（期望 300）";
                    return false;
                }
            }
            msg = "ok";
            return true;
        }

        /// <summary>合成浅色聊天长图：底色竖向渐变 + 逐行排列的短色块（模拟文字行）。</summary>
        private static byte[] BuildSyntheticPage(int w, int h)
        {
            byte[] px = new byte[w * h * 4];
            // The fixed seed makes the page identical on every call.
            uint rnd = 0x9E3779B9u;

            // 底色竖向渐变（行内恒定，跨帧行内容可复现）
            for (int y = 0; y < h; y++)
            {
                // The background darkens slightly from top to bottom and is constant along each
                // row.
                int shade = y * 255 / Math.Max(1, h - 1);
                FillRow(px, y, w, 240 - shade / 8, 243 - shade / 8, 247 - shade / 10);
            }

            // 色块按行依次排列，行间留随机间距
            int ySeg = MinBandRows;
            while (ySeg < h - 16)
            {
                rnd = NextRand(rnd);
                int blockH = 9 + (int)(rnd % 7u);
                rnd = NextRand(rnd);
                int gap = 9 + (int)(rnd % 12u);
                rnd = NextRand(rnd);
                int x = 6 + (int)(rnd % 24u);
                while (x < w - 10)
                {
                    rnd = NextRand(rnd);
                    int blockW = 3 + (int)(rnd % 14u);
                    rnd = NextRand(rnd);
                    int innerH = 4 + (int)(rnd % 9u); // 短色块（≈单行文字）
                    if (innerH > blockH) innerH = blockH;
                    rnd = NextRand(rnd);
                    int tone = 24 + (int)(rnd % 96u);
                    rnd = NextRand(rnd);
                    int dx = 2 + (int)(rnd % 7u);
                    // Each block sits at the bottom of its line, so the blocks in one line share a
                    // baseline.
                    FillRect(px, w, h, x, ySeg + (blockH - innerH), blockW, innerH, tone + 14, tone + 4, tone);
                    x += blockW + dx;
                }
                ySeg += blockH;

                // 偶发整行分隔线
                rnd = NextRand(rnd);
                // About one line in four is followed by a separator 1 or 2 rows high, chosen from
                // bit 8 of the random value.
                if ((rnd & 3u) == 0u)
                {
                    int tone = 140 + (int)(rnd % 80u);
                    FillRect(px, w, h, 0, ySeg, w, 1 + ((int)rnd >> 8 & 1), tone + 14, tone + 8, tone);
                    ySeg += 2;
                }
                ySeg += gap;
            }

            return px;
        }

        /// <summary>
        /// Sets alpha to 255 for every pixel; FillRect later rewrites only blue, green and red.
        /// </summary>
        private static void FillRow(byte[] px, int y, int w, int b, int g, int r)
        {
            int row = y * w * 4;
            for (int x = 0; x < w; x++)
            {
                int p = row + x * 4;
                px[p] = (byte)Clamp255(b);
                px[p + 1] = (byte)Clamp255(g);
                px[p + 2] = (byte)Clamp255(r);
                px[p + 3] = 255;
            }
        }

        /// <summary>
        /// Clips the rectangle to the page, so blocks that run past the right or bottom edge are
        /// cut off rather than written out of bounds.
        /// </summary>
        private static void FillRect(byte[] px, int w, int h, int x0, int y0, int rw, int rh, int b, int g, int r)
        {
            if (x0 < 0) x0 = 0;
            if (y0 < 0) y0 = 0;
            int x1 = Math.Min(w, x0 + rw);
            int y1 = Math.Min(h, y0 + rh);
            byte bb = (byte)Clamp255(b);
            byte gg = (byte)Clamp255(g);
            byte rr = (byte)Clamp255(r);
            for (int y = y0; y < y1; y++)
            {
                int row = y * w * 4;
                for (int x = x0; x < x1; x++)
                {
                    int p = row + x * 4;
                    px[p] = bb;
                    px[p + 1] = gg;
                    px[p + 2] = rr;
                }
            }
        }

        private static byte[] CropFrame(byte[] page, int pageW, int pageH, int y0, int frameH, int seed)
        {
            // The frame width must equal the page width, because the frame is taken as one
            // contiguous run of rows starting at y0.
            if (y0 < 0) y0 = 0;
            if (y0 + frameH > pageH)
            {
                // 越界必须抛错：静默裁短会让 Append 收到长度不足的帧。
                throw new ArgumentOutOfRangeException(nameof(y0), "自检素材越界：y0=" + y0 + " frameH=" + frameH + " 超出虚拟长图高度 " + pageH + "（这里必须抛错，静默裁短会让 Append 收到长度不足的帧）");
            }
            byte[] frame = new byte[frameH * pageW * 4];
            int rowBytes = pageW * 4;
            Buffer.BlockCopy(page, y0 * rowBytes, frame, 0, frame.Length);
            // Each frame gets its own seed, so independent -2..2 noise per channel keeps
            // consecutive frames from being byte-identical, much like real captures.
            uint rnd = (uint)(seed * -1640531535 + 1);
            for (int i = 0; i < frame.Length; i += 4)
            {
                rnd = NextRand(rnd);
                int db = (int)(rnd % 5u) - 2;
                rnd = NextRand(rnd);
                int dg = (int)(rnd % 5u) - 2;
                rnd = NextRand(rnd);
                int dr = (int)(rnd % 5u) - 2;
                frame[i] = (byte)Clamp255(frame[i] + db);
                frame[i + 1] = (byte)Clamp255(frame[i + 1] + dg);
                frame[i + 2] = (byte)Clamp255(frame[i + 2] + dr);
            }
            return frame;
        }

        /// <summary>
        /// 32-bit xorshift step with shifts 13, 17 and 5; the same input always gives the same
        /// output.
        /// </summary>
        private static uint NextRand(uint s)
        {
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            return s;
        }

        private static int Clamp255(int v)
        {
            if (v < 0) return 0;
            if (v > 255) return 255;
            return v;
        }
    }
}
