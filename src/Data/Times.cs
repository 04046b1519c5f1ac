/*
 * Time-booking and task entities of the main database, with the context methods that write time
 * entries. A TimeTravel row books a person's time on a job, together with the job's status at
 * booking time and a DtoolsPhase. JobStatusDtoolsPhase relates status and role pairs to phases.
 * AddTimeTravelToJob inserts an entry, UpdateTimeTravel rewrites every editable field of one, and
 * DeleteTime removes one. Each of these saves immediately.
 */
using System;
using System.Data.Entity;
using System.Linq;

namespace Telrevel.Data
{
    public class UserBrand
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int BrandId { get; set; }

        public virtual User User { get; set; }
    }

    public class DtoolsPhase
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class JobStatusDtoolsPhase
    {
        public int Id { get; set; }
        public int JobStatusId { get; set; }
        public int RoleId { get; set; }
        public int DtoolsPhaseId { get; set; }

        /// <summary>
        /// Pairs with DtoolsPhaseId through EF's naming convention.
        /// </summary>
        public virtual DtoolsPhase DtoolsPhase { get; set; }
    }

    public class TimeTravel
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public int? UserId { get; set; }
        public DateTime Start { get; set; }
        /// <summary>
        /// Finish is nullable in the table, but the add and update methods here always give it a
        /// value.
        /// </summary>
        public DateTime? Finish { get; set; }
        public int Breaks { get; set; }
        public int PaidBreaks { get; set; }
        public int TravelTime { get; set; }
        public decimal Hours { get; set; }
        public bool Pdms { get; set; }
        public bool ParkingExpenses { get; set; }
        public int? DtoolsPhaseId { get; set; }
        public int? JobStatusId { get; set; }
        public string SynchronisationStatus { get; set; }
        public int? CreatedByUserId { get; set; }
        public int? UpdatedByUserId { get; set; }

        public virtual Job Job { get; set; }
        public virtual User User { get; set; }
        public virtual DtoolsPhase DtoolsPhase { get; set; }
        /// <summary>
        /// JobStatus pairs with JobStatusId by convention, so it shows the status recorded on this
        /// entry rather than the job's current status.
        /// </summary>
        public virtual JobStatus JobStatus { get; set; }
    }

    public class TaskCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class TaskGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class TaskStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Final { get; set; }
    }

    public class Task
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public string Description { get; set; }
        public int? TaskCategoryId { get; set; }
        public int? GroupId { get; set; }
        public int? StatusId { get; set; }
        public int? CreatedByUserId { get; set; }
        public DateTime CreatedTimestamp { get; set; }
        public int? UpdatedByUserId { get; set; }
        public DateTime? UpdatedTimestamp { get; set; }

        public virtual Job Job { get; set; }
        public virtual TaskCategory TaskCategory { get; set; }
        /// <summary>
        /// Group pairs with GroupId and Status with StatusId through EF's naming convention.
        /// </summary>
        public virtual TaskGroup Group { get; set; }
        public virtual TaskStatus Status { get; set; }
        public virtual User CreatedByUser { get; set; }
        public virtual User UpdatedByUser { get; set; }
    }

    public partial class TelrevelDataContext
    {
        public virtual DbSet<UserBrand> UserBrands { get; set; }
        public virtual DbSet<DtoolsPhase> DtoolsPhases { get; set; }
        public virtual DbSet<JobStatusDtoolsPhase> JobStatusDtoolsPhases { get; set; }
        public virtual DbSet<TimeTravel> TimeTravels { get; set; }
        public virtual DbSet<TaskCategory> TaskCategories { get; set; }
        public virtual DbSet<TaskGroup> TaskGroups { get; set; }
        public virtual DbSet<TaskStatus> TaskStatuses { get; set; }
        public virtual DbSet<Task> Tasks { get; set; }

        /// <summary>
        /// Books time to the job under its present status.
        /// </summary>
        public int? AddTimeTravelToJob(int jobId, int? personId, DateTime start, DateTime finish, int breaks, int paidBreaks, decimal hours, int travelTime, bool pdms, bool parkingExpenses, int consumedJobPhaseId, int? createdByUserId)
        {
            // JobStatusId is read from the job at insert time, so it captures the status the job
            // has then, and later status changes do not rewrite it. First throws when no job has
            // jobId, before anything is added. consumedJobPhaseId is stored as DtoolsPhaseId.
            var time = TimeTravels.Add(new TimeTravel() { JobId = jobId, JobStatusId = Jobs.Where(j => j.Id == jobId).Select(j => j.StatusId).First(), UserId = personId, Start = start, Finish = finish, Breaks = breaks, PaidBreaks = paidBreaks, Hours = hours, TravelTime = travelTime, Pdms = pdms, ParkingExpenses = parkingExpenses, DtoolsPhaseId = consumedJobPhaseId, CreatedByUserId = createdByUserId });
            SaveChanges();
            // The Id is filled in by the SaveChanges call just before.
            return time.Id;
        }

        public void UpdateTimeTravel(int? timeId, int? personId, DateTime start, DateTime finish, int breaks, int paidBreaks, decimal hours, int travelTime, bool pdms, bool parkingExpenses, int consumedJobPhaseId, int? updatedByUserId)
        {
            // Single throws when no entry has timeId, and a null timeId matches nothing. JobId,
            // JobStatusId and the creation fields are left as first recorded.
            var time = TimeTravels.Single(t => t.Id == timeId);
            time.UserId = personId;
            time.Start = start;
            time.Finish = finish;
            time.Breaks = breaks;
            time.PaidBreaks = paidBreaks;
            time.Hours = hours;
            time.TravelTime = travelTime;
            time.Pdms = pdms;
            time.ParkingExpenses = parkingExpenses;
            time.DtoolsPhaseId = consumedJobPhaseId;
            time.UpdatedByUserId = updatedByUserId;
            // Only the properties that changed on the tracked entity are written.
            SaveChanges();
        }

        /// <summary>
        /// Throws when there is no such entry.
        /// </summary>
        public void DeleteTime(int timeId)
        {
            // The row is loaded first because Remove needs a tracked entity, so each delete costs
            // a select before the delete.
            TimeTravels.Remove(TimeTravels.Single(t => t.Id == timeId));
            SaveChanges();
        }
    }
}
