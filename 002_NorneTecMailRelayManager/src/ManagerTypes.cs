using System.Windows;

namespace NorneTec.MailRelay.Manager
{
    /// <summary>The pages of the navigation rail. The order is the index into MainViewModel.NavItems.</summary>
    public enum Page { Dashboard, Servers, Certificates, Queue, Tracking, Folders, About }

    /// <summary>Colour meaning of a status value; the views map it to a brush.</summary>
    public enum Tone
    {
        Idle,
        Ok,
        Warn,
        Danger,
        Accent
    }

    public enum ServiceStateKind { Unknown, NotInstalled, Stopped, StartPending, StopPending, Running, Paused }

    public enum SaveChoice { Save, Discard, Cancel }

    public enum DialogKind { Info, Question, Warning, Error }

    /// <summary>The tabs of the virtual server editor, in the order of the view's tab items.</summary>
    public enum ServerTab { General, Access, Messages, Delivery, Domains, Protection, Rewrite, Dkim, Ldap }

    /// <summary>How a certificate reference names its certificate (the editor's choice; the file stores the filled field).</summary>
    public enum CertificateMode { None, Thumbprint, Subject }

    /// <summary>The dialogs the view models show; implemented by the main window.</summary>
    internal interface IDialogs
    {
        Window Owner { get; }
        bool Confirm(string title, string message, string okText, bool danger = false);
        bool ConfirmWithOption(string title, string message, string okText, bool danger, string optionText, ref bool option);
        void Error(string title, string message);
        void Info(string title, string message);
        SaveChoice AskSaveChanges();
        /// <summary>Returns the index of the clicked button; any other index when the dialog was closed.</summary>
        int Choose(DialogKind kind, string title, string message, string[] buttons, int primary);
        void ShowText(string title, string message, string text);
        /// <summary>Returns null when cancelled.</summary>
        string Prompt(string title, string message, string value, string okText);
    }

    /// <summary>An editor of a stored secret: after a save, the saved value becomes its baseline.</summary>
    internal interface ISecretBaseline
    {
        void AcceptSaved();
    }

    /// <summary>A view that knows about input its bindings could not take over (null = none).</summary>
    internal interface IBindingErrorProbe
    {
        string FirstBindingError();
    }

    /// <summary>One entry of the navigation rail.</summary>
    internal sealed class NavItem : ObservableObject
    {
        private string _badge = "";

        public NavItem(Page page, string title, string glyph)
        {
            Page = page;
            Title = title;
            Glyph = glyph;
        }

        public Page Page { get; }
        public string Title { get; }
        public string Glyph { get; }

        public string Badge
        {
            get { return _badge; }
            set { Set(ref _badge, value); }
        }
    }
}
