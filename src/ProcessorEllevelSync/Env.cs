/*
 * Keeps the gateway URL and credential constants, builds one DefaultTopClient from them, and
 * converts times to whole Unix seconds.
 */
using Top.Api;

namespace ProcessorEllevelSync
{
    public class Env
    {
        public const string ServerUrl = "http://gw.api.taobao.com/router/rest";
        public const string AppKey = "YOUR_APP_KEY";
        public const string Secret = "YOUR_APP_SECRET";
        public const string SessionKey = "YOUR_SESSION_KEY";
        public const string StoreId = "YOUR_STORE_ID";

        public DefaultTopClient Client { get; }

        public Env()
        {
            // Only the URL, app key and secret go into the client; SessionKey and StoreId are not
            // passed here.
            Client = new DefaultTopClient(ServerUrl, AppKey, Secret);
        }

        /// <summary>
        /// Local and Unspecified times are converted to UTC before subtracting.
        /// </summary>
        public static long ToUnixEpoch(System.DateTime time)
        {
            // Dividing by the ticks per second truncates, so 1.5 seconds past epoch gives 1.
            return (time.ToUniversalTime().Ticks - System.DateTime.UnixEpoch.Ticks) / System.TimeSpan.TicksPerSecond;
        }
    }
}
