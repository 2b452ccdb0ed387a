using System;

namespace ProcessorTaolifeSync
{
    /// <summary>
    /// Name and phone of the staff member who serves a booking.
    /// </summary>
    public class ServerInfo
    {
        /// <summary>
        /// 服务人员名字
        /// </summary>
        public String serverName { get; set; }

        /// <summary>
        /// 技师电话
        /// </summary>
        public String serverPhone { get; set; }
    }
}
