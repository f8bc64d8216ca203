using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace App_EngineSteer.UI
{
    /// <summary>
    /// Splash (Window) — single source for the splash UI.
    /// - Loads app_enginesteer_logo.png from the parent folder of Config.MainDir
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            LoadLogo();
        }

        private void LoadLogo()
        {
            // Any failure here, including a missing parent folder, only leaves the splash without
            // a logo; the window still opens.
            try
            {
                // logo is stored in the parent folder of Config.MainDir
                var logoPath = Path.Combine(Directory.GetParent(Config.MainDir)!.FullName, "app_enginesteer_logo.png");
                if (File.Exists(logoPath))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit and releases the file handle, so
                    // the logo file can be replaced while the splash is shown.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(logoPath, UriKind.Absolute);
                    bmp.EndInit();
                    LogoImage.Source = bmp;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
