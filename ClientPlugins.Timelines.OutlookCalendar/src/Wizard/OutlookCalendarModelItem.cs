/*
 * Holds one Outlook calendar folder and whether it is ticked, as a bindable wizard list item. Each
 * setter raises PropertyChanged only when the value actually changes, so bound controls refresh
 * without redundant notifications.
 */
using ManicTime;

using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    private OutlookCalendarFolder _outlookCalendarFolder;
    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;
        set
        {
            if (_outlookCalendarFolder == value)
            {
                return;
            }

            _outlookCalendarFolder = value;
            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The empty delegate means OnPropertyChanged can invoke the event without a null check, even
    /// when nothing is subscribed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
