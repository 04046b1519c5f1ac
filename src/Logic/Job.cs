/*
 * Reads jobs, labour hours, sites and contacts from the application database and from CRM, and
 * queues emails. Job.Get first loads the job row, then looks up its site in CRM to fill in the
 * account and a site label built by Site.GetName. Each method opens its own data context or CRM
 * context in a using block and returns plain objects built from it, so calls share no state.
 * GetLabourInfo combines the job's base hours, its approved variations and its recorded time into
 * one LabourInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AA.Common.Helpers;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Telrevel.Data;
using Telrevel.Logic.Enums;

namespace Telrevel.Logic
{
    /// <summary>
    /// A value paired with a display name. T is int? where the column can be null, as with Status
    /// and Type.
    /// </summary>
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
        /// <summary>
        /// These are the base hours per labour type. GetLabourInfo adds the approved variation
        /// hours to them.
        /// </summary>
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
            // The job is built in two steps, database fields first and CRM fields second, because
            // the CRM lookup needs SiteId from the first step.
            Job job;
            using (var database = new TelrevelDataContext())
            {
                // First throws when no job has this id.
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
                // If CRM has no such site, or the site has no account reference, AccountId stays
                // Guid.Empty and AccountName and SiteName stay null.
                if (site != null && site.New_SiteInfoId != null)
                {
                    job.AccountId = site.New_SiteInfoId.Id;
                    job.AccountName = site.New_SiteInfoId.Name;
                    // For example, account "A", address1 "B" and a blank address2 give "A, B".
                    job.SiteName = Site.GetName(site.New_SiteInfoId.Name, site.New_siteaddress1, site.New_siteaddress2);
                }
            }

            return job;
        }

        public static IdNamePair<int> GetJobBrand(int jobId)
        {
            using (var database = new TelrevelDataContext())
            {
                // The brand is read through the job's Brand relation. First throws when no job has
                // this id.
                return database.Jobs.Where(j => j.Id == jobId).Select(j => new IdNamePair<int>() { Id = j.Brand.Id, Name = j.Brand.Name }).First();
            }
        }

        /// <summary>
        /// Hours per labour type: approved in variations, available at the job's allocation, used.
        /// </summary>
        public static LabourInfo GetLabourInfo(int jobId)
        {
            using (var database = new TelrevelDataContext())
            {
                // First throws for an unknown job. The variations and time records are then read
                // into memory, so the sums below run locally.
                var j = database.Jobs.First(x => x.Id == jobId);
                // Only approved variations count toward the hours.
                var v = database.Variations.Where(x => x.JobId == jobId && x.Approved).ToList();
                // Each time record carries the name of its D-Tools phase. Used hours are matched
                // to labour types by these names, exactly.
                var times = database.TimeTravels.Where(t => t.JobId == jobId).Select(t => new { t.DtoolsPhase.Name, t.Hours }).ToList();
                // Sum over an empty match gives 0, so a phase with no time records reports 0 used
                // hours.
                Func<string, decimal> used = phase => times.Where(t => t.Name == phase).Sum(t => t.Hours);
                // Each of these sums is 0 when the job has no approved variations.
                decimal design = v.Sum(x => x.DesignHours), prewire = v.Sum(x => x.PrewireHours), fitoff = v.Sum(x => x.FitoffHours), programming = v.Sum(x => x.ProgrammingHours), management = v.Sum(x => x.ProjectManagementHours);

                return new LabourInfo()
                {
                    DesignVariationApproved = design,
                    PrewireVariationApproved = prewire,
                    FitoffVariationApproved = fitoff,
                    ProgrammingVariationApproved = programming,
                    ProjectManagementVariationApproved = management,
                    DesignAvailable = (j.JobDesignTime + design) * j.DesignAllocationPercent / 100,
                    PrewireAvailable = (j.JobPrewireTime + prewire) * j.PrewireAllocationPercent / 100,
                    FitoffAvailable = (j.JobFitoffTime + fitoff) * j.FitoffAllocationPercent / 100,
                    ProgrammingAvailable = (j.JobProgrammingTime + programming) * j.ProgrammingAllocationPercent / 100,
                    ProjectManagementAvailable = (j.JobProjectManagementTime + management) * j.ProjectManagementAllocationPercent / 100,
                    DesignUsedFreeTravelZoneAware = used("Design"),
                    PrewireUsedFreeTravelZoneAware = used("Prewire"),
                    FitoffUsedFreeTravelZoneAware = used("Fitoff"),
                    ProgrammingUsedFreeTravelZoneAware = used("Programming"),
                    ProjectManagementUsedFreeTravelZoneAware = used("Project Management"),
                    DesignAllocationPercent = j.DesignAllocationPercent,
                    PrewireAllocationPercent = j.PrewireAllocationPercent,
                    FitoffAllocationPercent = j.FitoffAllocationPercent,
                    ProgrammingAllocationPercent = j.ProgrammingAllocationPercent,
                    ProjectManagementAllocationPercent = j.ProjectManagementAllocationPercent
                };
            }
        }

        public static Guid MsCrmSiteId(int jobId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Only the site id column is read. First throws for an unknown job.
                return database.Jobs.Where(j => j.Id == jobId).Select(j => j.MsCrmSiteId).First();
            }
        }
    }

    /// <summary>
    /// Holds, for each labour type, the approved variation hours, the available hours, the used
    /// hours and the allocation percent that produced the available figure.
    /// </summary>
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
        /// <summary>
        /// The ten jobs the user viewed last, most recent first.
        /// </summary>
        public static IEnumerable<UserInvolvedJob> GetRecentUserInvolvedJobs(int userId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Views are grouped by job, so each job appears once, ordered by its latest view
                // time, and deleted jobs are left out. For example, views of job A at 9:00 and
                // 11:00 and of job B at 10:00 give A, then B.
                var jobs = database.UserJobViews.Where(v => v.UserId == userId && !v.Job.Deleted)
                    .GroupBy(v => v.Job).OrderByDescending(g => g.Max(v => v.WhenViewed)).Take(10).Select(g => g.Key).ToList();

                // Each summary makes its own CRM call for the site name, so up to ten lookups run.
                // A site CRM lacks, or one that is inactive, gives a null SiteDescriptor. Brand is
                // read inside the using block, while the context is still open.
                return jobs.Select(j => new UserInvolvedJob()
                {
                    Job = new JobSummary() { JobId = j.Id, MoneyworksJobSheetId = j.MoneyworksJobSheetId, SiteDescriptor = Site.FromCrm(j.MsCrmSiteId, true).SiteName, Description = j.Description, BrandName = j.Brand.Name }
                }).ToList();
            }
        }
    }

    public partial class JobStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Get fills in only Id here, and 0 means there is no next status.
        /// </summary>
        public JobStatus NextStatus { get; set; }

        /// <summary>
        /// The status and the Id of the one after it (0 when there is none).
        /// </summary>
        public static JobStatus Get(int id)
        {
            using (var database = new TelrevelDataContext())
            {
                // First throws for an unknown id.
                var status = database.JobStatus.First(s => s.Id == id);
                return new JobStatus() { Id = status.Id, Name = status.Name, NextStatus = new JobStatus() { Id = status.NextStatusId ?? 0 } };
            }
        }
    }

    public class Site
    {
        public string SiteName { get; set; }
        public string SiteAddress1 { get; set; }
        public string SiteAddress2 { get; set; }
        public string SiteAddress3 { get; set; }
        /// <summary>
        /// Longitude and Latitude are null when CRM holds no value.
        /// </summary>
        public decimal? Longitude { get; set; }
        public decimal? Latitude { get; set; }

        /// <summary>
        /// The site's name and address from CRM; empty when CRM has no such (active) site.
        /// </summary>
        public static Site FromCrm(Guid siteId, bool activeOnly)
        {
            using (var crm = CrmHelper.GetContext())
            {
                var site = crm.New_SiteDetailSet.Where(s => s.New_SiteDetailId == siteId).FirstOrDefault();
                // With activeOnly set, a statecode of 1 gives an empty Site, the same result as a
                // missing site. A missing statecode yields null rather than 1, so such a site is
                // kept.
                if (site == null || activeOnly && site.GetAttributeValue<OptionSetValue>("statecode")?.Value == 1)
                {
                    return new Site();
                }

                return new Site()
                {
                    SiteName = GetName(site.New_SiteInfoId?.Name, site.New_siteaddress1, site.New_siteaddress2),
                    SiteAddress1 = site.New_siteaddress1,
                    SiteAddress2 = site.New_siteaddress2,
                    SiteAddress3 = site.GetAttributeValue<string>("new_siteaddress3"),
                    Longitude = site.GetAttributeValue<decimal?>("new_longitude"),
                    Latitude = site.GetAttributeValue<decimal?>("new_latitude")
                };
            }
        }

        /// <summary>
        /// The site's label: the account's name and the site's address, leaving out the parts that are empty.
        /// </summary>
        public static string GetName(string accountName, string address1, string address2)
        {
            // Blank or whitespace parts are skipped, so no commas are doubled. If all three parts
            // are blank, the result is an empty string.
            return string.Join(", ", new[] { accountName, address1, address2 }.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }

    public class ContactDetails
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// Every role gets a ContactDetails object even when CRM has nothing for it; its fields are
    /// then null.
    /// </summary>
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
        /// <summary>
        /// The site's people and its account's primary contact from CRM.
        /// </summary>
        public static SiteContactDetails GetSiteContactDetails(Guid siteId)
        {
            using (var crm = CrmHelper.GetContext())
            {
                var site = crm.New_SiteDetailSet.Where(s => s.New_SiteDetailId == siteId).FirstOrDefault();
                // The null-conditional chain lets a missing site or account reference pass through
                // without an exception.
                var accountId = site?.New_SiteInfoId?.Id ?? Guid.Empty;
                var account = crm.AccountSet.Where(a => a.AccountId == accountId).FirstOrDefault();
                // The name falls back to the name held in the reference when CRM returns no
                // contact row, and phone and email are then null. One CRM query runs per role.
                Func<EntityReference, ContactDetails> contact = reference =>
                {
                    var id = reference?.Id ?? Guid.Empty;
                    var found = crm.ContactSet.Where(c => c.ContactId == id).FirstOrDefault();
                    return new ContactDetails() { Name = found?.FullName ?? reference?.Name, Phone = found?.Telephone1, Email = found?.EMailAddress1 };
                };
                // Reads one lookup attribute from the site. With no site, every lookup passes a
                // null reference to contact.
                Func<string, ContactDetails> lookup = name => contact(site?.GetAttributeValue<EntityReference>(name));

                return new SiteContactDetails()
                {
                    AccountManager = lookup("new_accountmanagerid"),
                    AAProjectManager = lookup("new_aaprojectmanagerid"),
                    HeadTechnician = lookup("new_headtechnicianid"),
                    PrimaryContact = contact(account?.PrimaryContactId),
                    Architect = lookup("new_architectid"),
                    Builder = lookup("new_builderid"),
                    Sparky = lookup("new_sparkyid"),
                    SiteSystemAnniversaryDate = site?.GetAttributeValue<DateTime?>("new_systemanniversarydate")
                };
            }
        }
    }

    public partial class User
    {
        /// <summary>
        /// The user with that full name; null when there is none.
        /// </summary>
        public static User FromFullName(string fullName, bool includeDeleted)
        {
            using (var database = new TelrevelDataContext())
            {
                // The null check sits inside the query, so a null fullName matches no row. When
                // several users share the name, FirstOrDefault picks one of them.
                return FromData(database.Users.FirstOrDefault(u => fullName != null && u.Fullname == fullName && (includeDeleted || !u.Deleted)));
            }
        }
    }

    /// <summary>
    /// No email is sent here. Only a QueuedEmail row is saved.
    /// </summary>
    public static class EmailQueue
    {
        /// <summary>
        /// These values are serialised to JSON and stored as the queued row's Parameters.
        /// </summary>
        public class EmailParameters
        {
            public int JobId { get; set; }
            public string DateName { get; set; }
            public DateTime DateValue { get; set; }
        }

        /// <summary>
        /// Queues an email of the template with its parameters.
        /// </summary>
        public static void QueueEmail(EmailQueueTemplate template, EmailParameters parameters)
        {
            using (var database = new TelrevelDataContext())
            {
                // The template's enum number is stored as TemplateId; for example, KeyDatesUpdated
                // is stored as 1.
                database.QueuedEmails.Add(new QueuedEmail() { TemplateId = (int)template, Parameters = JsonConvert.SerializeObject(parameters) });
                database.SaveChanges();
            }
        }
    }
}
