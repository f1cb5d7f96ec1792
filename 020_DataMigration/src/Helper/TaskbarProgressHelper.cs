using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace DataMigration.Helper
{
    /// <summary>
    /// Transfer progress on the main window's taskbar button, through WPF's TaskbarItemInfo.
    /// Every call is marshalled to the UI thread and does nothing when there is no application or
    /// main window.
    /// </summary>
    public static class TaskbarProgressHelper
    {
        public enum TaskbarStates
        {
            NoProgress = 0,
            Indeterminate = 0x1,
            Normal = 0x2,
            Error = 0x4,
            Paused = 0x8
        }

        /// <summary>
        /// Sets the bar to current/maximum (clamped to 0..1); a maximum of 0 or less gives 0.
        /// </summary>
        public static void SetValue(double progressValue, double progressMax)
        {
            double value = progressMax <= 0 ? 0 : Math.Max(0, Math.Min(1, progressValue / progressMax));
            OnMainWindow(w =>
            {
                TaskbarItemInfo info = GetInfo(w);
                if (info.ProgressState == TaskbarItemProgressState.None)
                {
                    info.ProgressState = TaskbarItemProgressState.Normal;
                }
                info.ProgressValue = value;
            });
        }

        public static void SetState(TaskbarStates taskbarState)
        {
            OnMainWindow(w => GetInfo(w).ProgressState = ToProgressState(taskbarState));
        }

        /// <summary>
        /// Flashes the taskbar button until the window comes to the foreground (user32
        /// FlashWindowEx); a window already in front is left alone.
        /// </summary>
        public static void FlashTaskbar()
        {
            OnMainWindow(w =>
            {
                if (w.IsActive)
                {
                    return;
                }
                try
                {
                    FLASHWINFO fi = new FLASHWINFO();
                    fi.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                    fi.hwnd = new WindowInteropHelper(w).Handle;
                    fi.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
                    fi.uCount = uint.MaxValue;
                    fi.dwTimeout = 0;
                    FlashWindowEx(ref fi);
                }
                catch (Exception)
                {
                    // Not on Windows (no user32): nothing to flash.
                }
            });
        }

        private static TaskbarItemProgressState ToProgressState(TaskbarStates state)
        {
            switch (state)
            {
                case TaskbarStates.Indeterminate: return TaskbarItemProgressState.Indeterminate;
                case TaskbarStates.Normal: return TaskbarItemProgressState.Normal;
                case TaskbarStates.Error: return TaskbarItemProgressState.Error;
                case TaskbarStates.Paused: return TaskbarItemProgressState.Paused;
                default: return TaskbarItemProgressState.None;
            }
        }

        private static TaskbarItemInfo GetInfo(Window w)
        {
            if (w.TaskbarItemInfo == null)
            {
                w.TaskbarItemInfo = new TaskbarItemInfo();
            }
            return w.TaskbarItemInfo;
        }

        private static void OnMainWindow(Action<Window> action)
        {
            Application app = Application.Current;
            if (app == null)
            {
                return;
            }
            Action run = () =>
            {
                Window w = app.MainWindow;
                if (w != null)
                {
                    action(w);
                }
            };
            if (app.Dispatcher.CheckAccess())
            {
                run();
            }
            else
            {
                app.Dispatcher.BeginInvoke(run);
            }
        }

        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    }
}
