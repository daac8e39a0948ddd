// Stand-in for the host program's user-interface side that the parts' wizard pages use: the wizard
// page base class and its state, commands, message boxes, the view base class, translations and
// help topics. Translations give back their key.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Views
{
    /// <summary>What the timeline editor wizard edits: the timeline being edited, and what was added or changed.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public List<Timeline> AddedTimelines { get; } = new();

        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public TState State { get; set; }

        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set
            {
                _showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract WizardModel<TState> GetNextPage();

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        protected virtual void OnCancel()
        {
        }

        /// <summary>How the page asked the wizard to close, if it did.</summary>
        public MessageButtons? CloseResult { get; private set; }

        protected void OnCloseRequested(MessageButtons result) => CloseResult = result;

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>Base class of the parts' views.</summary>
    public class ViewControl : UserControl
    {
    }

    public static class ViewHelper
    {
        public static MessageButtons ShowMessage(Window owner, string title, string message, MessageButtons buttons)
        {
            MessageBox.Show(owner, message, title);
            return buttons;
        }

        public static void ShowError(Window owner, Exception exception) => MessageBox.Show(owner, exception.Message);
    }
}

namespace Finkit.ManicTime.Common.Core
{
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

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Gives back the key: this source holds no translations.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    /// <summary>Help topics of the host's web site.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Gives back the key: this source holds no translations.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}
