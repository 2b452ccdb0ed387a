using System;

namespace ProcessorTaolifeSync
{
    /// <summary>
    ///  城市价格
    /// </summary>
    public class CityPrice
    {
        /// <summary>
        /// 服务名字
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// City code of the city this price applies to.
        /// </summary>
        public int CityCode { get; set; }

        /// <summary>
        /// 服务类型
        /// </summary>
        public int ServiceTypeId { get; set; }

        /// <summary>
        /// 价格
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// 是否开启
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// 服务时长
        /// </summary>
        public int TimeStep { get; set; }
    }
}
