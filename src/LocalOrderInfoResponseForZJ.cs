/*
 * Shape of the Model JSON in the order-detail answer: OrderUpdateAddressJob deserializes it and
 * reads createOrderParam for the address parts, cityId and location.
 */
using DomainModel.Aggregate.Taolife;

namespace ProcessorTaolifeSync
{
    /// <summary>
    /// 订单详情接口返回的 Model
    /// </summary>
    public class LocalOrderInfoResponseForZJ
    {
        /// <summary>
        /// 淘宝订单状态
        /// </summary>
        public int status { get; set; }

        public CreateOrderParam createOrderParam { get; set; }

        /// <summary>
        /// Property names match the JSON keys as written, in lower camel case.
        /// </summary>
        public class CreateOrderParam
        {
            public string phone { get; set; }
            public string cityId { get; set; }
            /// <summary>
            /// OrderUpdateAddressJob splits this on commas and takes the first part as latitude and
            /// the second as longitude.
            /// </summary>
            public string location { get; set; }
            public string remark { get; set; }
            public string street { get; set; }
            public string buyerName { get; set; }
            public string city { get; set; }
            public string address { get; set; }
            public string serviceTime { get; set; }
            public string province { get; set; }
            public string district { get; set; }
            public int duration { get; set; }
            public long originalOrderPrice { get; set; }
            public long deliverFee { get; set; }
            public long afterPromotionOrderPrice { get; set; }
            public long storeId { get; set; }
            public CreateOrderItemParamList[] createOrderItemParamList { get; set; }
        }
    }
}
