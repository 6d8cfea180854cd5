/*
 * Keeps a list of per-type statistics and can drop the entries whose size is zero.
 */
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Communication.CommunicationResponse
{
    public class StatisticByTypeList
    {
        public List<StatisticByType> Statistic = new List<StatisticByType>();

        public void ClearZero()
        {
            // Entries named after ServerResponseFileTypes.NONE or BROWSER are kept even at size
            // zero; the filter builds a new list and replaces the field with it.
            Statistic =
                Statistic.Where(
                    statisticByType =>
                        statisticByType.size != 0 || statisticByType.name == ServerResponseFileTypes.NONE.ToString() ||
                        statisticByType.name == ServerResponseFileTypes.BROWSER.ToString()).ToList();
        }
    }
}
