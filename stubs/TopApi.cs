// Stand-in for the marketplace open-platform SDK (client and base types): nothing calls the
// network. DefaultTopClient answers in-process from the marketplace folder (setting
// MarketplaceFolder, default "marketplace") and appends every call to calls.log there.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Top.Api.Domain;
using Top.Api.Request;
using Top.Api.Response;
using Top.Api.Util;

namespace Top.Api
{
    /// <summary>A request whose answer is a TResponse.</summary>
    public interface ITopRequest<TResponse> where TResponse : TopResponse
    {
    }

    public abstract class TopResponse
    {
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
        public string Body { get; set; }

        public bool IsError
        {
            get { return !string.IsNullOrEmpty(ErrCode); }
        }
    }

    public class DefaultTopClient
    {
        private static readonly object OrderLock = new object();

        /// <summary>The server url and the keys are not used: nothing calls the network.</summary>
        public DefaultTopClient(string serverUrl, string appKey, string appSecret)
        {
        }

        /// <summary>
        /// The session argument is ignored in this stub, whereas the real client sends it with the
        /// call so the platform can authorize it.
        /// </summary>
        public T Execute<T>(ITopRequest<T> request, string session) where T : TopResponse
        {
            string folder = StubFiles.Folder("MarketplaceFolder", "marketplace");
            T response = (T)Answer(request, folder);

            string json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatString = "yyyy-MM-dd HH:mm:ss"
            });
            string outcome = response.IsError ? "ERROR: " + StubFiles.OneLine(response.ErrMsg) : "OK";
            StubFiles.AppendLine(Path.Combine(folder, "calls.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{request.GetType().Name}\t{json}\t{outcome}");
            return response;
        }

        private static TopResponse Answer(object request, string folder)
        {
            // Only the request types listed here get an answer, and any other throws
            // NotSupportedException, whereas the real SDK client sends every request to the server
            // and returns the server's response.
            switch (request)
            {
                case LocalOrderInfoRequest r:
                    return OrderInfo(r, folder);
                case LocalOrderSellerresponseRequest r:
                    return SellerResponse(r, folder);
                case RefundsReceiveGetRequest r:
                    return ReceivedRefunds(r, folder);
                case RefundGetRequest r:
                    return OneRefund(r, folder);
                case LifeDaojiaServiceServantSchedulingPushRequest _:
                    return Pushed(new LifeDaojiaServiceServantSchedulingPushResponse());
                case LifeDaojiaServiceCityPushRequest _:
                    return Pushed(new LifeDaojiaServiceCityPushResponse());
                case LifeDaojiaServiceBizPushRequest _:
                    return Pushed(new LifeDaojiaServiceBizPushResponse());
                case LifeDaojiaServiceItemPricePushRequest _:
                    return Pushed(new LifeDaojiaServiceItemPricePushResponse());
                case LifeDaojiaServiceServantPushRequest _:
                    return Pushed(new LifeDaojiaServiceServantPushResponse());
                default:
                    throw new NotSupportedException("No stand-in answer for " + request.GetType().Name);
            }
        }

        private static string OrderPath(string folder, long? orderId)
        {
            return Path.Combine(folder, "orders", orderId + ".json");
        }

        private static LocalOrderInfoResponse OrderInfo(LocalOrderInfoRequest request, string folder)
        {
            var response = new LocalOrderInfoResponse();
            string path = OrderPath(folder, request.MainOrderId);
            lock (OrderLock)
            {
                if (!File.Exists(path))
                {
                    return Fail(response, "isv.order-not-exist", $"order {request.MainOrderId} does not exist");
                }
                response.Model = File.ReadAllText(path);
            }
            response.Body = response.Model;
            return response;
        }

        private static LocalOrderSellerresponseResponse SellerResponse(LocalOrderSellerresponseRequest request, string folder)
        {
            var response = new LocalOrderSellerresponseResponse();
            string path = OrderPath(folder, request.TaobaoOrderId);
            lock (OrderLock)
            {
                if (!File.Exists(path))
                {
                    return Fail(response, "isv.order-not-exist", $"order {request.TaobaoOrderId} does not exist");
                }
                JObject order;
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))))
                {
                    // Strings stay as written, dates included.
                    reader.DateParseHandling = DateParseHandling.None;
                    order = JObject.Load(reader);
                }
                if (!(order["sellerResponses"] is JArray responses))
                {
                    responses = new JArray();
                    order["sellerResponses"] = responses;
                }
                responses.Add(new JObject
                {
                    ["orderActionType"] = request.OrderActionType,
                    ["orderStatusModifiedTime"] = request.OrderStatusModifiedTime,
                    ["attributeParams"] = request.AttributeParams
                });
                // Unlike the real service, which records the seller's action on the platform, this
                // stub appends it to the sellerResponses array in the order's own file. A later
                // order-info call for the same order then returns that entry in its Model.
                File.WriteAllText(path, order.ToString(Formatting.Indented));
            }
            response.Body = new JObject
            {
                ["success"] = true,
                ["taobaoOrderId"] = request.TaobaoOrderId,
                ["orderActionType"] = request.OrderActionType
            }.ToString(Formatting.None);
            return response;
        }

        /// <summary>Every stored refund, ordered by file name, with the text of its file.</summary>
        private static List<KeyValuePair<Refund, string>> StoredRefunds(string folder)
        {
            var refunds = new List<KeyValuePair<Refund, string>>();
            string dir = Path.Combine(folder, "refunds");
            if (!Directory.Exists(dir))
            {
                return refunds;
            }
            foreach (string path in Directory.GetFiles(dir, "*.json").OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
            {
                string text = File.ReadAllText(path);
                refunds.Add(new KeyValuePair<Refund, string>(JsonConvert.DeserializeObject<Refund>(text), text));
            }
            return refunds;
        }

        /// <summary>A refund file that cannot be read answers a service error.</summary>
        private static RefundsReceiveGetResponse ReceivedRefunds(RefundsReceiveGetRequest request, string folder)
        {
            List<KeyValuePair<Refund, string>> stored;
            try
            {
                stored = StoredRefunds(folder);
            }
            catch (JsonException e)
            {
                return Fail(new RefundsReceiveGetResponse(), "isp.remote-service-error", e.Message);
            }
            var matching = stored.Select(r => r.Key).Where(r =>
            {
                if (!string.IsNullOrEmpty(request.Status) && r.Status != request.Status)
                {
                    return false;
                }
                if (request.StartModified == null && request.EndModified == null)
                {
                    return true;
                }
                if (!TryParseTime(r.Modified, out DateTime modified))
                {
                    return false;
                }
                return (request.StartModified == null || modified >= request.StartModified)
                    && (request.EndModified == null || modified <= request.EndModified);
            }).ToList();

            int pageSize = (int)(request.PageSize ?? 40);
            int skip = (int)((request.PageNo ?? 1) - 1) * pageSize;
            var refunds = matching.Skip(skip).Take(pageSize).ToList();
            return new RefundsReceiveGetResponse
            {
                Refunds = refunds,
                HasNext = skip + pageSize < matching.Count,
                Body = JsonConvert.SerializeObject(refunds)
            };
        }

        private static RefundGetResponse OneRefund(RefundGetRequest request, string folder)
        {
            var response = new RefundGetResponse();
            foreach (var refund in StoredRefunds(folder))
            {
                if (request.RefundId != null && refund.Key.RefundId == request.RefundId)
                {
                    response.Body = refund.Value;
                    return response;
                }
            }
            return Fail(response, "isv.refund-not-exist", $"refund {request.RefundId} does not exist");
        }

        private static T Pushed<T>(T response) where T : TopResponse
        {
            response.Body = "{\"success\":true}";
            return response;
        }

        private static T Fail<T>(T response, string code, string message) where T : TopResponse
        {
            response.ErrCode = code;
            response.ErrMsg = message;
            response.Body = new JObject { ["code"] = code, ["msg"] = message }.ToString(Formatting.None);
            return response;
        }

        private static bool TryParseTime(string text, out DateTime time)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
        }
    }
}

namespace Top.Api.Util
{
    /// <summary>Folders named by settings, and line appends that are safe from several threads.</summary>
    internal static class StubFiles
    {
        private static readonly object AppendLock = new object();

        /// <summary>The folder named by the setting (read now, not cached), relative to the current directory.</summary>
        public static string Folder(string setting, string fallback)
        {
            string value = ConfigurationManager.AppSettings[setting];
            return Path.GetFullPath(string.IsNullOrWhiteSpace(value) ? fallback : value);
        }

        public static void AppendLine(string path, string line)
        {
            lock (AppendLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        public static string OneLine(string text)
        {
            return (text ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }
    }
}
