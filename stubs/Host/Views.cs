// Stand-in for the host application's WPF client: the view base class, the wizard page model and
// its state, message boxes, commands, translations and client colours.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>Base of the plug-ins' views.</summary>
    public class ViewControl : UserControl
    {
    }

    /// <summary>One page of a wizard that works on a shared state.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised when the page asks its window to close with the given answer.</summary>
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; } = new();
        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        /// <summary>What the wizard window calls when the user presses its cancel button.</summary>
        public void Cancel() => OnCancel();

        protected virtual void OnCancel() => OnCloseRequested(MessageButtons.Cancel);

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>Makes a new timeline of a registered timeline type.</summary>
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceAddress);
    }

    /// <summary>The timeline wizard's state: the timeline being edited, or the ones it adds.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public void AddTimeline(Timeline timeline)
        {
        }

        public void UpdateTimeline(Timeline timeline)
        {
        }
    }

    public static class ViewHelper
    {
        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                ShowMessage(owner, error.Message, error.GetType().Name, MessageButtons.Ok);
        }

        public static void ShowMessage(Window owner, string message, string caption, MessageButtons buttons)
        {
            var button = buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel;
            if (owner != null)
                MessageBox.Show(owner, message, caption, button);
            else
                MessageBox.Show(message, caption, button);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    /// <summary>A command that runs an action while <see cref="CanExecute"/> is set.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private bool _canExecute = true;

        public DelegateCommand(Action execute) => _execute = execute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => _canExecute;

        public void Execute(object parameter) => _execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Translations by key; this stand-in holds no translations and answers with the key.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    /// <summary>Keys of the host's messages.</summary>
    public static class Msg
    {
        public const string AccountSetupWizard_Name_ExchangeCalendar = nameof(AccountSetupWizard_Name_ExchangeCalendar);
        public const string NewSourceTimelineDefaultName = nameof(NewSourceTimelineDefaultName);
        public const string Exchange_NoCalendarsSelectedWarningMessage = nameof(Exchange_NoCalendarsSelectedWarningMessage);
        public const string Common_Message = nameof(Common_Message);
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
