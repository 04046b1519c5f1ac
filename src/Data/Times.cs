using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Telrevel.Data
{
    public partial class TelrevelDataContext
    {
        public int? AddTimeTravelToJob(int jobId, int? personId, DateTime start, DateTime finish, int breaks, int paidBreaks, decimal hours, int travelTime, bool pdms, bool parkingExpenses, int consumedJobPhaseId, int? createdByUserId)
        {
            throw new NotImplementedException();
        }

        public void UpdateTimeTravel(int? timeId, int? personId, DateTime start, DateTime finish, int breaks, int paidBreaks, decimal hours, int travelTime, bool pdms, bool parkingExpenses, int consumedJobPhaseId, int? updatedByUserId)
        {
            throw new NotImplementedException();
        }

        public void DeleteTime(int timeId)
        {
            throw new NotImplementedException();
        }
    }
}
