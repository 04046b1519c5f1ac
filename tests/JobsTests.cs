/*
 * Checks the job calls: listing jobs, reading one job, changing its status and saving a key date.
 * The constructor writes crm.json with one active site and one whose statecode is 1. It then seeds
 * brands, a three-step status chain and four jobs with INSERT OR IGNORE, so running it before each
 * test keeps a single copy of those rows. Assertions read the service replies and also the
 * database and CRM file that the service writes.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class JobsTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// These are static so that each test instance, built anew per test, uses the same two site
        /// ids that the INSERT OR IGNORE rows were first written with.
        /// </summary>
        private static readonly Guid Site = Guid.NewGuid(), OldSite = Guid.NewGuid();
        private readonly ServiceFixture service;

        public JobsTests(ServiceFixture service)
        {
            this.service = service;
            File.WriteAllText(Path.Combine(service.DataDirectory, "crm.json"), JsonConvert.SerializeObject(new object[]
            {
                new { LogicalName = "new_sitedetail", Id = Site, Attributes = new { new_siteinfoid = new { LogicalName = "account", Id = Site, Name = "Ann" }, new_siteaddress1 = "Main St" } },
                new { LogicalName = "new_sitedetail", Id = OldSite, Attributes = new { statecode = new { Value = 1 } } }
            }));
            // NextStatusId chains Design (1) to Prewire (2) to Fitoff (3). Job 3 is deleted, job 1
            // has 40 prewire hours at 80 percent, and job 2 points at the deactivated site.
            service.Sql("INSERT OR IGNORE INTO Brand (Id, Name) VALUES (1, 'B');INSERT OR IGNORE INTO JobStatus (Id, Name, NextStatusId) VALUES (3, 'Fitoff', NULL), (2, 'Prewire', 3), (1, 'Design', 2);"
                + "INSERT OR IGNORE INTO Job (Id, MsCrmSiteId, StatusId, BrandId, MoneyworksJobSheetId, Deleted, JobPrewireTime, PrewireAllocationPercent)"
                + " VALUES (1, @p0, 1, 1, 'J1', 0, 40, 80), (2, @p1, 1, 1, 'J2', 0, 0, 0), (3, @p0, 1, 1, 'J3', 1, 0, 0), (4, @p0, 1, 1, 'J4', 0, 0, 0)", Site.ToString(), OldSite.ToString());
        }

        [Fact]
        public void GetJobsListsRecentAndAllJobs()
        {
            var token = service.SignIn("gus");
            // Views go to the newest user, gus, just signed in. Job 2 has the later WhenViewed and
            // comes first in the recent list.
            service.Sql("INSERT INTO UserJobView (JobId, UserId, WhenViewed) VALUES (4, @p0, '2026-01-01'), (2, @p0, '2026-02-01')", service.Sql("SELECT MAX(Id) FROM User"));

            var data = service.Get("GetJobs", token)["Data"];
            Assert.Equal(new[] { 2, 4 }, data["userInvolvedJobData"].Select(j => (int)j["jobId"]));
            // Three entries cover jobs 1, 2 and 4, the ones not deleted. Job 2's site has
            // statecode 1 and so gets the deactivation text, while the others join account name
            // and address.
            Assert.Equal(new[] { "Ann, Main St", "This account is deactivated in CRM", "Ann, Main St" }, data["allData"].Select(j => (string)j["siteDescriptor"]));
        }

        [Fact]
        public void GetJobGathersDetailsAndRecordsTheView()
        {
            var token = service.SignIn("hal");
            service.Sql("INSERT INTO SiteDetailCache (New_SiteDetailId, New_PrewireStartDate) VALUES (@p0, '2026-05-04 12:00:00');"
                + "INSERT INTO JobGrossProfit (BrandId, MoneyworksJobSheetId, RecordedDate, GrossProfit) VALUES (1, 'J1', '2026-02-01', 31.25), (1, 'J1', '2026-01-01', 35)", Site.ToString());

            var job = service.Get("GetJob?jobId=1", token)["Data"][0];
            // The cached prewire start date comes back as day-month-year.
            Assert.Equal("04-05-2026", (string)job["prewireStart"]);
            // 32 is job 1's 40 prewire hours times its 80 percent allocation, with the percent on
            // a second line.
            Assert.Equal("32\n(80%)", (string)job["timeData"][3][2]);
            // Figures come oldest first: 35 from January before 31.25 from February, though they
            // were inserted the other way round.
            Assert.Equal(new[] { 35m, 31.25m }, job["grossProfitData"].Select(g => (decimal)g));
            // Reading the job adds exactly one UserJobView row for it.
            Assert.Equal(1L, service.Sql("SELECT COUNT(*) FROM UserJobView WHERE JobId = 1"));
        }

        [Fact]
        public void ChangeJobStatusSavesTheStatus()
        {
            var data = service.Post("ChangeJobStatus", service.SignIn("ida"), new { jobId = "4", statusId = "2" })["Data"];
            Assert.Equal(2L, service.Sql("SELECT StatusId FROM Job WHERE Id = 4"));
            // PreviousStatus is the status just set (Prewire), Status is the one after it in the
            // chain (Fitoff), and MovePhase is the one before it (Design).
            Assert.Equal(new[] { "Prewire", "Design", "Fitoff" }, new[] { "PreviousStatus", "MovePhase", "Status" }.Select(k => (string)data[k]["Name"]));
            // A second user moves the job back, then moves it again using the token that reply
            // handed back, since the token sent is spent.
            var reply = service.Post("ChangeJobStatus", service.SignIn("ivy"), new { jobId = "4", statusId = "1" });
            Assert.True((bool)reply["Succeeded"]);
            Assert.True((bool)service.Post("ChangeJobStatus", (Guid)reply["Token"], new { jobId = "4", statusId = "3" })["Succeeded"]);
        }

        [Fact]
        public void SaveJobKeyDateUpdatesCrmAndQueuesAnEmail()
        {
            service.Post("SaveJobKeyDate", service.SignIn("jon"), new { jobId = "1", dateName = "Prewire Start", dateValue = "2027-01-05" });
            // The saved date is stored in the CRM file with a midnight time.
            Assert.Contains("\"new_prewirestartdate\": \"2027-01-05T00:00:00\"", File.ReadAllText(Path.Combine(service.DataDirectory, "crm.json")));
            // A queued email with template 1 carries Parameters JSON naming job 1.
            Assert.Contains("\"JobId\":1,", (string)service.Sql("SELECT Parameters FROM QueuedEmail WHERE TemplateId = 1"));
        }
    }
}
