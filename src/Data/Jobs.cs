/*
 * Job-centred entities of the main database, plus two queries on TelrevelDataContext. A job links
 * to a CRM record by Guid and to status, type and brand rows by id. Statuses chain to one another
 * through NextStatusId. GetJobs flattens each job together with its brand name into a list of
 * results. GetGrossProfitHistory turns a job's recorded profits into a single comma-separated
 * string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;

namespace Telrevel.Data
{
    public class Job
    {
        public int Id { get; set; }
        /// <summary>
        /// Holds a Guid of a CRM record. It has no navigation property, so it is never joined
        /// within this database.
        /// </summary>
        public Guid MsCrmSiteId { get; set; }
        public int? StatusId { get; set; }
        public int? TypeId { get; set; }
        /// <summary>
        /// BrandId pairs with the Brand navigation through EF's naming convention, so no ForeignKey
        /// attribute is needed.
        /// </summary>
        public int BrandId { get; set; }
        public bool Deleted { get; set; }
        public string MoneyworksJobSheetId { get; set; }
        public string Description { get; set; }
        public decimal JobDesignTime { get; set; }
        public decimal JobPrewireTime { get; set; }
        public decimal JobFitoffTime { get; set; }
        public decimal JobProgrammingTime { get; set; }
        public decimal JobProjectManagementTime { get; set; }
        public int DesignAllocationPercent { get; set; }
        public int PrewireAllocationPercent { get; set; }
        public int FitoffAllocationPercent { get; set; }
        public int ProgrammingAllocationPercent { get; set; }
        public int ProjectManagementAllocationPercent { get; set; }

        /// <summary>
        /// The ForeignKey attribute is needed because the navigation name JobStatus does not match
        /// StatusId by convention. The same applies to JobType and TypeId.
        /// </summary>
        [ForeignKey("StatusId")]
        public virtual JobStatus JobStatus { get; set; }
        [ForeignKey("TypeId")]
        public virtual JobType JobType { get; set; }
        public virtual Brand Brand { get; set; }
    }

    public class JobType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Brand
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class JobStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Self-reference: each status can name the status that follows it, and null ends the
        /// chain.
        /// </summary>
        public int? NextStatusId { get; set; }

        /// <summary>
        /// The ForeignKey attribute ties this self-reference to NextStatusId, because the
        /// navigation name alone would not.
        /// </summary>
        [ForeignKey("NextStatusId")]
        public virtual JobStatus NextJobStatus { get; set; }
    }

    public class CalendarAppointmentO365
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public int UserId { get; set; }
        public DateTime StartTimestamp { get; set; }

        public virtual User User { get; set; }
    }

    public class UserJobView
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public int UserId { get; set; }
        public DateTime WhenViewed { get; set; }

        public virtual Job Job { get; set; }
    }

    /// <summary>
    /// Gross profit rows are matched to a job by BrandId and MoneyworksJobSheetId, not by a job id.
    /// </summary>
    public class JobGrossProfit
    {
        public int Id { get; set; }
        public int BrandId { get; set; }
        public string MoneyworksJobSheetId { get; set; }
        public DateTime RecordedDate { get; set; }
        public decimal GrossProfit { get; set; }
    }

    public class QueuedEmail
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public string Parameters { get; set; }
    }

    public class GetJobsResult
    {
        public int Id { get; set; }
        public string MoneyworksJobSheetId { get; set; }
        public Guid MsCrmSiteId { get; set; }
        public string Description { get; set; }
        public string BrandName { get; set; }
    }

    public partial class TelrevelDataContext
    {
        public virtual DbSet<Job> Jobs { get; set; }
        public virtual DbSet<JobStatus> JobStatus { get; set; }
        public virtual DbSet<CalendarAppointmentO365> CalendarAppointmentO365 { get; set; }
        public virtual DbSet<UserJobView> UserJobViews { get; set; }
        public virtual DbSet<JobGrossProfit> JobGrossProfits { get; set; }
        public virtual DbSet<QueuedEmail> QueuedEmails { get; set; }

        /// <summary>
        /// All jobs with their brand's name.
        /// </summary>
        public IEnumerable<GetJobsResult> GetJobs(int? userId, bool excludeDeleted)
        {
            // The filter !excludeDeleted || !j.Deleted lets every job through when excludeDeleted
            // is false, and only undeleted jobs when it is true. Brand.Name is read inside the
            // projection, so it is joined in SQL. ToList runs the query at once and returns
            // materialised results.
            return Jobs.Where(j => !excludeDeleted || !j.Deleted).OrderBy(j => j.Id)
                .Select(j => new GetJobsResult() { Id = j.Id, MoneyworksJobSheetId = j.MoneyworksJobSheetId, MsCrmSiteId = j.MsCrmSiteId, Description = j.Description, BrandName = j.Brand.Name })
                .ToList();
        }

        /// <summary>
        /// The job's gross profit figures, oldest first, comma-separated; null when none.
        /// </summary>
        public string GetGrossProfitHistory(int brandId, string moneyworksJobSheetId, DateTime? asAt)
        {
            // Rows are filtered by both brand and sheet id and then ordered by RecordedDate, so
            // the string runs oldest first. Rows with equal dates have no defined order among
            // themselves.
            var figures = JobGrossProfits.Where(g => g.BrandId == brandId && g.MoneyworksJobSheetId == moneyworksJobSheetId)
                .OrderBy(g => g.RecordedDate).Select(g => g.GrossProfit).ToList();
            // string.Join formats each decimal with ToString, so the current culture and scale
            // apply. For example, 1200.50 and 980 give "1200.50,980". When no rows match, the
            // result is null, not an empty string.
            return figures.Any() ? string.Join(",", figures) : null;
        }
    }
}
