using System;

namespace ProcessorTaolifeSync
{
    /// <summary>
    /// 服务人员日历推送
    /// </summary>
    /// <see cref="http://open.taobao.com/doc2/apiDetail.htm?spm=a219a.7386797.3.23.sN0btc&apiId=22717&scopeId=8664"/>
    public class Calendar
    {

        /// <summary>
        /// 时间步长，30分钟
        /// </summary>
        public int time_step { get; set; }

        /// <summary>
        /// 日历JSON串 由服务人员排班数据提供
        /// </summary>
        public WorkTime[] work_time { get; set; }

        /// <summary>
        /// 日期JSON串
        /// </summary>
        public class WorkTime
        {
            /// <summary>
            /// 日期: 格式为: 1930-01-01
            /// </summary>
            public String date { get; set; }

            /// <summary>
            /// 可预约时间排期 
            /// </summary>
            public String bitmap { get; set; }
        }
    }
}
