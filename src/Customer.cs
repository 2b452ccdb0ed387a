using System;

namespace ProcessorTaolifeSync
{
    /// <summary>
    /// 增加或更新服务人员
    /// </summary>
    /// <see cref="http://open.taobao.com/docs/api.htm?apiId=22716&scopeId=8664" />
    public class Customer
    {
        /// <summary>
        /// 联系地址
        /// </summary>
        public String address { get; set; }

        /// <summary>
        /// 生日
        /// </summary>
        public String birthday { get; set; }

        /// <summary>
        /// 服务等级
        /// </summary>
        public String level { get; set; }

        /// <summary>
        /// 服务人员ID，商家自已的唯一标识 这个id用于预约单提交
        /// </summary>
        public String customerId { get; set; }

        /// <summary>
        /// 服务人员员工编号 必须设置为电话号码
        /// </summary>
        public String employeeId { get; set; }

        /// <summary>
        /// 身份证号
        /// </summary>
        public String idCard { get; set; }

        /// <summary>
        /// 身份证图片
        /// </summary>
        public String idCardPic { get; set; }

        /// <summary>
        /// 昵称
        /// </summary>
        public String name { get; set; }

        /// <summary>
        /// 籍贯
        /// </summary>
        public String nativePlace { get; set; }


        /// <summary>
        /// 手机号
        /// </summary>
        public String phone { get; set; }

        /// <summary>
        /// 头像 
        /// </summary>
        public String photo { get; set; }

        /// <summary>
        /// 职称
        /// </summary>
        public String professionalRank { get; set; }

        /// <summary>
        /// 真实姓名 
        /// </summary>
        public String realName { get; set; }

        /// <summary>
        /// 服务人员电话 
        /// </summary>
        public String servicePhone { get; set; }

        /// <summary>
        /// 服务标题
        /// </summary>
        public String serviceTitle { get; set; }

        /// <summary>
        /// 性别
        /// 0 男
        /// 1 女
        /// </summary>
        public int sex { get; set; }
    }
}
