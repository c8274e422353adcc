/*
 * Gives each plugin hook a default that returns PluginResult.Continue, and makes Initialize keep
 * the context, so a plugin overrides only the steps it handles.
 */
namespace NorneTec.MailRelay.Plugins {
    /// <summary>Optional base class: override only the steps a plugin cares about.</summary>
    public abstract class MessagePluginBase : IMessagePlugin {
        protected PluginContext Context { get; private set; }
        /// <summary>
        /// An override that skips base.Initialize leaves Context null.
        /// </summary>
        public virtual void Initialize(PluginContext context) { Context = context; }
        public virtual PluginResult OnConnect(PluginSession session) { return PluginResult.Continue; }
        public virtual PluginResult OnMailFrom(PluginSession session, string sender) { return PluginResult.Continue; }
        public virtual PluginResult OnRcptTo(PluginSession session, string sender, string recipient) { return PluginResult.Continue; }
        public virtual PluginResult OnMessage(PluginMessage message) { return PluginResult.Continue; }
        protected MessagePluginBase() { }
    }
}
