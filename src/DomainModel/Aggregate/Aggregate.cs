/*
 * Core entities of the back end, mapped by CallerEntities: clients and logons, staff users and
 * roles, agents, regions and their boundary points, service types and their booking windows.
 * ServiceConfiguration also turns its stored working hours into the bookable half-hour slots that
 * WorkDay and TimeSlot carry.
 */
using System;
using System.Collections.Generic;
using DomainModel.Service.ServiceConfiguration;

namespace DomainModel.Aggregate
{
    /// <summary>
    /// 客户
    /// </summary>
    public class Client
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string PhoneNumber { get; set; }
        public string NickName { get; set; }
        /// <summary>
        /// Navigations in these classes are filled only when a query Includes them, since lazy
        /// loading is off.
        /// </summary>
        public Logon Logon { get; set; }
    }

    /// <summary>
    /// 登录账号
    /// </summary>
    public class Logon
    {
        public long Id { get; set; }
        public string LoginName { get; set; }
    }

    public class User
    {
        public long UserId { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
        public int RoleId { get; set; }
        public Role Role { get; set; }
    }

    public class Role
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// 服务商
    /// </summary>
    public class Agent
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public AgentStatus Status { get; set; }
        public Region Address { get; set; }
        public bool IsDelete { get; set; }
    }

    public enum AgentStatus
    {
        Disabled = 0,
        Enabled = 1,
        /// <summary>
        /// 平台账户
        /// </summary>
        Platform = 99
    }

    /// <summary>
    /// 地区，Code 为地区代码
    /// </summary>
    public class Region
    {
        public int Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// 地区边界上的一个点
    /// </summary>
    public class RegionLatLng
    {
        public int Id { get; set; }
        public int RegionCode { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
    }

    public class ServiceType
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// 每小时价格
        /// </summary>
        public decimal Price { get; set; }
    }

    /// <summary>
    /// 服务类型的工作时间配置
    /// </summary>
    public class ServiceConfiguration
    {
        public long Id { get; set; }
        public int ServiceTypeId { get; set; }

        /// <summary>
        /// 开放预约的天数（从今天起）
        /// </summary>
        public int DaysAhead { get; set; }

        /// <summary>
        /// 每天开始接单的时间 HH:mm
        /// </summary>
        public string WorkStart { get; set; }

        /// <summary>
        /// 每天结束接单的时间 HH:mm（不含）
        /// </summary>
        public string WorkEnd { get; set; }

        /// <summary>
        /// The open days with their half-hour slots. A slot is vacant inside the working hours,
        /// except the slots that have already begun.
        /// </summary>
        public IEnumerable<WorkDay> GetAvailableWorkTimeExSec()
        {
            // Example: WorkStart 08:00, WorkEnd 18:00, DaysAhead 2, run at 09:10. Each day gets 48
            // slots from 00:00 to 23:30. Today 09:30 through 17:30 are vacant, 17 slots, because
            // 09:00 began before now. Tomorrow 08:00 through 17:30 are vacant, 20 slots. A
            // DaysAhead of zero or less gives an empty list.
            var days = new List<WorkDay>();
            // TimeSpan.Parse throws on a null or malformed WorkStart or WorkEnd, so both must be
            // set before calling.
            var start = TimeSpan.Parse(WorkStart);
            var end = TimeSpan.Parse(WorkEnd);
            for (int i = 0; i < DaysAhead; i++)
            {
                var day = new WorkDay { _Date = DateTime.Today.AddDays(i) };
                for (var t = TimeSpan.Zero; t < TimeSpan.FromDays(1); t = t.Add(TimeSpan.FromMinutes(30)))
                {
                    // The slot start must be strictly later than now, so a slot beginning at this
                    // very instant counts as begun.
                    bool vacant = t >= start && t < end && day._Date.Add(t) > DateTime.Now;
                    day.TimeRange2.Add(new TimeSlot { Time = day._Date.Add(t).ToString("HH:mm"), IsVacant = vacant ? "1" : "0" });
                }
                days.Add(day);
            }
            return days;
        }
    }
}
