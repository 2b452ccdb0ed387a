/*
 * Holds the fixed settings for the Taobao life sync: the gateway and message-channel endpoints,
 * the app credentials, and lookup tables that map service kinds and cities to internal ids. The
 * default client and agent are not cached; each read of either property resolves a repository from
 * the Ninject kernel and queries it again.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DomainModel.Aggregate;
using DomainModel.Repository;
using BELVADEX.Caller.DI;
using Ninject;

namespace ProcessorTaolifeSync
{
    class Config
    {
        /// <summary>
        /// 淘宝接口URL
        /// </summary>
        public const string Server = "http://gw.api.taobao.com/router/rest";

        /// <summary>
        /// 淘宝生活AppKey
        /// </summary>
        public const string AppKey = "YOUR_APP_KEY";

        /// <summary>
        /// 淘宝生活Secret
        /// </summary>
        public const string Sercret = "YOUR_APP_SECRET";

        /// <summary>
        /// 淘宝生活TMC
        /// </summary>
        public const string Tmc = "ws://mc.api.taobao.com/";


        /// <summary>
        /// 默认客户端
        /// </summary>
        public static Client DefaultClient
        {
            get
            {
                // First throws if no client has this phone number, so that client record must
                // exist before the service uses it.
                return Ioc.Kernel.Get<IClientRepository>().First(r => r.PhoneNumber == "4008262056");
            }
        }

        public static Agent DefaultAgent
        {
            get
            {
                // Returns whichever enabled agent the repository yields first; no ordering is
                // applied here.
                return Ioc.Kernel.Get<IAgentRepository>().First(r => r.Status == AgentStatus.Enabled);
            }
        }

        /// <summary>
        /// 生活 - 家政服务类典 
        /// </summary>
        public static readonly Dictionary<long, int> ServiceTypeDictionary = new Dictionary<long, int>{
            {0,5},        //临时保洁
            {100, 5},     //钟点工
            {200, 733},   //月嫂
        };
    
        /// <summary>
        /// 推送城市里面 把所有的家政人员 当做这个 客服。
        /// </summary>
        public static readonly Dictionary<long, long> CityServantDict = new Dictionary<long, long>() { 
           { 330100, 8888880991 }
        };

    }
}
