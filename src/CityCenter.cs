namespace ProcessorTaolifeSync
{
    /// <summary>
    /// 城市中心点
    /// </summary>
    public class CityCenter
    {
        /// <summary>
        /// 城市代码
        /// </summary>
        public int CityCode { get; set; }
        
        /// <summary>
        /// City name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 纬度 
        /// </summary>
        public double Lat { get; set; }

        /// <summary>
        /// 经度
        /// </summary>
        public double Lng { get; set; }
    }
}
