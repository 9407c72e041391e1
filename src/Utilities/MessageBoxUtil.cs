using System;
using System.Collections.Generic;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalvetra.Utilities
{
    /// <summary>
    /// Util for showing message boxes in WinUI3 using ContentDialog
    /// </summary>
    public static class MessageBoxUtil
    {
        /// <summary>
        /// A single ContentDialog is reused for every message box, so only one can be open at a
        /// time; later requests wait in the queues below.
        /// </summary>
        private static ContentDialog contentDialog;
        /// <summary>
        /// Set just before ShowAsync, and kept set in ContentDialog_Closed while a queued message box
        /// is shown next; cleared when the dialog closes or fails to show. While true, new requests
        /// are queued instead of shown.
        /// </summary>
        private static bool isContentDialogOpen;
        /// <summary>
        /// The five queues are parallel: entry n of each belongs to the same pending message box,
        /// so every enqueue path must add to all five together.
        /// </summary>
        private static Queue<string> titleQueue;
        private static Queue<string> contentQueue;
        private static Queue<string> primaryTextQueue;
        private static string primaryTextDefault = "OK";
        private static string secondaryTextDefault = "Cancel";
        private static Queue<string> secondaryTextQueue;
        /// <summary>
        /// The head of this queue is the callback for the dialog currently open, so it holds one
        /// more entry than the text queues while a dialog is showing.
        /// </summary>
        private static Queue<Action<ContentDialogResult>> onUserSelectionQueue;
        private static Window mainWindow;

        static MessageBoxUtil()
        {
            contentDialog = new ContentDialog();
            contentDialog.IsPrimaryButtonEnabled = true;
            contentDialog.PrimaryButtonText = primaryTextDefault;
            contentDialog.SecondaryButtonText = secondaryTextDefault;

            isContentDialogOpen = false;

            titleQueue = new Queue<string>();
            contentQueue = new Queue<string>();
            primaryTextQueue = new Queue<string>();
            secondaryTextQueue = new Queue<string>();
            onUserSelectionQueue = new Queue<Action<ContentDialogResult>>();

            // Closed drives the queue: each close invokes the current callback and then shows the
            // next pending message box, if any.
            contentDialog.Closed += ContentDialog_Closed;
        }

        /// <summary>
        /// Must be called before any MessageBox overload; until then mainWindow is null and the
        /// call throws inside the outer try, so nothing is shown.
        /// </summary>
        public static void SetWindow(Window window)
        {
            mainWindow = window;
        }

        /// <summary>
        /// The main window's XamlRoot, for other dialogs that open over it.
        /// </summary>
        public static XamlRoot XamlRoot => mainWindow.Content.XamlRoot;

        /// <summary>
        /// Function called when ContentDialog Closed event fires
        /// </summary>
        /// <param name="sender">Object that fired the event</param>
        /// <param name="e">Parameters for the event</param>
        private static void ContentDialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs e)
        {
            // Title, content and button texts are reset so that a queued message box never shows
            // leftovers from the previous one.
            contentDialog.Hide();
            contentDialog.Title = "";
            contentDialog.Content = "";
            contentDialog.PrimaryButtonText = primaryTextDefault;
            contentDialog.SecondaryButtonText = secondaryTextDefault;
            // Cleared before the callback runs, so when no queued message box follows, a MessageBox
            // call made from inside the callback is shown rather than queued.
            isContentDialogOpen = false;

            // Call On user selection callback
            if (onUserSelectionQueue.Count > 0)
            {
                // Dequeuing here keeps the callback queue in step with the text queues; the next
                // dialog's callback moves to the head.
                onUserSelectionQueue.Dequeue()(e.Result);
            }

            // All four text queues must be non-empty; since they are always filled together, a
            // count mismatch would leave entries stranded.
            if (titleQueue.Count > 0 && contentQueue.Count > 0 && primaryTextQueue.Count > 0 && secondaryTextQueue.Count > 0 &&
                !isContentDialogOpen)
            {
                string messageBoxTitle = titleQueue.Dequeue();
                string messageBoxContent = contentQueue.Dequeue();
                string primaryText = primaryTextQueue.Dequeue();
                string secondaryText = secondaryTextQueue.Dequeue();
                // Shown from here with the open flag set at once, so a request that reaches the
                // dispatcher first is queued behind it, and the callback at the head stays this
                // message box's.
                contentDialog.Title = messageBoxTitle;
                contentDialog.Content = messageBoxContent;
                contentDialog.PrimaryButtonText = primaryText;
                contentDialog.SecondaryButtonText = secondaryText;
                isContentDialogOpen = true;
                mainWindow.Content.DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        await contentDialog.ShowAsync();
                    }
                    catch (Exception)
                    {
                        AnswerFailedShow();
                    }
                });
            }
        }

        /// <summary>
        /// Showing failed, for example while another dialog is open: the flag is cleared so later
        /// message boxes are not queued forever, and the dialog's callback gets None.
        /// </summary>
        private static void AnswerFailedShow()
        {
            if (isContentDialogOpen)
            {
                isContentDialogOpen = false;
                onUserSelectionQueue.Dequeue()(ContentDialogResult.None);
            }
        }

        /// <summary>
        /// Function to show a message box
        /// </summary>
        /// <param name="title">Title of the message box</param>
        /// <param name="content">Content of the message box</param>
        public static void MessageBox(string title, string content)
        {
            try
            {
                // TryEnqueue runs the body on the UI thread, so callers may use this from any
                // thread; the queues and flag are touched only on that thread.
                mainWindow.Content.DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        // XamlRoot is set on every call because a ContentDialog cannot show
                        // without one.
                        contentDialog.XamlRoot = mainWindow.Content.XamlRoot;
                        // A dialog is already open, so this request is queued and shown when the
                        // current one closes.
                        if (isContentDialogOpen)
                        {
                            titleQueue.Enqueue(title);
                            contentQueue.Enqueue(content);
                            primaryTextQueue.Enqueue(primaryTextDefault);
                            secondaryTextQueue.Enqueue(secondaryTextDefault);
                            // A no-op callback fills this entry's slot so that later callbacks
                            // still line up with their dialogs.
                            onUserSelectionQueue.Enqueue((dummyResult) => { });
                        }
                        else
                        {
                            contentDialog.Title = title;
                            contentDialog.Content = content;
                            contentDialog.PrimaryButtonText = primaryTextDefault;
                            contentDialog.SecondaryButtonText = secondaryTextDefault;
                            // Queued message boxes are shown from ContentDialog_Closed, so the
                            // queue is empty here and this dialog's callback goes to its head.
                            if (onUserSelectionQueue.Count == 0)
                                onUserSelectionQueue.Enqueue((dummyResult) => { });
                            isContentDialogOpen = true;
                            // Awaiting ShowAsync keeps the lambda alive until the dialog closes;
                            // cleanup and the next dialog happen in ContentDialog_Closed.
                            await contentDialog.ShowAsync();
                        }
                    }
                    catch (Exception)
                    {
                        AnswerFailedShow();
                    }
                });
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Function to show a message box with spicified button options
        /// </summary>
        /// <param name="title">Title of the message box</param>
        /// <param name="content">Content of the message box</param>
        /// <param name="primaryButtonText">Text for the primary button in the message box</param>
        /// <param name="secondaryButtonText">Text for the secondary button in the message box. Pass null if only primary button should be shown</param>
        public static void MessageBox(string title, string content, string primaryButtonText, string secondaryButtonText)
        {
            try
            {
                mainWindow.Content.DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        contentDialog.XamlRoot = mainWindow.Content.XamlRoot;
                        // Same queuing as the two-argument overload, but it stores the caller's
                        // button texts instead of the defaults.
                        if (isContentDialogOpen)
                        {
                            titleQueue.Enqueue(title);
                            contentQueue.Enqueue(content);
                            primaryTextQueue.Enqueue(primaryButtonText);
                            secondaryTextQueue.Enqueue(secondaryButtonText);
                            onUserSelectionQueue.Enqueue((dummyResult) => { });
                        }
                        else
                        {
                            contentDialog.Title = title;
                            contentDialog.Content = content;
                            contentDialog.PrimaryButtonText = primaryButtonText;
                            // A null secondary text hides the secondary button, which gives a
                            // single-button dialog.
                            contentDialog.SecondaryButtonText = secondaryButtonText;
                            if (onUserSelectionQueue.Count == 0)
                                onUserSelectionQueue.Enqueue((dummyResult) => { });
                            isContentDialogOpen = true;
                            await contentDialog.ShowAsync();
                        }
                    }
                    catch (Exception)
                    {
                        AnswerFailedShow();
                    }
                });
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Function to show a message box with callback of user selection
        /// </summary>
        /// <param name="title">Title of the message box</param>
        /// <param name="content">Content of the message box</param>
        /// <param name="onUserSelection">Callback that will be called once the user selects one of the choices</param>
        public static void MessageBox(string title, string content, Action<ContentDialogResult> onUserSelection)
        {
            try
            {
                mainWindow.Content.DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        contentDialog.XamlRoot = mainWindow.Content.XamlRoot;
                        if (isContentDialogOpen)
                        {
                            titleQueue.Enqueue(title);
                            contentQueue.Enqueue(content);
                            primaryTextQueue.Enqueue(primaryTextDefault);
                            secondaryTextQueue.Enqueue(secondaryTextDefault);
                            // The caller's callback is queued at the same position as its texts,
                            // so it receives the result of its own dialog.
                            onUserSelectionQueue.Enqueue(onUserSelection);
                        }
                        else
                        {
                            contentDialog.Title = title;
                            contentDialog.Content = content;
                            contentDialog.PrimaryButtonText = primaryTextDefault;
                            contentDialog.SecondaryButtonText = secondaryTextDefault;
                            if (onUserSelectionQueue.Count == 0)
                                onUserSelectionQueue.Enqueue(onUserSelection);
                            isContentDialogOpen = true;
                            await contentDialog.ShowAsync();
                        }
                    }
                    catch (Exception)
                    {
                        AnswerFailedShow();
                    }
                });
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Function to show a message box with callback of user selection and also specified button options
        /// </summary>
        /// <param name="title">Title of the message box</param>
        /// <param name="content">Content of the message box</param>
        /// <param name="primaryButtonText">Text for the primary button in the message box</param>
        /// <param name="secondaryButtonText">Text for the secondary button in the message box. Pass null if only primary button should be shown</param>
        /// <param name="onUserSelection">Callback that will be called once the user selects one of the choices</param>
        public static void MessageBox(string title, string content, string primaryButtonText, string secondaryButtonText, Action<ContentDialogResult> onUserSelection)
        {
            try
            {
                mainWindow.Content.DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        contentDialog.XamlRoot = mainWindow.Content.XamlRoot;
                        if (isContentDialogOpen)
                        {
                            titleQueue.Enqueue(title);
                            contentQueue.Enqueue(content);
                            primaryTextQueue.Enqueue(primaryButtonText);
                            secondaryTextQueue.Enqueue(secondaryButtonText);
                            // Texts and callback are queued together so that all five queues keep
                            // the same order.
                            onUserSelectionQueue.Enqueue(onUserSelection);
                        }
                        else
                        {
                            contentDialog.Title = title;
                            contentDialog.Content = content;
                            contentDialog.PrimaryButtonText = primaryButtonText;
                            contentDialog.SecondaryButtonText = secondaryButtonText;
                            if (onUserSelectionQueue.Count == 0)
                                onUserSelectionQueue.Enqueue(onUserSelection);
                            isContentDialogOpen = true;
                            await contentDialog.ShowAsync();
                        }
                    }
                    catch (Exception)
                    {
                        AnswerFailedShow();
                    }
                });
            }
            catch (Exception)
            {
                
            }
        }
    }
}
