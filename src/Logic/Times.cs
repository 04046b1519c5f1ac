using System;
using System.Collections.Generic;
using System.Linq;
using Telrevel.Data;

namespace Telrevel.Logic
{
    public class TimeTravel
    {
        public int Id { get; set; }
        public DateTime Start { get; set; }
        public DateTime? Finish { get; set; }
        public int Breaks { get; set; }
        public int PaidBreaks { get; set; }
        public int TravelTime { get; set; }
        public decimal Hours { get; set; }
        public string TimeJobStatus { get; set; }
        public string JobStatus { get; set; }
        public string JobPhase { get; set; }
        public bool Pdms { get; set; }
        public bool ParkingExpenses { get; set; }
        public string Person { get; set; }
        public string SynchronisationStatus { get; set; }
        public string MoneyworksJobSheetId { get; set; }
        public int JobId { get; set; }
    }

    public partial class Job
    {
        public static IEnumerable<TimeTravel> GetTimeTravelForJob(int jobId, int? userId)
        {
            throw new NotImplementedException();
        }
    }

    public partial class User
    {
        public static IEnumerable<User> GetListForAddTime(int brandId)
        {
            throw new NotImplementedException();
        }
    }

    public partial class JobStatus
    {
        public static object GetDtoolsJobPhaseAsDefault(int jobId, int roleId, int statusId)
        {
            throw new NotImplementedException();
        }
    }

    public static class DTools
    {
        public static IEnumerable<IdNamePair<int>> GetDtoolsPhases()
        {
            throw new NotImplementedException();
        }
    }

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

    public static class Task
    {
        public static IEnumerable<IdNamePair<int>> GetCategoryList()
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<IdNamePair<int>> GetGroupList()
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<IdNamePair<int>> GetStatusList()
        {
            throw new NotImplementedException();
        }

        public static void Create(TelrevelDataContext database, int jobId, string description, int statusId, int categoryId, int groupId, int userId)
        {
            throw new NotImplementedException();
        }

        public static void UpdateTask(TelrevelDataContext database, int id, string description, int statusId, int categoryId, int groupId, int userId)
        {
            throw new NotImplementedException();
        }

        public static void DeleteTask(int taskId)
        {
            throw new NotImplementedException();
        }
    }

    public static class Tasks
    {
        public static IEnumerable<TaskRow> GetList(int jobId, int? statusId, bool includeFinal)
        {
            throw new NotImplementedException();
        }
    }
}
