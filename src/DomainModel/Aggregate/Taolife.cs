/*
 * Entities for orders arriving from the Taolife channel: the order message with its create-order
 * parameters, its sub-orders, refund orders, exception logs, and the city quotes of offered
 * service lengths. CreateOrderParams and TaolifeRefundRemindTimeout are mapped as complex types,
 * so their values live in the columns of TaolifeOrders and TaolifeRefundOrders rows. The array
 * members of CreateOrderParams are excluded from that mapping.
 */
using System;

namespace DomainModel.Aggregate.Taolife
{
    /// <summary>
    /// 淘生活订单（消息内容），create_order_params 与之同表保存
    /// </summary>
    public class TaolifeOrder
    {
        public long Id { get; set; }
        public long taobao_order_id { get; set; }
        public int order_action_type { get; set; }
        public DateTime order_status_modified_time { get; set; }
        /// <summary>
        /// As a complex-type member this must not be null when the order is saved, because EF6
        /// rejects a null complex value.
        /// </summary>
        public CreateOrderParams create_order_params { get; set; }
    }

    /// <summary>
    /// 下单参数，价格单位为分，duration 单位为分钟
    /// </summary>
    public class CreateOrderParams
    {
        public string phone { get; set; }
        public string city_id { get; set; }
        /// <summary>
        /// A value of 180 minutes equals the 3 hours that TaoLifeQuote.ServiceTime and
        /// ServiceOrder.Total express in hours.
        /// </summary>
        public int duration { get; set; }
        /// <summary>
        /// Example: 12900 fen here is 129.00; the amounts stay integers.
        /// </summary>
        public long after_promotion_order_price { get; set; }
        public long original_order_price { get; set; }
        public long deliver_fee { get; set; }
        public long taobao_store_id { get; set; }
        public string location { get; set; }
        public string remark { get; set; }
        public string street { get; set; }
        public string city { get; set; }
        public string province { get; set; }
        public string district { get; set; }
        public string address { get; set; }
        public string service_time { get; set; }
        public string buyer_name { get; set; }

        /// <summary>
        /// 子订单，单独保存到 TaolifeSubOrders
        /// </summary>
        public TaolifeSubOrder[] items { get; set; }

        /// <summary>
        /// Not mapped, like items, so it is never read back from the database; it carries the same
        /// sub-order fields as TaolifeSubOrder in camelCase.
        /// </summary>
        public CreateOrderItemParamList[] createOrderItemParamList { get; set; }
    }

    public class TaolifeSubOrder
    {
        public long Id { get; set; }
        /// <summary>
        /// Each sub-order row refers to its parent order through this navigation, which is filled
        /// only by Include or by an already tracked parent.
        /// </summary>
        public TaolifeOrder TaolifeOrder { get; set; }
        public string title { get; set; }
        public long discount_fee { get; set; }
        public long taobao_item_id { get; set; }
        public long price { get; set; }
        public int quantity { get; set; }
        public long taobao_sku_id { get; set; }
        public long after_promotion_order_price { get; set; }
        public long taobao_sub_order_id { get; set; }
        public int refund_status { get; set; }
    }

    /// <summary>
    /// 订单详情接口里的子订单
    /// </summary>
    public class CreateOrderItemParamList
    {
        public int refundStatus { get; set; }
        public string title { get; set; }
        public long discountFee { get; set; }
        public long taobaoItemId { get; set; }
        public long price { get; set; }
        public int quantity { get; set; }
        public long taobaoSkuId { get; set; }
        public long afterPromotionOrderPrice { get; set; }
        public long taobaoSubOrderId { get; set; }
    }

    public class TaolifeExceptionLog
    {
        public long Id { get; set; }
        public string Content { get; set; }
        public string FailReason { get; set; }
        public string FailStep { get; set; }
        public long TaoOrderId { get; set; }
        public string Topic { get; set; }
        public int ActionType { get; set; }
        /// <summary>
        /// Not nullable, so an unset value is stored as DateTime.MinValue.
        /// </summary>
        public DateTime LogUpdateTime { get; set; }
    }

    /// <summary>
    /// 淘宝退款单
    /// </summary>
    public class TaolifeRefundOrder
    {
        public long Id { get; set; }
        public long Tid { get; set; }
        public long RefundId { get; set; }
        /// <summary>
        /// The money and time fields of this class are strings, so sums or comparisons need parsing
        /// first.
        /// </summary>
        public string RefundFee { get; set; }
        public string Status { get; set; }
        public string Address { get; set; }
        public long AdvanceStatus { get; set; }
        public string AlipayNo { get; set; }
        public string BuyerNick { get; set; }
        public string Attribute { get; set; }
        public string CompanyName { get; set; }
        public string Created { get; set; }
        public long CsStatus { get; set; }
        public string Desc { get; set; }
        public string GoodReturnTime { get; set; }
        public string GoodStatus { get; set; }
        public bool HasGoodReturn { get; set; }
        public string Modified { get; set; }
        public long Num { get; set; }
        public long Oid { get; set; }
        public string OperationContraint { get; set; }
        public string OrderStatus { get; set; }
        public string OuterId { get; set; }
        public string Price { get; set; }
        public string Payment { get; set; }
        public string Reason { get; set; }
        public string RefundPhase { get; set; }
        public DateTime? CompleteTime { get; set; }
        /// <summary>
        /// Complex type: its members are all nullable, so an empty instance is valid, but the
        /// instance itself must be set before saving.
        /// </summary>
        public TaolifeRefundRemindTimeout RefundRemindTimeout { get; set; }
        public long RefundVersion { get; set; }
        public string SellerNick { get; set; }
        public string ShippingType { get; set; }
        public string Sid { get; set; }
        public string Sku { get; set; }
        public string SkuInfo { get; set; }
        public string SplitSellerFee { get; set; }
        public string SplitTaobaoFee { get; set; }
        public string Title { get; set; }
        public string TotalFee { get; set; }
    }

    public class TaolifeRefundRemindTimeout
    {
        public bool? ExistTimeout { get; set; }
        public long? RemindType { get; set; }
        public string Timeout { get; set; }
    }

    /// <summary>
    /// 城市报价：该城市提供的服务时长（小时）
    /// </summary>
    public class TaoLifeQuote
    {
        public long Id { get; set; }
        public int CityCode { get; set; }
        /// <summary>
        /// Matched by exact equality in TaoLifeQuoteQuery, which returns each CityCode once.
        /// </summary>
        public int ServiceTime { get; set; }
    }
}
