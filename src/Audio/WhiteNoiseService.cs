/*
 * Synthesises a few seconds of filtered, gently modulated noise as an in-memory WAV and loops it
 * through SoundPlayer. Start stops any current playback, builds the WAV with BuildRainWav, and
 * keeps both the player and its backing stream in static fields until Stop disposes them. Because
 * the random seed is fixed, every call builds the same samples; only the volume scaling differs.
 */
using System;
using System.IO;
using System.Media;
using GuluPet.Core;

namespace GuluPet.Audio
{
    /// <summary>
    /// 本地合成 16 位单声道 PCM 噪音（采样率 44.1k），循环播放；
    /// 音量由调用方在开始时传入。
    /// 仅在本地合成，不外链。
    /// </summary>
    public static class WhiteNoiseService
    {
        const int SampleRate = 44100;
        /// <summary>循环时长（秒）：4.0s ≈ 176.4k 样本、~0.35MB WAV；开头与尾部多出的 0.5s 交叉淡化，消除接缝 click。</summary>
        const int LoopSeconds = 4;
        /// <summary>交叉淡化窗口（秒）。</summary>
        const double FadeSeconds = 0.5;

        /// <summary>
        /// A non-null player is what IsPlaying reports as "playing".
        /// </summary>
        static SoundPlayer? _player;
        /// <summary>
        /// The stream must stay open for as long as the player is looping from it, so it is held
        /// here and released only in Stop.
        /// </summary>
        static MemoryStream? _stream;
        static double _volume = 0.35;

        public static bool IsPlaying => _player != null;

        public static void Start(double volume = 0.35)
        {
            try
            {
                // Stopping first releases any previous player and stream before the fields are
                // replaced.
                Stop();
                // Volume is clamped to 0.05..1.0; for example 2.0 becomes 1.0 and 0 becomes 0.05.
                _volume = Math.Max(0.05, Math.Min(1.0, volume));
                // BuildRainWav 同步合成
                var data = BuildRainWav(_volume);
                _stream = new MemoryStream(data);
                _player = new SoundPlayer(_stream);
                _player.PlayLooping();
                Log.Info($"白噪音开始播放，音量 {_volume:0.00}");
            }
            catch (Exception ex)
            {
                Log.Warn("播放白噪音失败: " + ex.Message);
                // A failure part-way through clears whatever was created, so IsPlaying returns
                // false.
                Stop();
            }
        }

        public static void Stop()
        {
            try
            {
                if (_player != null)
                {
                    _player.Stop();
                    _player.Dispose();
                }
            }
            catch { }
            // The player reference is cleared even if Stop or Dispose threw.
            _player = null;
            try
            {
                if (_stream != null)
                {
                    _stream.Dispose();
                    _stream = null;
                }
            }
            catch { }
        }

        public static void Toggle(double volume = 0.35)
        {
            if (IsPlaying) Stop();
            else Start(volume);
        }

        /// <summary>
        /// 生成 16 位单声道 PCM 噪音 WAV（本地合成）。
        /// 处理链：
        ///   1. 一阶低通白噪音，叠加少量原始白噪音；
        ///   2. 缓慢正弦包络（0.86 ± 0.14，每个循环 3 个周期）；
        ///   3. 多合成 0.5s，与开头交叉淡化，使循环无缝；
        ///   4. 峰值归一化到 volume；
        ///   5. 写出 WAV 头与 PCM 数据。
        /// </summary>
        public static byte[] BuildRainWav(double volume)
        {
            // 44100 × 4 = 176400 samples, the part actually written to the WAV.
            int loopN = SampleRate * LoopSeconds;          // 核心
            // 44100 × 0.5 = 22050 extra samples, used only for the cross-fade.
            int fadeN = (int)(SampleRate * FadeSeconds);   // 交叉淡化 0.5s
            int total = loopN + fadeN;                     // 缓冲 4.5s
            var rough = new double[total];

            // 一阶低通噪音
            var rnd = new Random(20261202);
            double l1 = 0;
            for (int i = 0; i < total; ++i)
            {
                double w = rnd.NextDouble() * 2 - 1;
                // Each step moves l1 22% of the way toward the new random sample, smoothing out
                // high frequencies.
                l1 += 0.22 * (w - l1);                     // 一阶低通
                rough[i] = l1 * 1.25 + w * 0.18;           // 输出组合
            }

            // 包络调制
            for (int i = 0; i < total; ++i)
            {
                double t = (double)i / loopN;
                // Here t is 1.0 at sample 176400, where sin(6π) = 0. The envelope therefore
                // returns to its starting value at the loop point.
                rough[i] *= 0.86 + 0.14 * Math.Sin(t * 2.0 * Math.PI * 3);
            }

            // 尾部多出的 0.5s 与开头交叉淡化，循环接缝平滑
            for (int i = 0; i < fadeN; ++i)
            {
                double a = (double)i / fadeN;
                // At i = 0 the weight a is 0, so sample 0 takes the value of rough[176400], which
                // directly continues sample 176399. The wrap from the end back to the start is
                // therefore continuous, and by i = 22050 the original opening has fully faded back
                // in.
                rough[i] = rough[i] * a + rough[loopN + i] * (1.0 - a);
            }

            // 归一化
            double peak = 1e-4;
            // The peak is measured only over the samples that are kept. The 1e-4 floor prevents
            // division by zero.
            for (int i = 0; i < loopN; ++i) peak = Math.Max(peak, Math.Abs(rough[i]));
            // The loudest sample is scaled to volume × 32767; at volume 0.35 that is about 11468.
            double amp = volume * 32767.0 / peak;

            // 转 16 位 PCM 并写 WAV 头
            var data = new byte[loopN * 2];
            for (int i = 0; i < loopN; ++i)
            {
                // The clamp keeps rounding from exceeding the 16-bit range. Each sample is then
                // stored little-endian, low byte first.
                var s = (short)Math.Max(-32767, Math.Min(32767, rough[i] * amp));
                data[i * 2] = (byte)(s & 0xff);
                data[i * 2 + 1] = (byte)((s >> 8) & 0xff);
            }
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            int byteRate = SampleRate * 2;
            // 176400 samples × 2 bytes = 352800 data bytes.
            int chunk = data.Length;
            bw.Write(new[] { 'R', 'I', 'F', 'F' });
            // The RIFF size counts everything after these eight bytes: 36 header bytes plus the
            // data.
            bw.Write(36 + chunk);
            bw.Write(new[] { 'W', 'A', 'V', 'E' });
            bw.Write(new[] { 'f', 'm', 't', ' ' });
            bw.Write(16);
            bw.Write((short)1);          // PCM 单声道
            bw.Write((short)1);
            bw.Write(SampleRate);
            bw.Write(byteRate);
            // Block align is 2 bytes: one channel times 16 bits.
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write(new[] { 'd', 'a', 't', 'a' });
            bw.Write(chunk);
            bw.Write(data);
            bw.Flush();
            return ms.ToArray();
        }
    }
}
