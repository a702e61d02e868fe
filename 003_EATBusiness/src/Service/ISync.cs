/*
 * Starts and stops a periodic sync with an interval in hours, and returns ResultMsg details.
 */
using EAT.Commons.Utilities;
using System.Collections.Generic;

namespace EAT.Business.Service
{
    public interface ISync
    {
        void Start(int intervalHours);
        void Stop();
        List<ResultMsg> GetDetails();
    }
}
