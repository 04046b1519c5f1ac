/*
 * Reads jobs' time entries, a brand's users, task lists and lookup lists from TelrevelDataContext,
 * and projects each row into a small flat type whose names come from related rows. Every read
 * opens its own context and runs its query with ToList before that context is disposed.
 * Task.Create and Task.UpdateTask instead work on a context the caller passes in and save on it at
 * once. Task.DeleteTask opens its own context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrevel.Data;

namespace Telrevel.Logic
{
    /// <summary>
    /// One time entry as shown for a job, with related rows flattened to names: the status and
    /// phase names, the person's full name and the job's sheet id.
    /// </summary>
    public class TimeTravel
    {
        public int Id { get; set; }
        public DateTime Start { get; set; }
        public DateTime? Finish { get; set; }
        public int Breaks { get; set; }
        public int PaidBreaks { get; set; }
        public int TravelTime { get; set; }
        public decimal Hours { get; set; }
        /// <summary>
        /// The status recorded on the entry itself, while JobStatus below is the status the job has
        /// now, so the two can differ.
        /// </summary>
        public string TimeJobStatus { get; set; }
        public string JobStatus { get; set; }
        public string JobPhase { get; set; }
        public bool Pdms { get; set; }
        public bool ParkingExpenses { get; set; }
        public string Person { get; set; }
        public string SynchronisationStatus { get; set; }
        /// <summary>
        /// Taken from the job, so every entry of one job carries the same value.
        /// </summary>
        public string MoneyworksJobSheetId { get; set; }
        public int JobId { get; set; }
    }

    public partial class Job
    {
        /// <summary>
        /// The job's time entries; only the user's when userId is given.
        /// </summary>
        public static IEnumerable<TimeTravel> GetTimeTravelForJob(int jobId, int? userId)
        {
            // The query must run inside this block, which is why it ends in ToList; a lazy result
            // enumerated after the block would need a disposed context.
            using (var database = new TelrevelDataContext())
            {
                // A null userId drops the user filter and gives every person's entries, oldest
                // Start first. For jobId 5 and userId 7, only user 7's entries on job 5 come back.
                return database.TimeTravels.Where(t => t.JobId == jobId && (userId == null || t.UserId == userId)).OrderBy(t => t.Start).Select(t => new TimeTravel()
                {
                    Id = t.Id,
                    Start = t.Start,
                    Finish = t.Finish,
                    Breaks = t.Breaks,
                    PaidBreaks = t.PaidBreaks,
                    TravelTime = t.TravelTime,
                    Hours = t.Hours,
                    TimeJobStatus = t.JobStatus.Name,
                    JobStatus = t.Job.JobStatus.Name,
                    JobPhase = t.DtoolsPhase.Name,
                    Pdms = t.Pdms,
                    ParkingExpenses = t.ParkingExpenses,
                    Person = t.User.Fullname,
                    SynchronisationStatus = t.SynchronisationStatus,
                    MoneyworksJobSheetId = t.Job.MoneyworksJobSheetId,
                    JobId = t.JobId
                }).ToList();
            }
        }
    }

    public partial class User
    {
        /// <summary>
        /// Gives the users linked to the brand through UserBrands, leaving out deleted ones. Only
        /// Id and FullName are filled, so Role is null and IsAllowed is false for every permission
        /// on these objects. A user linked to the brand by two rows appears twice.
        /// </summary>
        public static IEnumerable<User> GetListForAddTime(int brandId)
        {
            using (var database = new TelrevelDataContext())
            {
                return database.UserBrands.Where(b => b.BrandId == brandId && !b.User.Deleted).Select(b => new User() { Id = b.UserId, FullName = b.User.Fullname }).ToList();
            }
        }
    }

    public partial class JobStatus
    {
        /// <summary>
        /// The phase a new time entry starts on for the role at the job's status.
        /// </summary>
        public static object GetDtoolsJobPhaseAsDefault(int jobId, int roleId, int statusId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Gives an anonymous object with PhaseId and Name from a mapping for the status
                // and role, or null when there is none. The query sets no order, so it does not
                // fix which of several mappings is returned.
                return database.JobStatusDtoolsPhases.Where(p => p.JobStatusId == statusId && p.RoleId == roleId).Select(p => new { PhaseId = p.DtoolsPhaseId, Name = p.DtoolsPhase.Name }).FirstOrDefault();
            }
        }
    }

    public static class DTools
    {
        public static IEnumerable<IdNamePair<int>> GetDtoolsPhases()
        {
            using (var database = new TelrevelDataContext())
            {
                return database.DtoolsPhases.Select(p => new IdNamePair<int>() { Id = p.Id, Name = p.Name }).ToList();
            }
        }
    }

    /// <summary>
    /// One task as listed for a job, with the category, group, status and user names filled from
    /// related rows next to their ids.
    /// </summary>
    public class TaskRow
    {
        public int Id { get; set; }
        public string MoneyworksJobSheetId { get; set; }
        public string Description { get; set; }
        public int? TaskCategoryId { get; set; }
        public string TaskCategoryName { get; set; }
        public int? GroupId { get; set; }
        public string GroupName { get; set; }
        public int? StatusId { get; set; }
        public string StatusName { get; set; }
        public int? CreatedByUserId { get; set; }
        public string CreatedByUserFullName { get; set; }
        public DateTime CreatedTimestamp { get; set; }
        public int? UpdatedByUserId { get; set; }
        public string UpdatedByUserFullName { get; set; }
        public DateTime? UpdatedTimestamp { get; set; }
        public bool StatusFinal { get; set; }
    }

    /// <summary>
    /// Reads the task lookup lists and changes single tasks. Inside this class the name Task means
    /// the class itself, so the stored entity is written Data.Task.
    /// </summary>
    public static class Task
    {
        public static IEnumerable<IdNamePair<int>> GetCategoryList()
        {
            using (var database = new TelrevelDataContext())
            {
                return database.TaskCategories.Select(c => new IdNamePair<int>() { Id = c.Id, Name = c.Name }).ToList();
            }
        }

        public static IEnumerable<IdNamePair<int>> GetGroupList()
        {
            using (var database = new TelrevelDataContext())
            {
                return database.TaskGroups.Select(g => new IdNamePair<int>() { Id = g.Id, Name = g.Name }).ToList();
            }
        }

        public static IEnumerable<IdNamePair<int>> GetStatusList()
        {
            using (var database = new TelrevelDataContext())
            {
                return database.TaskStatuses.Select(s => new IdNamePair<int>() { Id = s.Id, Name = s.Name }).ToList();
            }
        }

        /// <summary>
        /// The caller owns the context and its lifetime, and SaveChanges here also commits any
        /// other changes already pending on it.
        /// </summary>
        public static void Create(TelrevelDataContext database, int jobId, string description, int statusId, int categoryId, int groupId, int userId)
        {
            database.Tasks.Add(new Data.Task() { JobId = jobId, Description = description, StatusId = statusId, TaskCategoryId = categoryId, GroupId = groupId, CreatedByUserId = userId, CreatedTimestamp = DateTime.Now });
            database.SaveChanges();
        }

        public static void UpdateTask(TelrevelDataContext database, int id, string description, int statusId, int categoryId, int groupId, int userId)
        {
            // Single throws when no task has this id, so nothing is saved for an unknown id.
            var task = database.Tasks.Single(t => t.Id == id);
            task.Description = description;
            task.StatusId = statusId;
            task.TaskCategoryId = categoryId;
            task.GroupId = groupId;
            // Every update overwrites all four fields and stamps who changed the task and when, in
            // local time. A caller must pass the current values of any field it does not mean to
            // change.
            task.UpdatedByUserId = userId;
            task.UpdatedTimestamp = DateTime.Now;
            database.SaveChanges();
        }

        /// <summary>
        /// Single throws when the id matches no task, so a second delete of the same id throws.
        /// </summary>
        public static void DeleteTask(int taskId)
        {
            using (var database = new TelrevelDataContext())
            {
                database.Tasks.Remove(database.Tasks.Single(t => t.Id == taskId));
                database.SaveChanges();
            }
        }
    }

    public static class Tasks
    {
        /// <summary>
        /// The job's tasks, of the status when given, with final ones if includeFinal.
        /// </summary>
        public static IEnumerable<TaskRow> GetList(int jobId, int? statusId, bool includeFinal)
        {
            using (var database = new TelrevelDataContext())
            {
                // The job filter is always applied. The status filter applies only when statusId
                // is given, and tasks with a final status are kept only when includeFinal is true.
                // For statusId null and includeFinal false, every non-final task of the job is
                // returned. The nullable cast makes a Final that comes back null count as not
                // final, so such tasks stay in.
                return database.Tasks.Where(t => t.JobId == jobId && (statusId == null || t.StatusId == statusId) && (includeFinal || (bool?)t.Status.Final != true)).Select(t => new TaskRow()
                {
                    Id = t.Id,
                    MoneyworksJobSheetId = t.Job.MoneyworksJobSheetId,
                    Description = t.Description,
                    TaskCategoryId = t.TaskCategoryId,
                    TaskCategoryName = t.TaskCategory.Name,
                    GroupId = t.GroupId,
                    GroupName = t.Group.Name,
                    StatusId = t.StatusId,
                    StatusName = t.Status.Name,
                    CreatedByUserId = t.CreatedByUserId,
                    CreatedByUserFullName = t.CreatedByUser.Fullname,
                    CreatedTimestamp = t.CreatedTimestamp,
                    UpdatedByUserId = t.UpdatedByUserId,
                    UpdatedByUserFullName = t.UpdatedByUser.Fullname,
                    UpdatedTimestamp = t.UpdatedTimestamp,
                    StatusFinal = (bool?)t.Status.Final == true
                }).ToList();
            }
        }
    }
}
