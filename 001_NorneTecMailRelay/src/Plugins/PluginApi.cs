using System.Collections.Generic;

namespace NorneTec.MailRelay.Plugins
{
    /// <summary>A plugin's verdict. Continue (= Allow) lets the message or command through.</summary>
    public enum PluginAction
    {
        Continue = 0,
        Allow = Continue,
        Reject,
        Defer
    }

    /// <summary>A message plugin; derive from <see cref="MessagePluginBase"/> to override single steps.</summary>
    public interface IMessagePlugin
    {
        void Initialize(PluginContext context);
        PluginResult OnConnect(PluginSession session);
        PluginResult OnMailFrom(PluginSession session, string sender);
        PluginResult OnRcptTo(PluginSession session, string sender, string recipient);
        PluginResult OnMessage(PluginMessage message);
    }

    /// <summary>The message headers as a plugin sees and changes them.</summary>
    public interface IPluginHeaders
    {
        IReadOnlyList<KeyValuePair<string, string>> All { get; }
        string Get(string name);
        IReadOnlyList<string> GetAll(string name);
        void Set(string name, string value);
        void Add(string name, string value);
        void Remove(string name);
    }
}
