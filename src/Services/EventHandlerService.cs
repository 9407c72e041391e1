/*
 * Wires UI events to app behaviour: a banner context menu, a battery indicator text and cursor
 * changes for an error-grid button. The constructor resolves the settings service from the default
 * Ioc container, and SetControls must run before any handler fires, because every handler works on
 * the controls it stores. Battery report updates are moved onto the window's dispatcher queue
 * before the text block is touched, and any failure while building the text blanks it.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;

namespace Dalvetra.Services
{
    public class EventHandlerService
    {
        private Window window;
        private Microsoft.UI.Xaml.Controls.Image bannerImage;
        private Microsoft.UI.Xaml.Controls.TextBlock batteryIconTextBlock;
        private Microsoft.UI.Xaml.Controls.MenuFlyout ctxMenu;
        private Microsoft.UI.Xaml.Controls.MenuFlyoutItem hideSettings;
        private Dalvetra.CustomControls.ButtonChangeCursor errorGridButton;
        AppSettingsService AppSettingsSrv;
        /// <summary>
        /// GetRequiredService throws if AppSettingsService was not registered in Ioc.Default before
        /// this object is created.
        /// </summary>
        public EventHandlerService() 
        {
            AppSettingsSrv = Ioc.Default.GetRequiredService<AppSettingsService>();
        }
        /// <summary>
        /// Only stores the references; handlers called before this would dereference null fields.
        /// </summary>
        public void SetControls(TextBlock textBlock, Microsoft.UI.Xaml.Controls.Image image, Microsoft.UI.Xaml.Controls.MenuFlyout menuFlyout, Microsoft.UI.Xaml.Controls.MenuFlyoutItem menuFlyoutItem, Window window, Dalvetra.CustomControls.ButtonChangeCursor errorGridButton)
        {
            bannerImage = image;
            batteryIconTextBlock = textBlock;
            ctxMenu = menuFlyout;
            hideSettings = menuFlyoutItem;
            this.window = window;
            this.errorGridButton = errorGridButton;
        }
        /// <summary>
        /// The settings-item text depends on whether the "HideSettings" setting is non-empty, so
        /// the menu shows the action that would flip its current state. Outside assigned access the
        /// item is collapsed, and nothing here makes it visible again.
        /// </summary>
        public void Banner_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {
            if (AppSettingsSrv.IsAssignedAccessEnabled())
            {
                if (AppSettingsSrv.GetSettings("HideSettings").Length != 0)
                {
                    hideSettings.Text = "Show settings button";
                }
                else
                {
                    hideSettings.Text = "Hide settings button";
                }
            }
            else
            {
                hideSettings.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            // Opens the flyout at the tap point, measured relative to the banner image; marking
            // the event handled stops it from bubbling to parent elements.
            ctxMenu.ShowAt(bannerImage, e.GetPosition(bannerImage));
            e.Handled = true;
        }
        /// <summary>
        /// The battery raises this off the UI thread, so the update is queued onto the window's
        /// dispatcher before the TextBlock is set; the TryEnqueue result is ignored.
        /// </summary>
        public void AggregateBatteryOnReportUpdated(Windows.Devices.Power.Battery sender, object args)
        {
            window.Content.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                try
                {
                    batteryIconTextBlock.Text = BatteryStatusIcon(sender);
                    return;
                }
                catch
                {
                    // Catches exceptions from BatteryStatusIcon, such as an OverflowException when
                    // the capacity ratio is NaN or infinite (for example a full-charge capacity of
                    // 0), and shows an empty string instead.
                    batteryIconTextBlock.Text = "";
                }
            });
        }
        string BatteryStatusIcon(Windows.Devices.Power.Battery aggBattery)
        {
            var report = aggBattery.GetReport();
            // Either capacity being null means no ratio can be computed, so the indicator is left
            // blank.
            if (report.FullChargeCapacityInMilliwattHours == null || report.RemainingCapacityInMilliwattHours == null)
            {
                return "";
            }
            double remainingCapacityPercentage = Convert.ToDouble(report.RemainingCapacityInMilliwattHours) / Convert.ToDouble(report.FullChargeCapacityInMilliwattHours);
            // Maps the ratio to buckets 0–10 by scaling by 10.3 and rounding to nearest:
            // 4000/10000 gives 0.4*103/10 = 4.12, so bucket 4; a full battery gives 10.3, so
            // bucket 10. A ratio above about 1.019 reaches 11 and falls to default.
            switch (Convert.ToInt32((remainingCapacityPercentage*103)/10))
            {
                case 0:
                    // Each bucket returns one of two strings, chosen by a positive charge rate; a
                    // null or non-positive ChargeRateInMilliwatts takes the else branch.
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE85A";
                    }
                    else
                    {
                        return "\uE850";
                    }
                case 1:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE85B";
                    }
                    else
                    {
                        return "\uE851";
                    }
                case 2:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE85C";
                    }
                    else
                    {
                        return "\uE852";
                    }
                case 3:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE85D";
                    }
                    else
                    {
                        return "\uE853";
                    }
                case 4:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE85E";
                    }
                    else
                    {
                        return "\uE854";
                    }
                case 5:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE85F";
                    }
                    else
                    {
                        return "\uE855";
                    }
                case 6:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE860";
                    }
                    else
                    {
                        return "\uE856";
                    }
                case 7:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE861";
                    }
                    else
                    {
                        return "\uE857";
                    }
                case 8:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE862";
                    }
                    else
                    {
                        return "\uE858";
                    }
                case 9:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uE83E";
                    }
                    else
                    {
                        return "\uE859";
                    }
                case 10:
                    if (report.ChargeRateInMilliwatts > 0)
                    {
                        return "\uEA93";
                    }
                    else
                    {
                        return "\uE83F";
                    }
                // Also covers negative results, which would need a negative remaining capacity.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Sets the hand cursor while the pointer is over the button; the exit handler below sets
        /// the arrow back.
        /// </summary>
        public void ErrorGridButton_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            errorGridButton.ChangeCursor(InputSystemCursor.Create(InputSystemCursorShape.Hand));
        }
        public void ErrorGridButton_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            errorGridButton.ChangeCursor(InputSystemCursor.Create(InputSystemCursorShape.Arrow));
        }
    }
}
