// Stand-in for the app push service: nothing is pushed. Each notice is appended as one line
// "time<TAB>audience<TAB>title<TAB>content" to push.txt in the outbox folder (setting OutboxFolder,
// default "outbox").
using System;
using System.IO;
using Top.Api.Util;

namespace BELVADEX.Caller.Framework.Utils
{
    public class AppPush
    {
        public static AppPush Instance { get; } = new AppPush();

        public void Push(string audience, string title, string content)
        {
            string path = Path.Combine(StubFiles.Folder("OutboxFolder", "outbox"), "push.txt");
            StubFiles.AppendLine(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{audience}\t{StubFiles.OneLine(title)}\t{StubFiles.OneLine(content)}");
        }
    }
}
