/*
 * Sets the process-wide WPF render mode from the hardware-rendering setting and keeps a short
 * label of the outcome for logging. Missing settings mean software rendering.
 */
using System;
using System.Windows.Interop;
using System.Windows.Media;

namespace GuluPet.Core
{
    /// <summary>
    /// 显卡硬件加速策略。
    /// 进程级 ProcessRenderMode：设置里开启硬件渲染时用默认模式，否则用 SoftwareOnly；
    /// 设置失败时回退软件渲染。
    /// </summary>
    public static class RenderPolicy
    {
        /// <summary>
        /// Stays "unknown" until Apply runs; LogCurrent reports it together with the render tier.
        /// </summary>
        public static string ActiveMode { get; private set; } = "unknown";

        public static void Apply(AppSettings settings)
        {
            try
            {
                bool hw = settings != null && settings.HardwareRendering;
                RenderOptions.ProcessRenderMode = hw ? RenderMode.Default : RenderMode.SoftwareOnly;
                ActiveMode = hw ? "hardware" : "software";
            }
            catch (Exception ex)
            {
                ActiveMode = "software(fallback)";
                Log.Warn("设置渲染模式失败，回退软件渲染: " + ex.Message);
                // The retry is itself guarded, so Apply never throws even if setting the mode
                // fails twice.
                try { RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly; } catch { }
            }
        }

        public static void LogCurrent()
        {
            try
            {
                string tier = "unknown";
                try { tier = RenderCapability.Tier.ToString(); } catch { }
                Log.Info("渲染模式=" + ActiveMode + " 渲染层=" + tier + " 进程模式=" + RenderOptions.ProcessRenderMode);
            }
            catch { }
        }
    }
}
