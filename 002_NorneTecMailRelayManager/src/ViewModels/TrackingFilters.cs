/*
 * Items for the tracking filters: a selectable day and a checkable event type that reports changes
 * and shows a count for its type in its label.
 */
using System;
using System.Windows.Threading;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal sealed class DayOption
    {
        public DateTime DayUtc { get; set; }

        public string Text
        {
            get
            {
                // The "(today)" mark compares with the current UTC date, so it follows UTC days,
                // not local ones.
                return DayUtc.ToString("ddd, yyyy-MM-dd") + (DayUtc == DateTime.UtcNow.Date ? "  (today)" : "");
            }
        }

        public override string ToString() { return Text; }
    }

    internal sealed class EventFilter : ObservableObject
    {
        private bool _isChecked = true;
        private int _count;
        private readonly Action _changed;
        public EventFilter(string type, Action changed)
        {
            Type = type;
            _changed = changed;
        }

        public string Type { get; }
        public bool IsChecked
        {
            get { return _isChecked; }
            // Only a real change runs the callback given to the constructor.
            set { if (Set(ref _isChecked, value)) _changed(); }
        }

        public int Count
        {
            get { return _count; }
            set { if (Set(ref _count, value)) OnPropertyChanged("Label"); }
        }

        public string DisplayName
        {
            get
            {
                if (Type == "Ndr")
                    return "NDR";
                if (Type == "Dsn")
                    return "Delay DSN";
                return Type;
            }
        }

        public string Label
        {
            // Example: Type "Ndr" with Count 1234 shows "NDR", two spaces and the count in N0
            // format; a zero count shows the name alone.
            get { return Count > 0 ? DisplayName + "  " + Count.ToString("N0") : DisplayName; }
        }

        public void SetSilently(bool value)
        {
            // Changes the check without running the callback, while still notifying bindings.
            _isChecked = value;
            OnPropertyChanged("IsChecked");
        }
    }
}
