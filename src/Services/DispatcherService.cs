/*
 * Holds the main window, its WebView2, two error grids, three navigation buttons and a native
 * window handle. It lets any thread change these controls by posting work to a DispatcherQueue.
 * SetControls must be called before the TryEnqueue methods, because they read the stored window or
 * controls.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace Dalvetra.Services
{
    public class DispatcherService
    {
        private Window mainWindow;
        private WebView2 dalvetraWebView2;
        private Grid connectionErrorGrid;
        private Grid webViewInstallErrorGrid;
        private Button backButton;
        private Button refreshButton;
        private Button homeButton;
        /// <summary>
        /// Stays zero until SetHWnd stores a handle; GetHWnd only returns it.
        /// </summary>
        private nint hWnd;

        public void SetHWnd(nint hwnd)
        {
            hWnd = hwnd;
        }

        public nint GetHWnd()
        {
            return hWnd;
        }

        public void SetControls(Window window, WebView2 webView2, Grid connectionErrorGrid, Grid webViewInstallErrorGrid, Button backButton, Button refreshButton, Button homeButton)
        {
            mainWindow = window;
            dalvetraWebView2 = webView2;
            this.connectionErrorGrid = connectionErrorGrid;
            this.webViewInstallErrorGrid = webViewInstallErrorGrid;
            this.backButton = backButton;
            this.refreshButton = refreshButton;
            this.homeButton = homeButton;
        }

        /// <summary>
        /// Returns false without touching the queue when action is null. Otherwise, true means the
        /// action was queued to run later on the window's thread, not that it has already run.
        /// </summary>
        public bool TryEnqueueWithWindow(Action action)
        {
            var queued = false;
            if (action != null)
            {
                queued = mainWindow.DispatcherQueue.TryEnqueue(() => action());
            }
            return queued;
        }

        /// <summary>
        /// Same as TryEnqueueWithWindow, but it posts to the WebView2's own DispatcherQueue.
        /// </summary>
        public bool TryEnqueueWithWebView2(Action action)
        {
            var queued = false;
            if (action != null)
            {
                queued = dalvetraWebView2.DispatcherQueue.TryEnqueue(() => action());
            }
            return queued;
        }

        /// <summary>
        /// Each visibility setter posts the assignment to the main window's queue, the WebView2
        /// included, so the value changes only when the UI thread runs it. A false return means the
        /// queue refused the work and nothing will change.
        /// </summary>
        public bool TryEnqueueWebViewVisibility(Microsoft.UI.Xaml.Visibility visibility)
        {
            return mainWindow.DispatcherQueue.TryEnqueue(() => dalvetraWebView2.Visibility = visibility);
        }

        public bool TryEnqueueConnectionErrorGridVisibility(Microsoft.UI.Xaml.Visibility visibility)
        {
            return mainWindow.DispatcherQueue.TryEnqueue(() => connectionErrorGrid.Visibility = visibility);
        }

        public bool TryEnqueueWebViewInstallGridVisibility(Microsoft.UI.Xaml.Visibility visibility)
        {
            return mainWindow.DispatcherQueue.TryEnqueue(() => webViewInstallErrorGrid.Visibility = visibility);
        }

        public bool TryEnqueueBackBtnVisibility(Microsoft.UI.Xaml.Visibility visibility)
        {
            return mainWindow.DispatcherQueue.TryEnqueue(() => backButton.Visibility = visibility);
        }

        public bool TryEnqueueRefreshBtnVisibility(Microsoft.UI.Xaml.Visibility visibility)
        {
            return mainWindow.DispatcherQueue.TryEnqueue(() => refreshButton.Visibility = visibility);
        }

        public bool TryEnqueueHomeBtnVisibility(Microsoft.UI.Xaml.Visibility visibility)
        {
            return mainWindow.DispatcherQueue.TryEnqueue(() => homeButton.Visibility = visibility);
        }

        /// <summary>
        /// Unlike TryEnqueueWithWindow, the action is wrapped without a null check.
        /// </summary>
        public bool TryEnqueue(Action action)
        {
            return mainWindow.DispatcherQueue.TryEnqueue(() => action());
        }
    }
}
