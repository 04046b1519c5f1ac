/*
 * Runs the time and task endpoints end to end against a shared service fixture: each test seeds
 * rows with raw SQL, then calls Post and Get in turn. Every reply carries a fresh token that is
 * passed into the next call, so the calls must run in order. The two tests use separate id ranges
 * and sign-in names, so their seed rows do not collide.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class TimesTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// One fixture instance is shared by both tests in this class.
        /// </summary>
        private readonly ServiceFixture service;

        public TimesTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void SaveTimeBooksTheTechsTimeThatGetTimesShowsAndDeleteTimeRemoves()
        {
            var token = service.SignIn("tim");
            service.Sql(@"INSERT INTO Brand (Id, Name) VALUES (10, 'B'); INSERT INTO JobStatus (Id, Name) VALUES (10, 'Prewire');
                INSERT INTO Job (Id, MsCrmSiteId, StatusId, BrandId) VALUES (10, '00000000-0000-0000-0000-000000000010', 10, 10);
                INSERT INTO User (Id, Username, Fullname) VALUES (10, 'tech', 'Tech'); INSERT INTO UserBrand (UserId, BrandId) VALUES (10, 10);
                INSERT INTO DtoolsPhase (Id, Name) VALUES (10, 'Fitoff'); INSERT INTO JobStatusDtoolsPhase (JobStatusId, RoleId, DtoolsPhaseId) VALUES (10, 1, 10)");
            // timeId 0 makes the first SaveTime a create; the same object is reused with the real
            // id for the update and both deletes.
            var time = JObject.FromObject(new { jobId = 10, timeId = 0, start = "2025-03-04 08:00", finish = "2025-03-04 16:30", hours = 8, breaks = 30, paidBreaks = 0, travelTime = 15, pdms = true, parkingExpenses = false, consumedJobPhaseId = 10, techId = 10 });

            token = (Guid)service.Post("SaveTime", token, time)["Token"];
            // Reads the new row's id so the second SaveTime updates that row rather than adding
            // another; Single below confirms only one entry exists.
            time["timeId"] = service.Sql("SELECT Id FROM TimeTravel").ToString();
            time["finish"] = "2025-03-04 17:00";
            var reply = service.Get("GetTimes?jobId=10", (Guid)service.Post("SaveTime", token, time)["Token"]);

            var entry = reply["Data"]["times"].Single();
            // Start is expected as day-month-year, so 2025-03-04 shows as 04-03-2025; FinishTime
            // 17:00 shows the update took effect.
            Assert.Equal(new[] { "04-03-2025", "08:00", "17:00", "Tech", "Fitoff", "Prewire" }, new[] { "Start", "StartTime", "FinishTime", "Person", "JobPhase", "TimeJobStatus" }.Select(k => (string)entry[k]));
            Assert.Equal("Tech", (string)reply["Data"]["users"].Single()["FullName"]);
            Assert.Equal(10, (int)reply["Data"]["currentJobPhase"]["PhaseId"]);
            reply = service.Post("DeleteTime", (Guid)reply["Token"], time);
            Assert.True((bool)reply["Succeeded"]);
            // A second delete finds no row, so the reply carries an error message instead.
            Assert.Equal("Sequence contains no elements", (string)service.Post("DeleteTime", (Guid)reply["Token"], time)["ErrorMessage"]);
        }

        [Fact]
        public void SaveTaskCreatesOrUpdatesAndDeleteTaskRemoves()
        {
            var token = service.SignIn("tas");
            service.Sql(@"INSERT INTO Brand (Id, Name) VALUES (20, 'B'); INSERT INTO Job (Id, MsCrmSiteId, BrandId) VALUES (20, 'x', 20);
                INSERT INTO TaskStatus (Id, Name, Final) VALUES (20, 'Open', 0), (21, 'Done', 1); INSERT INTO TaskCategory (Id, Name) VALUES (20, 'AV');
                INSERT INTO TaskGroup (Id, Name) VALUES (20, 'L1')");
            // id -1 marks a new task, so posting it twice creates two tasks.
            var task = JObject.FromObject(new { id = -1, jobId = 20, description = "TV", statusId = 20, categoryId = 20, groupId = 20 });

            token = (Guid)service.Post("SaveTask", token, task)["Token"];
            token = (Guid)service.Post("SaveTask", token, task)["Token"];
            // Rewrites the lower-id task; the higher-id one is deleted next, leaving just this
            // one.
            task = JObject.FromObject(new { id = service.Sql("SELECT MIN(Id) FROM Task"), jobId = 20, description = "Cables", statusId = 21, categoryId = 20, groupId = 20 });
            token = (Guid)service.Post("SaveTask", token, task)["Token"];
            var data = service.Get("GetTasks?jobId=20", (Guid)service.Post("DeleteTask", token, new { taskId = service.Sql("SELECT MAX(Id) FROM Task") })["Token"])["Data"];

            var saved = data["tasks"].Single();
            // StatusFinal reads True because status 21 was seeded with Final 1.
            Assert.Equal(new[] { "Cables", "AV", "L1", "Done", "tas Tester", "True" }, new[] { saved["Description"], saved["Category"]["name"], saved["Group"]["name"], saved["Status"]["name"], saved["UpdatedByUser"]["name"], saved["StatusFinal"] }.Select(v => (string)v));
            Assert.Equal("Open", (string)data["statuses"][0]["name"]);
        }
    }
}
