// Stand-in for the marketplace open-platform SDK (responses and domain types): the answers the
// stand-in DefaultTopClient fills from the marketplace folder.
using System.Collections.Generic;
using Top.Api.Domain;

namespace Top.Api.Response
{
    public class RefundsReceiveGetResponse : TopResponse
    {
        public List<Refund> Refunds { get; set; } = new List<Refund>();
        public bool HasNext { get; set; }
    }

    /// <summary>
    /// Empty in this stub, unlike the SDK's answer, which carries the refund that was asked for.
    /// Nothing about the refund can be read from it here.
    /// </summary>
    public class RefundGetResponse : TopResponse
    {
    }

    public class LocalOrderSellerresponseResponse : TopResponse
    {
        public LocalOrderSellerresponseResponse()
        {
        }
    }

    public class LocalOrderInfoResponse : TopResponse
    {
        /// <summary>The order-info model as JSON text.</summary>
        public string Model { get; set; }
    }

    public class LifeDaojiaServiceServantSchedulingPushResponse : TopResponse
    {
    }

    public class LifeDaojiaServiceCityPushResponse : TopResponse
    {
    }

    public class LifeDaojiaServiceBizPushResponse : TopResponse
    {
    }

    public class LifeDaojiaServiceItemPricePushResponse : TopResponse
    {
    }

    public class LifeDaojiaServiceServantPushResponse : TopResponse
    {
    }
}

namespace Top.Api.Domain
{
    public class Refund
    {
        public long Tid { get; set; }
        public long RefundId { get; set; }
        public string RefundFee { get; set; }
        public string Status { get; set; }
        public string Payment { get; set; }
        public string Address { get; set; }
        public string AlipayNo { get; set; }
        public string BuyerNick { get; set; }
        public string Attribute { get; set; }
        public string CompanyName { get; set; }
        public string Created { get; set; }
        public string Desc { get; set; }
        public string GoodReturnTime { get; set; }
        public string GoodStatus { get; set; }
        public string Modified { get; set; }
        public string OperationContraint { get; set; }
        public string OrderStatus { get; set; }
        public string OuterId { get; set; }
        public string Price { get; set; }
        public string Reason { get; set; }
        public string RefundPhase { get; set; }
        public string SellerNick { get; set; }
        public string ShippingType { get; set; }
        public string Sid { get; set; }
        public string Sku { get; set; }
        public string SkuInfo { get; set; }
        public string SplitSellerFee { get; set; }
        public string SplitTaobaoFee { get; set; }
        public string Title { get; set; }
        public string TotalFee { get; set; }
        public long AdvanceStatus { get; set; }
        public long CsStatus { get; set; }
        public long Num { get; set; }
        public long Oid { get; set; }
        public long RefundVersion { get; set; }
        public bool HasGoodReturn { get; set; }
        public RefundRemindTimeout RefundRemindTimeout { get; set; }
    }

    public class RefundRemindTimeout
    {
        public bool ExistTimeout { get; set; }
        public long RemindType { get; set; }
        public string Timeout { get; set; }
    }
}
