/*
 * Looks up, in the quote table, which city codes offer a given service length.
 */
using System.Collections.Generic;
using System.Linq;
using DomainModel.Aggregate.Taolife;

namespace BELVADEX.Caller.Data.Query
{
    public class TaoLifeQuoteQuery
    {
        private readonly Repository<TaoLifeQuote> quotes;

        public TaoLifeQuoteQuery(IUnitOfWork unitOfWork)
        {
            quotes = new Repository<TaoLifeQuote>(unitOfWork);
        }

        /// <summary>
        /// 报价中提供该服务时长（小时）的城市代码
        /// </summary>
        public List<int> GetAllCodesWithServiceTime(int serviceTime)
        {
            // Distinct collapses repeated rows for a city; the result is empty when no quote has
            // that service time.
            return quotes.All.Where(q => q.ServiceTime == serviceTime).Select(q => q.CityCode).Distinct().ToList();
        }
    }
}
