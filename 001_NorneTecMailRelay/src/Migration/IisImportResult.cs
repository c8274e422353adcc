/*
 * Carries an imported relay configuration together with the warnings gathered while importing it.
 */
using System.Collections.Generic;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Migration
{
    public sealed class IisImportResult
    {
        public RelayConfig Config { get; set; }
        public List<string> Warnings { get; } = new List<string>();
    }
}
