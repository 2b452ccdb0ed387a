// Stand-in for the marketplace message channel client (TMC): nothing calls the network. Connect
// watches the tmc/ folder under the marketplace folder; each *.json file dropped there is moved to
// tmc/done/ and raised as one message (topic = file name, content = file text).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Top.Api.Util;

namespace Top.Tmc
{
    public class Message
    {
        public string Topic { get; set; }
        public string Content { get; set; }
    }

    /// <summary>The delivery status of a message; the stand-in keeps none.</summary>
    public class MessageStatus
    {
    }

    public class MessageArgs : EventArgs
    {
        public MessageArgs(Message message, MessageStatus status)
        {
            Message = message;
        }

        public Message Message { get; }
    }

    public class TmcClient
    {
        private const int PollMilliseconds = 500;
        // A file younger than this may still be being written; it is taken on a later poll.
        private static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(200);

        private readonly object gate = new object();
        private CancellationTokenSource polling;

        /// <summary>The keys and the group are not used: nothing calls the network.</summary>
        public TmcClient(string appKey, string appSecret, string groupName)
        {
        }

        public event EventHandler<MessageArgs> OnMessage;

        /// <summary>Starts watching the tmc/ folder. The uri is not used; a second Connect does nothing.</summary>
        public void Connect(string uri)
        {
            lock (gate)
            {
                if (polling != null)
                {
                    return;
                }
                polling = new CancellationTokenSource();
                var token = polling.Token;
                var poller = new System.Threading.Thread(() => Poll(token))
                {
                    IsBackground = true,
                    Name = "TmcClient poller"
                };
                poller.Start();
            }
        }

        /// <summary>Stops watching. Messages already raised run on.</summary>
        public void Close()
        {
            lock (gate)
            {
                polling?.Cancel();
                polling = null;
            }
        }

        private void Poll(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    DeliverWaitingFiles(token);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Console.Error.WriteLine("TmcClient: " + e.Message);
                }
                token.WaitHandle.WaitOne(PollMilliseconds);
            }
        }

        private void DeliverWaitingFiles(CancellationToken token)
        {
            string folder = Path.Combine(StubFiles.Folder("MarketplaceFolder", "marketplace"), "tmc");
            string done = Path.Combine(folder, "done");
            Directory.CreateDirectory(done);
            var files = Directory.GetFiles(folder, "*.json").OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal);
            foreach (string path in files)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < SettleTime)
                {
                    continue;
                }
                string target = Path.Combine(done, Path.GetFileName(path));
                File.Move(path, target, true);
                var message = new Message
                {
                    Topic = Path.GetFileNameWithoutExtension(path),
                    Content = File.ReadAllText(target)
                };
                Raise(new MessageArgs(message, null));
            }
        }

        private void Raise(MessageArgs args)
        {
            var handler = OnMessage;
            if (handler == null)
            {
                return;
            }
            // Each message runs on a pool task of its own: a handler may sleep for minutes.
            System.Threading.Tasks.Task.Run(() => handler(this, args));
        }
    }
}
