// Stand-in for the SMS vendor: no message leaves the machine. Each message is appended as one line
// "time<TAB>phone<TAB>flag<TAB>content" to sms.txt in the outbox folder (setting OutboxFolder,
// default "outbox").
using System;
using System.IO;
using Top.Api.Util;

namespace BELVADEX.Caller.Framework.Utils
{
    public class SMS
    {
        public static SMS Instance { get; } = new SMS();

        public void SendSMS(string phone, string content, bool flag)
        {
            string path = Path.Combine(StubFiles.Folder("OutboxFolder", "outbox"), "sms.txt");
            StubFiles.AppendLine(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{phone}\t{flag}\t{StubFiles.OneLine(content)}");
        }
    }
}
