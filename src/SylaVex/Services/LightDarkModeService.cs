/*
 * Swaps the light and dark variants of the title bar's arrow, refresh, home and dots icons when an
 * ImageIcon loads or its ActualTheme changes. Each handler reads the sender's ActualTheme, picks
 * the matching asset path and assigns a new BitmapImage as the icon's Source. The window arrives
 * later through SetControls, which must run before the arrow's theme-change handler fires. The
 * home icon handlers also ask the injected AppWindowService to recompute the custom title bar
 * regions.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using WinRT.Interop;  

namespace SylaVex.Services
{
    public class LightDarkModeService
    {
        /// <summary>
        /// Null until SetControls is called; only the arrow theme-change handler reads it.
        /// </summary>
        private AppWindow m_AppWindow;
        /// <summary>
        /// Injected through the constructor; only the home icon handlers use it.
        /// </summary>
        private AppWindowService AppWindowSrv;

        /// <summary>
        /// Absolute paths under the app's base directory, so each can be passed straight to the Uri
        /// constructor; each icon has one light and one dark variant.
        /// </summary>
        private string ChromeArrowLightModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeArrowLightMode500x20x0x474D52.png");
        private string ChromeArrowDarkModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeArrowDarkMode500x20x0xC8C8C8.png");
        private string ChromeRefreshLightModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeRefreshLightMode500x20x0x474D52.png");
        private string ChromeRefreshDarkModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeRefreshDarkMode500x20x0xC8C8C8.png");
        private string ChromeHomeLightModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeHomeLightMode500x20x0x474D52.png");
        private string ChromeHomeDarkModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeHomeDarkMode500x20x0xC8C8C8.png");
        private string ChromeDotsLightModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeDotsLightMode500x20x0x474D52.png");
        private string ChromeDotsDarkModePath = Path.Combine(AppContext.BaseDirectory, "Assets\\ChromeDotsDarkMode500x20x0xC8C8C8.png");


        /// <summary>
        /// Built by the dependency container, which supplies the singleton AppWindowService
        /// registered at startup.
        /// </summary>
        public LightDarkModeService(AppWindowService appWindowSrv)
        {
            AppWindowSrv = appWindowSrv;
        }


        /// <summary>
        /// Stores the window whose title bar the arrow theme-change handler updates; call this
        /// before that handler can fire, or it will dereference null.
        /// </summary>
        public void SetControls(AppWindow appWindow)
        {
            m_AppWindow = appWindow;



        }


        public void ArrowImageIcon_ActualThemeChanged(FrameworkElement sender, object args)
        {
            // ActualTheme is the resolved theme, so a theme inherited from a parent still selects
            // the right image; if it is neither Light nor Dark, the Source is left unchanged.
            if (sender.ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeArrowLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if (sender.ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeArrowDarkModePath));
                (sender as ImageIcon).Source = img;
            }

            // Reassigns the button foreground color to its own current value after the icon swap;
            // throws if SetControls has not yet stored a window.
            m_AppWindow.TitleBar.ButtonForegroundColor = m_AppWindow.TitleBar.ButtonForegroundColor;
        }


        public void ArrowImageIcon_Loaded(object sender, RoutedEventArgs e)
        {
            // The sender is typed as object here, so it is cast on each use; attaching this
            // handler to anything but an ImageIcon makes the cast return null and the property
            // access throw.
            if ((sender as ImageIcon).ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeArrowLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if ((sender as ImageIcon).ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeArrowDarkModePath));
                (sender as ImageIcon).Source = img;
            }
        }


        /// <summary>
        /// Same light/dark selection as the arrow handlers, without touching the title bar.
        /// </summary>
        public void RefreshImageIcon_Loaded(object sender, RoutedEventArgs e)
        {
            if ((sender as ImageIcon).ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeRefreshLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if ((sender as ImageIcon).ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeRefreshDarkModePath));
                (sender as ImageIcon).Source = img;
            }
        }
        public void RefreshImageIcon_ActualThemeChanged(FrameworkElement sender, object args)
        {
            if (sender.ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeRefreshLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if (sender.ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeRefreshDarkModePath));
                (sender as ImageIcon).Source = img;
            }
        }


        public void HomeImageIcon_Loaded(object sender, RoutedEventArgs e)
        {
            // Recomputes the title bar regions before swapping the image, both when the home icon
            // first loads and on every later theme change.
            AppWindowSrv.SetRegionsForCustomTitleBar();

            if ((sender as ImageIcon).ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeHomeLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if ((sender as ImageIcon).ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeHomeDarkModePath));
                (sender as ImageIcon).Source = img;
            }
        }


        public void HomeImageIcon_ActualThemeChanged(FrameworkElement sender, object args)
        {
            AppWindowSrv.SetRegionsForCustomTitleBar();

            if (sender.ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeHomeLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if (sender.ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeHomeDarkModePath));
                (sender as ImageIcon).Source = img;
            }
        }


        /// <summary>
        /// The dots handlers mirror the refresh pair: Loaded sets the first image, and
        /// ActualThemeChanged keeps it matched to later theme switches.
        /// </summary>
        public void DotsImageIcon_Loaded(object sender, RoutedEventArgs e)
        {
            if ((sender as ImageIcon).ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeDotsLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if ((sender as ImageIcon).ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeDotsDarkModePath));
                (sender as ImageIcon).Source = img;
            }
        }
        public void DotsImageIcon_ActualThemeChanged(FrameworkElement sender, object args)
        {
            if (sender.ActualTheme == ElementTheme.Light)
            {
                var img = new BitmapImage(new Uri(ChromeDotsLightModePath));
                (sender as ImageIcon).Source = img;
            }
            else if (sender.ActualTheme == ElementTheme.Dark)
            {
                var img = new BitmapImage(new Uri(ChromeDotsDarkModePath));
                (sender as ImageIcon).Source = img;
            }
        }






    }
}
