using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Graphics;

namespace SylaVex.Services
{
    /// <summary>
    /// The window's content extends into its title bar, which takes every click there as a drag.
    /// The visible title-bar buttons are marked as passthrough regions so that they stay clickable.
    /// </summary>
    public class AppWindowService
    {
        private Window? window;
        private Button[] titleBarButtons = { };

        public void SetControls(Window window, params Button[] titleBarButtons)
        {
            this.window = window;
            this.titleBarButtons = titleBarButtons;
        }

        /// <summary>
        /// Does nothing before SetControls, or before the window's content is loaded.
        /// </summary>
        public void SetRegionsForCustomTitleBar()
        {
            if (window?.Content?.XamlRoot == null)
            {
                return;
            }

            // Visibility changes made by bindings take effect at the next layout pass, so the
            // layout is brought up to date before the buttons are measured.
            window.Content.UpdateLayout();
            double scale = window.Content.XamlRoot.RasterizationScale;

            var regions = new List<RectInt32>();
            foreach (Button button in titleBarButtons)
            {
                if (button.Visibility != Visibility.Visible)
                {
                    continue;
                }
                Rect bounds = button.TransformToVisual(null).TransformBounds(new Rect(0, 0, button.ActualWidth, button.ActualHeight));
                regions.Add(new RectInt32(
                    (int)Math.Round(bounds.X * scale),
                    (int)Math.Round(bounds.Y * scale),
                    (int)Math.Round(bounds.Width * scale),
                    (int)Math.Round(bounds.Height * scale)));
            }

            InputNonClientPointerSource.GetForWindowId(window.AppWindow.Id).SetRegionRects(NonClientRegionKind.Passthrough, regions.ToArray());
        }
    }
}
