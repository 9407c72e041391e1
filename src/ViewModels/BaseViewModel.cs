using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalvetra.ViewModels
{
    /// <summary>
    /// Observable base of the view models; IsNotBusy follows IsBusy.
    /// </summary>
    public partial class BaseViewModel : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        private bool isBusy;

        public bool IsNotBusy => !IsBusy;
    }
}
