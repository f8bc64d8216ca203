using System;
using System.Threading;
using System.Windows;
using App_EngineSteer.Infra.CanBus;

namespace App_EngineSteer.UI
{
    /// <summary>
    /// Main window: lists the frames of the simulated CAN bus, newest first.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly SimCanDriver _driver = new SimCanDriver(TimeSpan.FromMilliseconds(100));

        public MainWindow()
        {
            InitializeComponent();
            Title = Config.name_app_enginesteer_full;

            // Frames arrive on the driver's own thread, so each one is handed to the UI thread.
            _driver.FrameReceived += frame => Dispatcher.BeginInvoke(() => AddFrame(frame));
            _driver.StartAsync(CancellationToken.None);
            Closed += async (_, __) => await _driver.DisposeAsync();
        }

        /// <summary>
        /// Puts the frame on top and drops the oldest beyond Config.limit_log_items_displayed.
        /// </summary>
        private void AddFrame(CanFrame frame)
        {
            FrameList.Items.Insert(0, frame.ToString());
            while (FrameList.Items.Count > Config.limit_log_items_displayed)
                FrameList.Items.RemoveAt(FrameList.Items.Count - 1);
        }
    }
}
