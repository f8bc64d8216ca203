/*
 * Shows a small always-on-top window saying the application is already running. This happens only
 * when the process was started with --notice-running, and the window closes by itself after a set
 * time. The caller learns from the return value whether the arguments asked for this notice.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace App_EngineSteer.Infra
{
    internal static class NoticeHelper
    {
        public static bool HandleIfRequested(string[] args)
        {
            if (args == null || args.Length == 0) return false;
            if (!args.Contains("--notice-running", StringComparer.OrdinalIgnoreCase)) return false;

            // Display time in milliseconds. The default is 2500 when --ms is missing or its value
            // is not an integer.
            int ms = GetIntArg(args, "--ms", 2500);

            var win = new Window
            {
                Title = Config.name_app_enginesteer_short,
                Width = 360,
                Height = 130,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Topmost = true,
                ShowInTaskbar = false,
                Content = new TextBlock
                {
                    Text = Config.name_app_enginesteer_short + $" {Utils.Texts.word_is_already_running}.",
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(18),
                    FontSize = 14
                }
            };

            // A DispatcherTimer fires on the UI thread, so closing the window from Tick needs no
            // marshaling.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(ms)
            };
            timer.Tick += (_, __) =>
            {
                // Stopped first so the tick can't fire twice.
                timer.Stop();
                try { win.Close(); } catch { }
            };

            // The countdown starts once the content is drawn, not when the window is created, so
            // the full time is visible.
            win.ContentRendered += (_, __) => timer.Start();

            // Shown from the running App; blocks in a nested dispatcher loop until the timer closes
            // the window, and the caller then shuts down.
            win.ShowDialog();

            return true;
        }

        /// <summary>
        /// Unlike the keepalive parser, a value that isn't an integer doesn't stop the search. A
        /// later occurrence of the same switch can still supply a value.
        /// </summary>
        private static int GetIntArg(string[] args, string name, int fallback)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out var v))
                        return v;
                }
            }
            return fallback;
        }
    }
}
