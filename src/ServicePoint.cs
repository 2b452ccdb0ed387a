using System;

namespace ProcessorTaolifeSync
{
    //http://open.taobao.com/docs/doc.htm?spm=a219a.7386781.3.4.2WB2Sg&articleId=1029&docType=2&treeId=38

    /// <summary>
    /// 网点设置
    /// </summary>
    /// <see cref="http://open.taobao.com/doc2/apiDetail.htm?apiId=17766&scopeId=37"/>
    public class ServicePoint
    {
        /// <summary>
        /// 业务类型
        /// </summary>
        public int[] biz_ids { get; set; }

        /// <summary>
        /// 网点地理位置列表
        /// </summary>
        public Gps[] gpses { get; set; }

        /// <summary>
        /// 网点ID 必须数字 商家自已唯一 
        /// </summary>
        public String service_id { get; set; }

        /// <summary>
        /// 家政服务类典 0:物流快递 1:搬家服务 2:家政服务 3:美发美容 4:装修服务 5:家电维修 6:打车代驾 7:维修服务 8:票务服务 9:医疗保健 10:教育培训 100:钟点工 200:月嫂
        /// 可用于查询、过滤服务
        /// </summary>
        public int kind_id { get; set; }


        /// <summary>
        /// 网点地理位置
        /// </summary>
        public class Gps
        {
            /// <summary>
            /// 附近地址 如: 古墩路提前需要预约。
            /// </summary>
            public String address { get; set; }

            /// <summary>
            /// 网点纬度
            /// </summary>
            public double lat { get; set; }

            /// <summary>
            /// 网点经度
            /// </summary>
            public double lon { get; set; }
        }
    }
}
