/*
 * Keeps one named scheduled task in step with the next due reminder so the machine can wake for
 * it. Refresh reads the settings flag and the alarm list, then either removes the task or rebuilds
 * it through the Task Scheduler COM service. The outcome is reported through LastError and
 * LastSucceeded. Any exception thrown during registration is caught in Refresh and logged, so
 * callers never see it. WakeTimersMaybeAllowed separately inspects powercfg output as a hint.
 */
using System;
using System.Diagnostics;
using System.IO;
using GuluPet.Core;

namespace GuluPet.Reminder
{
    /// <summary>
    /// 睡眠唤醒：在下一个有效提醒时刻通过系统计划任务唤醒电脑（需用户开启并确认系统 RTC 唤醒已允许）。
    /// </summary>
    public class SleepWakeService
    {
        /// <summary>
        /// Register and DeleteTask both use this name, so each registration replaces the previous
        /// task and deletion finds it.
        /// </summary>
        private const string TaskName = "GuluPetWake";

        public string LastError      { get; private set; }
        public bool   LastSucceeded  { get; private set; }

        /// <summary>
        /// 重新计算下一个提醒时刻并按需注册。
        /// 未开启或没有下一个提醒时删除任务，失败只记日志，不影响桌宠正常运行。
        /// </summary>
        public void Refresh()
        {
            try
            {
                // When the feature is off, the task is removed but LastSucceeded and LastError
                // keep their previous values.
                if (!App.Settings.Current.SleepWake)
                {
                    DeleteTask();
                    return;
                }

                DateTime? next = App.Alarms != null ? App.Alarms.NextUpcoming() : null;
                // Having no reminder due counts as success, not as an error.
                if (next == null) { DeleteTask(); LastSucceeded = true; LastError = null; return; }
                Register(next.Value);
            }
            catch (Exception ex)
            {
                LastSucceeded = false;
                LastError = ex.Message;
                Log.Warn("睡眠唤醒注册失败: " + ex.Message);
            }
        }

        /// <summary>用 Schedule.Service COM（通用 Windows 能力）注册一个一次性、可唤醒的任务。</summary>
        private void Register(DateTime fireAtLocal)
        {
            Type t = Type.GetTypeFromProgID("Schedule.Service");
            // Returns without throwing, so this failure is recorded here rather than by the catch
            // in Refresh.
            if (t == null) { LastSucceeded = false; LastError = "系统计划任务服务不可用"; return; }
            dynamic service = Activator.CreateInstance(t);
            service.Connect();
            dynamic root = service.GetFolder("\\");
            dynamic task = service.NewTask(0);

            task.RegistrationInfo.Description = "咕噜桌宠 - 睡眠唤醒闹钟";
            task.RegistrationInfo.Author = "GuluPet";

            // 当前用户，普通权限（不弹密码框）
            task.Principal.LogonType = 3;   // TASK_LOGON_INTERACTIVE_TOKEN
            task.Principal.RunLevel = 0;    // TASK_RUNLEVEL_LUA

            dynamic s = task.Settings;
            s.Enabled = true;
            s.WakeToRun = true;                 // 核心：唤醒电脑执行
            s.StartWhenAvailable = true;
            s.DisallowStartIfOnBatteries = false;
            s.StopIfGoingOnBatteries = false;
            s.ExecutionTimeLimit = "PT10M";
            s.AllowHardTerminate = true;
            s.MultipleInstances = 2;            // 已有实例运行时忽略新实例，不堆积

            dynamic trig = task.Triggers.Create(1); // TASK_TRIGGER_TIME
            // Uses 24-hour time with no offset appended, so a reminder due at 7:05 PM becomes a
            // string ending in T19:05:00, in local clock time. The invariant culture keeps the
            // Gregorian year and the colons whatever the user's culture.
            trig.StartBoundary = fireAtLocal.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            trig.Enabled = true;

            dynamic action = task.Actions.Create(0); // TASK_ACTION_EXEC
            action.Path = AppPaths.ExePath;
            action.Arguments = "--wake";
            // A failure while setting the working directory is ignored, so registration still goes
            // ahead.
            try { action.WorkingDirectory = Path.GetDirectoryName(AppPaths.ExePath); } catch { }

            root.RegisterTaskDefinition(TaskName, task, 6 /*TASK_CREATE_OR_UPDATE*/, null, null, 3 /*TASK_LOGON_INTERACTIVE_TOKEN*/);

            LastSucceeded = true;
            LastError = null;
            Log.Info("睡眠唤醒任务已注册：" + trig.StartBoundary);
        }

        /// <summary>删除本应用注册的唤醒任务（无该任务视为成功）。</summary>
        public void DeleteTask()
        {
            try
            {
                Type t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return;
                dynamic service = Activator.CreateInstance(t);
                service.Connect();
                dynamic root = service.GetFolder("\\");
                // Errors from the delete call, such as the task not existing, are swallowed, so a
                // missing task counts as success.
                try { root.DeleteTask(TaskName, 0); } catch { }
            }
            catch (Exception ex)
            {
                Log.Warn("删除睡眠唤醒任务失败: " + ex.Message);
            }
        }

        /// <summary>粗略判断系统唤醒定时器是否被禁用（powercfg /q）。</summary>
        public static bool WakeTimersMaybeAllowed()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("powercfg.exe", "/q SCHEME_CURRENT SUB_SLEEP RTCWAKE");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    // If no process could be started, or anything throws, the method returns true
                    // and so leans toward allowed.
                    if (p == null) return true;
                    string output = p.StandardOutput.ReadToEnd();
                    // The output is read to the end first, then the wait is capped at 1200 ms.
                    p.WaitForExit(1200);
                    // Returns false whenever this text appears anywhere in the output, and true
                    // otherwise.
                    return output.IndexOf("0x00000000", StringComparison.OrdinalIgnoreCase) < 0;
                }
            }
            catch { return true; }
        }
    }
}
