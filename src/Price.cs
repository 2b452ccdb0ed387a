namespace ProcessorTaolifeSync
{
    /// <summary>
    /// 价格推送
    /// </summary>
    /// <see cref="http://open.taobao.com/doc2/apiDetail.htm?spm=a219a.7386797.3.23.sN0btc&apiId=22717&scopeId=8664"/>
    public class Price
    {
        /// <summary>
        /// 多个定价
        /// </summary>
        public PriceDefine[] prices { get; set; }
    }

    /// <summary>
    /// 定价
    /// </summary>
    public class PriceDefine
    {
        /// <summary>
        /// 时间，30分钟为单位
        /// </summary>
        public int duration { get; set; }

        /// <summary>
        /// 服务价格
        /// </summary>
        public decimal price { get; set; }
    }
}
