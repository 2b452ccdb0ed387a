// Stand-in for the marketplace open-platform SDK (requests): plain property bags; the stand-in
// DefaultTopClient answers each one from the marketplace folder.
using System;
using Top.Api.Response;

namespace Top.Api.Request
{
    /// <summary>
    /// Only the values are carried here: the SDK's request classes also give their API method name
    /// and check their required parameters before a call, which these do not.
    /// </summary>
    public class RefundsReceiveGetRequest : ITopRequest<RefundsReceiveGetResponse>
    {
        public string Fields { get; set; }
        public string Status { get; set; }
        public bool? UseHasNext { get; set; }
        public long? PageSize { get; set; }
        public long? PageNo { get; set; }
        public DateTime? StartModified { get; set; }
        public DateTime? EndModified { get; set; }
    }

    public class RefundGetRequest : ITopRequest<RefundGetResponse>
    {
        public long? RefundId { get; set; }
        public string Fields { get; set; }
    }

    public class LocalOrderSellerresponseRequest : ITopRequest<LocalOrderSellerresponseResponse>
    {
        public long? OrderActionType { get; set; }
        public long? TaobaoOrderId { get; set; }
        public string OrderStatusModifiedTime { get; set; }
        public string AttributeParams { get; set; }
    }

    public class LocalOrderInfoRequest : ITopRequest<LocalOrderInfoResponse>
    {
        public long? MainOrderId { get; set; }
    }

    public class LifeDaojiaServiceServantSchedulingPushRequest : ITopRequest<LifeDaojiaServiceServantSchedulingPushResponse>
    {
        public string CustomId { get; set; }
        public string CalendarList { get; set; }
        public long? Status { get; set; }
        public long? SignTime { get; set; }
    }

    public class LifeDaojiaServiceCityPushRequest : ITopRequest<LifeDaojiaServiceCityPushResponse>
    {
        public long? CityCode { get; set; }
        public long? SignTime { get; set; }
        public long? ServiceId { get; set; }
        public long? Distance { get; set; }
        public long? Status { get; set; }
        public string CityId { get; set; }
        public string Duration { get; set; }
        public long? KindId { get; set; }
        public string CityName { get; set; }
    }

    public class LifeDaojiaServiceBizPushRequest : ITopRequest<LifeDaojiaServiceBizPushResponse>
    {
        public long? Status { get; set; }
        public long? ServiceId { get; set; }
        public long? KindId { get; set; }
        public long? CityCode { get; set; }
        public long? SignTime { get; set; }
        public string CityId { get; set; }
        public string CityName { get; set; }
        public string BizId { get; set; }
        public string BizName { get; set; }
        public string BizInitial { get; set; }
        public string BizRange { get; set; }
    }

    public class LifeDaojiaServiceItemPricePushRequest : ITopRequest<LifeDaojiaServiceItemPricePushResponse>
    {
        public string Prices { get; set; }
        public long? Status { get; set; }
        public long? IsDistrictPrice { get; set; }
        public long? DimType { get; set; }
        public long? CityCode { get; set; }
        public long? SignTime { get; set; }
        public long? ServiceId { get; set; }
        public long? KindId { get; set; }
        public string CityId { get; set; }
    }

    public class LifeDaojiaServiceServantPushRequest : ITopRequest<LifeDaojiaServiceServantPushResponse>
    {
        public long? Status { get; set; }
        public string Customer { get; set; }
        public string CityId { get; set; }
        public long? CityCode { get; set; }
        public string CityName { get; set; }
        public string ServicePoints { get; set; }
        public long? SignTime { get; set; }
    }
}
