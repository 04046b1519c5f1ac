using System;
using System.Collections.Generic;
using System.Linq;
using AA.Common.Helpers;
using Telrevel.Data;
using Telrevel.Logic.Enums;

namespace Telrevel.Logic
{
    public class IdNamePair<T>
    {
        public T Id { get; set; }
        public string Name { get; set; }
    }

    public partial class Job
    {
        public int Id { get; set; }
        public IdNamePair<int?> Status { get; set; }
        public IdNamePair<int?> Type { get; set; }
        public Guid SiteId { get; set; }
        public Guid AccountId { get; set; }
        public string AccountName { get; set; }
        public string SiteName { get; set; }
        public string MoneyworksJobSheetId { get; set; }
        public string Description { get; set; }
        public decimal JobDesignTime { get; set; }
        public decimal JobPrewireTime { get; set; }
        public decimal JobFitoffTime { get; set; }
        public decimal JobProgrammingTime { get; set; }
        public decimal JobProjectManagementTime { get; set; }

        /// <summary>
        /// The job with its status and type, and its site and account as CRM has them.
        /// </summary>
        public static Job Get(int jobId)
        {
            Job job;
            using (var database = new TelrevelDataContext())
            {
                job = database.Jobs.Where(j => j.Id == jobId).Select(j => new Job()
                {
                    Id = j.Id,
                    Status = new IdNamePair<int?>() { Id = j.StatusId, Name = j.JobStatus.Name },
                    Type = new IdNamePair<int?>() { Id = j.TypeId, Name = j.JobType.Name },
                    SiteId = j.MsCrmSiteId,
                    MoneyworksJobSheetId = j.MoneyworksJobSheetId,
                    Description = j.Description,
                    JobDesignTime = j.JobDesignTime,
                    JobPrewireTime = j.JobPrewireTime,
                    JobFitoffTime = j.JobFitoffTime,
                    JobProgrammingTime = j.JobProgrammingTime,
                    JobProjectManagementTime = j.JobProjectManagementTime
                }).First();
            }

            using (var crm = CrmHelper.GetContext())
            {
                var site = crm.New_SiteDetailSet.Where(s => s.New_SiteDetailId == job.SiteId).FirstOrDefault();
                if (site != null && site.New_SiteInfoId != null)
                {
                    job.AccountId = site.New_SiteInfoId.Id;
                    job.AccountName = site.New_SiteInfoId.Name;
                    job.SiteName = Site.GetName(site.New_SiteInfoId.Name, site.New_siteaddress1, site.New_siteaddress2);
                }
            }

            return job;
        }

        public static IdNamePair<int> GetJobBrand(int jobId)
        {
            using (var database = new TelrevelDataContext())
            {
                return database.Jobs.Where(j => j.Id == jobId).Select(j => new IdNamePair<int>() { Id = j.Brand.Id, Name = j.Brand.Name }).First();
            }
        }

        public static LabourInfo GetLabourInfo(int jobId)
        {
            throw new NotImplementedException();
        }

        public static Guid MsCrmSiteId(int jobId)
        {
            using (var database = new TelrevelDataContext())
            {
                return database.Jobs.Where(j => j.Id == jobId).Select(j => j.MsCrmSiteId).First();
            }
        }
    }

    public class LabourInfo
    {
        public decimal DesignVariationApproved { get; set; }
        public decimal PrewireVariationApproved { get; set; }
        public decimal FitoffVariationApproved { get; set; }
        public decimal ProgrammingVariationApproved { get; set; }
        public decimal ProjectManagementVariationApproved { get; set; }
        public decimal DesignAvailable { get; set; }
        public decimal PrewireAvailable { get; set; }
        public decimal FitoffAvailable { get; set; }
        public decimal ProgrammingAvailable { get; set; }
        public decimal ProjectManagementAvailable { get; set; }
        public decimal DesignUsedFreeTravelZoneAware { get; set; }
        public decimal PrewireUsedFreeTravelZoneAware { get; set; }
        public decimal FitoffUsedFreeTravelZoneAware { get; set; }
        public decimal ProgrammingUsedFreeTravelZoneAware { get; set; }
        public decimal ProjectManagementUsedFreeTravelZoneAware { get; set; }
        public int DesignAllocationPercent { get; set; }
        public int PrewireAllocationPercent { get; set; }
        public int FitoffAllocationPercent { get; set; }
        public int ProgrammingAllocationPercent { get; set; }
        public int ProjectManagementAllocationPercent { get; set; }
    }

    public class JobSummary
    {
        public int JobId { get; set; }
        public string MoneyworksJobSheetId { get; set; }
        public string SiteDescriptor { get; set; }
        public string Description { get; set; }
        public string BrandName { get; set; }
    }

    public class UserInvolvedJob
    {
        public JobSummary Job { get; set; }
    }

    public static class Jobs
    {
        public static IEnumerable<UserInvolvedJob> GetRecentUserInvolvedJobs(int userId)
        {
            throw new NotImplementedException();
        }
    }

    public partial class JobStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public JobStatus NextStatus { get; set; }

        public static JobStatus Get(int id)
        {
            throw new NotImplementedException();
        }
    }

    public class Site
    {
        public string SiteName { get; set; }
        public string SiteAddress1 { get; set; }
        public string SiteAddress2 { get; set; }
        public string SiteAddress3 { get; set; }
        public decimal? Longitude { get; set; }
        public decimal? Latitude { get; set; }

        public static Site FromCrm(Guid siteId, bool activeOnly)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The site's label: the account's name and the site's address, leaving out the parts that are empty.
        /// </summary>
        public static string GetName(string accountName, string address1, string address2)
        {
            return string.Join(", ", new[] { accountName, address1, address2 }.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }

    public class ContactDetails
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    public class SiteContactDetails
    {
        public ContactDetails AccountManager { get; set; }
        public ContactDetails AAProjectManager { get; set; }
        public ContactDetails HeadTechnician { get; set; }
        public ContactDetails PrimaryContact { get; set; }
        public ContactDetails Architect { get; set; }
        public ContactDetails Builder { get; set; }
        public ContactDetails Sparky { get; set; }
        public DateTime? SiteSystemAnniversaryDate { get; set; }
    }

    public static class Sites
    {
        public static SiteContactDetails GetSiteContactDetails(Guid siteId)
        {
            throw new NotImplementedException();
        }
    }

    public partial class User
    {
        public static User FromFullName(string fullName, bool includeDeleted)
        {
            throw new NotImplementedException();
        }
    }

    public static class EmailQueue
    {
        public class EmailParameters
        {
            public int JobId { get; set; }
            public string DateName { get; set; }
            public DateTime DateValue { get; set; }
        }

        public static void QueueEmail(EmailQueueTemplate template, EmailParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
