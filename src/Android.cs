/*
 * Exposes a WCF web service that a mobile client calls over HTTP GET and POST with JSON to read
 * and change jobs, time entries, materials, tasks, variations, notes, key dates, job statuses and
 * stocktake data. Apart from the two login operations, every operation first calls
 * APIResult.ValidateToken and returns its result unchanged when that result is not null. The
 * logins hand out the token and expiry the client presents later, and RenewAuthenticationToken
 * extends them. Read operations gather data from the Logic layer, the Telrevel database, the CRM
 * data warehouse and live CRM, then flatten it into anonymous objects wrapped by
 * APIResult.Success. Write operations mostly parse the POST body into a string dictionary, convert
 * each field by hand, and pass the values to Logic methods or to stored procedures on a
 * TelrevelDataContext opened for that call. The class holds no fields, and each operation opens
 * and disposes its own contexts.
 */
using Telrevel.Logic;
using Telrevel.Logic.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.Runtime.Remoting.Proxies;
using Telrevel.Logic.ReturnTypes;
using Telrevel.Logic.UK;
using System.Web;
using StockProfitReportItem = Telrevel.Logic.ReturnTypes.StockProfitReportItem;
using AA.Common.Helpers;
using AA.Common.Extension;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk;
using System.Text.RegularExpressions;
using System.Data.Entity;
using CrmDataWarehouse = Telrevel.Data.CrmDataWarehouse;
using CrmServiceContext = Telrevel.Data.Crm.Entities.CrmServiceContext;
using TelrevelDataContext = Telrevel.Data.TelrevelDataContext;
using StocktakeCount = Telrevel.Data.StocktakeCount;
using UserJobView = Telrevel.Data.UserJobView;
using Product = Telrevel.Logic.Product;
using Stocktake = Telrevel.Logic.Stocktake;

namespace Telrevel.AndroidService
{
    /// <summary>
    /// The service uses an empty namespace and allows ASP.NET compatibility. With Allowed,
    /// HttpContext.Current and its Session exist only when compatibility is switched on in
    /// configuration, and ValidateUserByEmailAddress writes to that session.
    /// </summary>
    [ServiceContract(Namespace = "")]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Android
    {
        // To use HTTP GET, add [WebGet] attribute. (Default ResponseFormat is WebMessageFormat.Json)
        // To create an operation that returns XML,
        //     add [WebGet(ResponseFormat=WebMessageFormat.Xml)],
        //     and include the following line in the operation body:
        //         WebOperationContext.Current.OutgoingResponse.ContentType = "text/xml";

        /// <summary>
        /// Gets the time entries for a job along with the users and phases time can be added for
        /// </summary>
        /// <param name="jobId">The ID of the job to return times for</param>
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetTimes(int jobId)
        {
            // ValidateToken returns an object only when the call should stop, and that object goes
            // back to the client as is. Otherwise the method carries on, and the out userId is
            // what later code treats as the caller's id. The same gate opens every token-checked
            // operation below.
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Brand, times and job are loaded separately. brand.Id limits the user list to people
            // who may add time for this brand.
            var brand = Job.GetJobBrand(jobId);
            var currentUser = Logic.User.GetCurrent();
            var times = Job.GetTimeTravelForJob(jobId, null);
            var job = Job.Get(jobId);

            // The default phase offered to the app depends on the current user's role and on the
            // job's status. A job with no status id passes 0.
            object jobPhase = Logic.JobStatus.GetDtoolsJobPhaseAsDefault(jobId, currentUser.Role.Id, job.Status.Id ?? 0);

            // Create the object to return
            var returnVal = new
            {
                times = times.Select(x =>
                   new
                   {
                       Id = x.Id,
                       Start = x.Start.ToString("dd-MM-yyyy"),
                       StartTime = x.Start.ToString("HH:mm"),
                       Finish = x.Finish.HasValue ? x.Finish.Value.ToString("dd-MM-yyyy") : string.Empty,
                       FinishTime = x.Finish.HasValue ? x.Finish.Value.ToString("HH:mm") : string.Empty,
                       Breaks = x.Breaks,
                       PaidBreaks = x.PaidBreaks,
                       TravelTime = x.TravelTime,
                       Hours = x.Hours,
                       TimeJobStatus = x.TimeJobStatus,
                       JobStatus = x.JobStatus,
                       JobPhase = x.JobPhase,
                       Pdms = x.Pdms,
                       ParkingExpenses = x.ParkingExpenses,
                       Person = x.Person,
                       SynchronisationStatus = x.SynchronisationStatus,
                       MoneyworksJobsheetId = x.MoneyworksJobSheetId,
                       JobId = x.JobId
                   }).ToArray(),
                users = User.GetListForAddTime(brand.Id).OrderBy(u => u.FullName).Select(u => new { UserId = u.Id, FullName = u.FullName }).ToArray(),
                phases = Logic.DTools.GetDtoolsPhases().Select(p => new { PhaseId = p.Id, Name = p.Name }).ToArray(),
                currentJobPhase = jobPhase,
                isBrandAdmin = Logic.User.GetCurrent().IsAllowed(Logic.Permission.CanApproveTime),
                canUpdateTime = job.Status.Name != "Complete"
            };

            // Dates go out as dd-MM-yyyy strings and times as HH:mm, with empty strings when there
            // is no finish. canUpdateTime is false only when the status name is exactly
            // "Complete", compared case-sensitively. isBrandAdmin reflects the current user's
            // CanApproveTime permission, and users are sorted by full name.
            return APIResult<dynamic>.Success(returnVal);
        }

        /// <summary>
        /// Gets a job's list of materials/products
        /// </summary>
        /// <param name="jobId">The ID of the job to return materials for</param>
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetMaterials(int jobId)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return (result);
            }
            // The brand is loaded first because both the product catalogue and the
            // IsVariationProduct flag below are scoped to it.
            var jobBrand = Job.GetJobBrand(jobId);
            var job = Logic.Job.Get(jobId);
            var allProducts = Logic.Products.GetList(jobBrand.Id);
            
            // I've split all these out to make it a little easier to read
            var data = new
            {
                productStatuses = JobProduct.GetJobProductStatuses().Select(s => new { Id = s.Id, Name = s.Name, HexColour = s.HexColour }).ToArray(),
                jobProducts = Logic.Job.GetJobProducts(jobId, null).Products.Select(i => new
                {
                    Id = i.Id,
                    Product = new { Id = i.Product.Id, Description = i.Product.Description, Code = i.Product.Code + " - " + i.Product.Description, Supplier = i.Product.Supplier, Cost = i.Cost, Retail = i.Retail, ItemCode = i.Product.Code },
                    Quantity = i.Quantity,
                    IsDToolsCost = i.IsDToolsCost,
                    Used = i.Used,
                    UsedStock = i.UsedStock,
                    Status = new { Id = i.Status.Id, Name = i.Status.Name, HexColour = i.Status.HexColour },
                    Source = i.Source,
                    CreateUser = i.CreateUpdateMetaData?.CreateUser,
                    CreateTimestamp = i.CreateUpdateMetaData?.CreateTimestamp.ToString(),
                    UpdateUser = i.CreateUpdateMetaData?.UpdateUser,
                    UpdateTimestamp = i.CreateUpdateMetaData?.UpdateTimestamp.ToString(),
                    IsBomProduct = i.Product.Deleted,
                    IsVariationProduct = i.Product.Brand.Id != jobBrand.Id,
                    StockTransferredToAA = Utils.GetStockTransferredToAA(jobId, i.Product.Code),
                    JobPhase = i.JobPhase,
                    Cost = i.Cost,
                    MoneyworksJobSheetId = i.MoneyworksJobSheetId
                }).ToArray(),
                allProducts = allProducts.Select(p => new
                {
                    Id = p.Id,
                    Code = p.Code,
                    Description = p.Description,
                    ProductCodeAndDescription = p.Code + " - " + p.Description + " - " + p.Supplier,
                    Cost = p.Cost,
                    Retail = p.Retail,
                    Supplier = p.Supplier
                }).ToArray(),
                editable = job.Status.Name != "Complete"
            };

            // In each job product, Code joins the code and description with " - ", while ItemCode
            // keeps the bare code. IsBomProduct is taken from the product's Deleted flag, and
            // IsVariationProduct is true when the product belongs to a brand other than the job's.
            // Audit fields use ?., so a row without metadata sends nulls. StockTransferredToAA
            // makes one Utils call per row. editable uses the same "Complete" test as GetTimes.
            return APIResult<dynamic>.Success(data);
        }

        /// <summary>
        /// Retrieves a list of all tasks for the specified job
        /// </summary>
        /// <param name="jobId">The ID of the job tasks are required for</param>
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetTasks(int jobId)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Categories, groups and statuses go out with lower-case id and name keys so the app
            // can fill its pickers, and each task points at them by the same ids.
            var categories = Task.GetCategoryList().Select(c => new { id = c.Id, name = c.Name }).ToArray();
            var groups = Task.GetGroupList().Select(g => new { id = g.Id, name = g.Name }).ToArray();
            var statuses = Task.GetStatusList().Select(s => new { id = s.Id, name = s.Name }).ToArray();
            // Tasks are listed with null and true as the other arguments. UpdatedTimestamp stays
            // null for a task that was never updated. CreatedTimestamp is formatted in the server
            // culture's default style.
            var tasks = Logic.Tasks.GetList(jobId, null, true).Select(t => new
            {
                Id = t.Id,
                MoneyworksJobsheetId = t.MoneyworksJobSheetId,
                Description = t.Description,
                Category = new { id = t.TaskCategoryId, name = t.TaskCategoryName },
                Group = new { id = t.GroupId, name = t.GroupName },
                Status = new { id = t.StatusId, name = t.StatusName },
                CreatedByUser = new { id = t.CreatedByUserId, name = t.CreatedByUserFullName },
                CreatedTimestamp = t.CreatedTimestamp.ToString(),
                UpdatedByUser = new { id = t.UpdatedByUserId, name = t.UpdatedByUserFullName },
                UpdatedTimestamp = t.UpdatedTimestamp == null ? null : t.UpdatedTimestamp.Value.ToString(),
                StatusFinal = t.StatusFinal
            }).ToArray();

            var data = new
            {
                categories = categories,
                groups = groups,
                statuses = statuses,
                tasks = tasks
            };

            return APIResult<dynamic>.Success(data);
        }

        /// <summary>
        /// Validates a username and password combination and begins the authentication process.
        /// </summary>
        /// <param name="username">The username of the username password combination that's being validated.</param>
        /// <param name="hashedPassword">The hashed password belonging to the specified username.</param>
        /// <returns>An AndroidAPIResult object with userValid set to true/false and a token where valid.</returns>
        [OperationContract]
        [WebGet]
        public APIResult<bool> ValidateUser(string username, string hashedPassword)
        {
            // Looks up a user who is not marked deleted and whose username and already-hashed
            // password match exactly. This method does no hashing, so the client must send the
            // same hash the database holds.
            Telrevel.Data.User user;

            // Attempts to log the user in using the details.
            using (TelrevelDataContext db = new TelrevelDataContext())
            {
                user = db.Users.Where(u => u.Username == username && u.HashedPassword == hashedPassword && u.Deleted == false).FirstOrDefault();

                // if the user exists
                if (user != null)
                {
                    // remove existing tokens from the database
                    db.MobileTokens.RemoveRange(user.MobileTokens);

                    // create a new token
                    var token = Authentication.CreateToken(db, user);

                    // Get it's expiration date
                    var tokenExpiry = Authentication.getTokenExpiration(db, token);
                    // The user's existing mobile tokens are removed from the context before
                    // CreateToken is given it, so old tokens do not sit beside the new one. The
                    // new token's expiry is then read back and sent to the client with it.
                    return new APIResult<bool>() { Data = true, Succeeded = true, Token = token, TokenExpiration = tokenExpiry };
                }
            }
            // A rejected login still reports Succeeded = true. The client has to read Data (false
            // here) and the null token to know that the credentials failed.
            return new APIResult<bool>() { Data = false, ErrorMessage = "Invalid username or password", Succeeded = true, Token = null, TokenExpiration = null };
        }

        /// <summary>
        /// Works like ValidateUser but matches on email address. On success it also stores UserId,
        /// FullName and LoggedIn in the ASP.NET session, so later requests in the same session
        /// carry these values.
        /// </summary>
        [OperationContract]
        [WebGet]
        public APIResult<bool> ValidateUserByEmailAddress(string email, string hashedPassword)
        {
            Telrevel.Data.User user;

            // Attempts to log the user in using the details.
            using (TelrevelDataContext db = new TelrevelDataContext())
            {
                // When more than one undeleted user has this email and hash, FirstOrDefault takes
                // the first row the database returns.
                user = db.Users.Where(u => u.Email == email && u.HashedPassword == hashedPassword && u.Deleted == false).FirstOrDefault();
                

                // if the user exists
                if (user != null)
                {
                    // remove existing tokens from the database
                    db.MobileTokens.RemoveRange(user.MobileTokens);

                    // create a new token
                    var token = Authentication.CreateToken(db, user);

                    // Get it's expiration date
                    var tokenExpiry = Authentication.getTokenExpiration(db, token);

                    
                    // Logic.User.Get supplies the name parts. FullName is first and last name
                    // joined by one space, so first name "A" and last name "B" give "A B".
                    var userAccount = Logic.User.Get(user.Id);
                    
                    // Needs HttpContext.Current with session state, which exists only under
                    // ASP.NET compatibility. These session writes appear only in this method of
                    // the class.
                    HttpContext.Current.Session["UserId"] = userAccount.Id;
                    HttpContext.Current.Session["FullName"] = string.Format("{0} {1}", userAccount.FirstName, userAccount.LastName);
                    HttpContext.Current.Session["LoggedIn"] = true;

                    return new APIResult<bool>() { Data = true, Succeeded = true, Token = token, TokenExpiration = tokenExpiry};
                }
            }
            return new APIResult<bool>() { Data = false, ErrorMessage = "Invalid username or password", Succeeded = true, Token = null, TokenExpiration = null };
        }

        /// <summary>
        /// Gets the job details, site details, contacts, key dates and labour summary for a job
        /// </summary>
        /// <param name="jobId">The ID of the job to return</param>
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public APIResult<object> GetJob(int jobId)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return (result);
            }

            var job = Job.Get(jobId);
            var jobBrand = Job.GetJobBrand(jobId);
            var currentaccount = Site.FromCrm(job.SiteId, false);
            // Site contact details feed every named contact below. The project manager and head
            // technician names are then looked up as users so their mobile and email can be added.
            var sspcadetails = Sites.GetSiteContactDetails(job.SiteId);
            var aapm = User.FromFullName(sspcadetails.AAProjectManager.Name, false);
            var aathead = User.FromFullName(sspcadetails.HeadTechnician.Name, true);

            string aapm_mobile, aapm_email;
            // A contact name that matches no user leaves mobile and email as empty strings instead
            // of failing.
            if(aapm == null)
            {
                aapm_mobile = "";
                aapm_email = "";
            }
            else
            {
                aapm_mobile = aapm.MobileNumber;
                aapm_email = aapm.EmailAddress;
            }

            string aathead_mobile, aathead_email;
            if (aathead == null)
            {
                aathead_mobile = "";
                aathead_email = "";
            }
            else
            {
                aathead_mobile = aathead.MobileNumber;
                aathead_email = aathead.EmailAddress;
            }

            DateTime? nextAppointment = null;            
     
            string[] attendees = new string[] { };
            object[] userLinks = new object[] { };

            bool workOnHold = false;
            bool poNumberRequired = false;
            // site starts as an empty cache row, but the query below can replace it with null. For
            // that reason every key-date field checks for null before reading it.
            CrmDataWarehouse.SiteDetailCache site = new CrmDataWarehouse.SiteDetailCache();

            string grossProfitHistory = "";


            // Key dates and the two account flags come from the CRM data warehouse cache, not from
            // live CRM. A missing account row, or a null flag, falls back to false through ??
            // false.
            using (CrmDataWarehouse.CRMDataWarehouseEntities dw = new CrmDataWarehouse.CRMDataWarehouseEntities())
            {
                site = dw.SiteDetailCaches.Where(s => s.New_SiteDetailId == job.SiteId).FirstOrDefault();
                workOnHold = dw.AccountCaches.Where(a => a.AccountId == job.AccountId).Select(a => a.New_WorkOnHold).FirstOrDefault() ?? false;
                poNumberRequired = dw.AccountCaches.Where(a => a.AccountId == job.AccountId).Select(a => a.New_PONumberRequired).FirstOrDefault() ?? false;
            }

            using (var context = new TelrevelDataContext())
            {
                // Other jobs on the same CRM site become links of the form "Job/{id}", for example
                // "Job/512". This job, deleted jobs and jobs in status 34 (the value isDup tests)
                // are left out.
                var jobs = context.Jobs.Where(j => j.MsCrmSiteId == job.SiteId
                    && j.Id != job.Id
                    && j.StatusId != 34
                    && j.Deleted == false);

                userLinks = jobs.Select(j => new { moneyworksJobSheetId = j.MoneyworksJobSheetId, link = "Job/" + j.Id, description = j.Description }).ToArray();

                // Takes the earliest appointment for this job that starts after the server's
                // current time.
                nextAppointment = context.CalendarAppointmentO365.Where(a => a.JobId == jobId && a.StartTimestamp > DateTime.Now).OrderBy(a => a.StartTimestamp).Select(a => a.StartTimestamp).FirstOrDefault();
                // FirstOrDefault gives the default DateTime when nothing matches, so that value is
                // turned back into null, meaning no upcoming appointment.
                if (nextAppointment == new DateTime())
                    nextAppointment = null;

                // Attendees are every user with an appointment on this job at exactly that start
                // time. They are later joined with ", ".
                if (nextAppointment != null)
                    attendees = context.CalendarAppointmentO365.Where(a => a.JobId == jobId && a.StartTimestamp == nextAppointment).Select(a => a.User.Fullname).ToArray();

                // Each GetJob call records a view row for the caller at the current time and saves
                // it at once, before the labour figures are built. A missing userId is stored as
                // 0.
                var userJobView = new UserJobView() { JobId = jobId, UserId = userId ?? 0, WhenViewed = DateTime.Now };
                context.UserJobViews.Add(userJobView);
                context.SaveChanges();

                // Build the labour summary table: a label column, one column per labour type and a total column
                var labour = Job.GetLabourInfo(jobId);

                // All five arrays use one order: design, prewire, fitoff, programming, project
                // management. Index i feeds column i+1 of timeData. A new labour type has to go in
                // at the same position in every array, and the table must be widened to match.
                decimal[] quotedHours = { job.JobDesignTime, job.JobPrewireTime, job.JobFitoffTime, job.JobProgrammingTime, job.JobProjectManagementTime };
                decimal[] approvedHours = { labour.DesignVariationApproved, labour.PrewireVariationApproved, labour.FitoffVariationApproved, labour.ProgrammingVariationApproved, labour.ProjectManagementVariationApproved };
                decimal[] availableHours = { labour.DesignAvailable, labour.PrewireAvailable, labour.FitoffAvailable, labour.ProgrammingAvailable, labour.ProjectManagementAvailable };
                decimal[] usedHours = { labour.DesignUsedFreeTravelZoneAware, labour.PrewireUsedFreeTravelZoneAware, labour.FitoffUsedFreeTravelZoneAware, labour.ProgrammingUsedFreeTravelZoneAware, labour.ProjectManagementUsedFreeTravelZoneAware };
                int[] allocationPercents = { labour.DesignAllocationPercent, labour.PrewireAllocationPercent, labour.FitoffAllocationPercent, labour.ProgrammingAllocationPercent, labour.ProjectManagementAllocationPercent };

                // totalQuoted includes approved variations, and remaining is available minus used.
                // For example, quoted 40, approved 6, available 46 and used 50 give totalQuoted 46
                // and totalRemaining -4, which is shown as a negative number.
                decimal totalQuoted = quotedHours.Sum() + approvedHours.Sum();
                decimal totalAvailable = availableHours.Sum();
                decimal totalUsed = usedHours.Sum();
                decimal totalRemaining = totalAvailable - totalUsed;

                // timeData is 6 rows by 7 columns of strings. Column 0 holds the row labels,
                // columns 1 to 5 the labour types, and column 6 the totals.
                var timeData = new string[6, 7];
                timeData[0, 0] = "Quoted Hours";
                timeData[1, 0] = "Approved Variations";
                timeData[2, 0] = "Total";
                timeData[3, 0] = "Available";
                timeData[4, 0] = "Total Consumed";
                timeData[5, 0] = "Remaining";

                for (int column = 1; column <= 5; column++)
                {
                    int index = column - 1;
                    // For each column, quoted is the quote plus its approved variations, and
                    // remaining is available minus used. For example, design quoted 10, approved
                    // 2, available 12 and used 9 give quoted 12 and remaining 3.
                    decimal quoted = quotedHours[index] + approvedHours[index];
                    decimal remaining = availableHours[index] - usedHours[index];

                    // Quoted hours keep one decimal place, while approved and total are whole
                    // numbers. Math.Round on a decimal rounds halves to even, so 2.5 becomes 2 and
                    // 3.5 becomes 4.
                    timeData[0, column] = Math.Round(quotedHours[index], 1).ToString();
                    timeData[1, column] = Math.Round(approvedHours[index], 0).ToString();
                    timeData[2, column] = Math.Round(quoted, 0).ToString();
                    // The Available row shows the labour type's allocation percent as given.
                    // Consumed and remaining show percentages of available. When quoted plus
                    // approved is zero the percent is left blank, giving text such as "0\n(%)".
                    timeData[3, column] = FormatHours(availableHours[index], allocationPercents[index]);
                    timeData[4, column] = FormatHours(usedHours[index], quoted == decimal.Zero ? (decimal?)null : Math.Round(usedHours[index].AsPercentageOf(availableHours[index])));
                    timeData[5, column] = FormatHours(remaining, quoted == decimal.Zero ? (decimal?)null : Math.Round(remaining.AsPercentageOf(availableHours[index])));
                }

                // The total column follows the same rounding rules. Its available percent is
                // measured against totalQuoted, and its consumed and remaining percents against
                // totalAvailable. A zero divisor produces the fixed text "0\n(%)" without calling
                // FormatHours.
                timeData[0, 6] = Math.Round(quotedHours.Sum(), 1).ToString();
                timeData[1, 6] = Math.Round(approvedHours.Sum(), 0).ToString();
                timeData[2, 6] = Math.Round(totalQuoted, 0).ToString();
                timeData[3, 6] = totalQuoted == decimal.Zero ? "0\n(%)" : FormatHours(totalAvailable, Math.Round(totalAvailable.AsPercentageOf(totalQuoted)));
                timeData[4, 6] = totalAvailable == decimal.Zero ? "0\n(%)" : FormatHours(totalUsed, Math.Round(totalUsed.AsPercentageOf(totalAvailable)));
                timeData[5, 6] = totalAvailable == decimal.Zero ? "0\n(%)" : FormatHours(totalRemaining, Math.Round(totalRemaining.AsPercentageOf(totalAvailable)));

                // Gross profit history comes back as one comma-separated string. A null result
                // yields a single 0, so grossProfitData is never empty.
                grossProfitHistory = context.GetGrossProfitHistory(jobBrand.Id, job.MoneyworksJobSheetId, null);

                decimal[] grossProfitData = new decimal[1];

                if(grossProfitHistory != null)
                {
                    string[] gpHist = grossProfitHistory.Split(new char[] { ',' });
                    grossProfitData = new decimal[gpHist.Length];
                    // Each piece is parsed with Convert.ToDecimal in the server's culture. Under a
                    // culture that uses "." as the decimal separator, "12.5,8" gives [12.5, 8]. A
                    // piece that is not a number throws FormatException, and the whole call fails.
                    for (var i = 0; i < gpHist.Length; i++)
                    {
                        grossProfitData[i] = Convert.ToDecimal(gpHist[i]);
                    }
                }
                else
                {
                    grossProfitData[0] = 0;
                }
                

                // Three statuses form a chain: the job's current status, the status whose
                // NextStatusId points to it, and the current status's NextStatus.
                // job.Status.Id.Value throws if the job has no status id.
                var jobStatus = Logic.JobStatus.Get(job.Status.Id.Value);

                var previousStatus = context.JobStatus.FirstOrDefault(js => js.NextStatusId == job.Status.Id);

                var nextJobStatus = context.JobStatus.Where(js => js.Id == jobStatus.NextStatus.Id).FirstOrDefault();
                var nextStatus = nextJobStatus == null ? null : new { Id = nextJobStatus.Id, Name = nextJobStatus.Name };

                // In the result, movePhase holds the current status, status holds the one before
                // it, and nextStatus the one after. Either neighbour is null at the ends of the
                // chain. Key dates are shifted with ToLocalTime and formatted dd-MM-yyyy; the
                // appointment uses dd-MM-yyyy h:mm tt.
                var jobDetails = new
                {
                    accountId = job.AccountId,
                    accountName = job.AccountName,
                    brand = jobBrand.Name,
                    siteId = job.SiteId,
                    siteName = job.SiteName,
                    moneyworksJobSheetId = job.MoneyworksJobSheetId,
                    description = job.Description,
                    jobType = job.Type.Name,
                    movePhase = new { Id = job.Status.Id, Name = job.Status.Name },
                    status = previousStatus == null ? null : new { Id = previousStatus.Id, Name = previousStatus.Name },
                    nextStatus = nextStatus,
                    siteAddress1 = Site.FromCrm(job.SiteId, true).SiteAddress1,
                    siteAddress2 = Site.FromCrm(job.SiteId, true).SiteAddress2,
                    siteAddress3 = Site.FromCrm(job.SiteId, true).SiteAddress3,
                    siteLongitude = Site.FromCrm(job.SiteId, true).Longitude,
                    siteLatitude = Site.FromCrm(job.SiteId, true).Latitude,
                    accountManager = sspcadetails.AccountManager.Name,
                    accountManagerContact = sspcadetails.AccountManager.Phone,
                    accountManagerEmail = sspcadetails.AccountManager.Email,
                    aaProjectManager = sspcadetails.AAProjectManager,
                    aaProjectManagerMobileNumber = aapm_mobile,
                    aaProjectManagerEmailAddress = aapm_email,
                    aaheadTechnician = sspcadetails.HeadTechnician,
                    aaheadTechnicianMobileNumber = aathead_mobile,
                    aaheadTechnicianEmailAddress = aathead_email,
                    primaryContact = sspcadetails.PrimaryContact.Name,
                    primaryContactNumber = sspcadetails.PrimaryContact.Phone,
                    primaryContactEmail = sspcadetails.PrimaryContact.Email,
                    architectName = sspcadetails.Architect.Name,
                    architectNumber = sspcadetails.Architect.Phone,
                    architectEmail = sspcadetails.Architect.Email,
                    builderName = sspcadetails.Builder.Name,
                    builderNumber = sspcadetails.Builder.Phone,
                    builderEmail = sspcadetails.Builder.Email,
                    sparkyName = sspcadetails.Sparky.Name,
                    sparkyNumber = sspcadetails.Sparky.Phone,
                    sparkyEmail = sspcadetails.Sparky.Email,
                    nextAppointment = nextAppointment.HasValue ? new { Attendees = string.Join(", ", attendees), Time = ((DateTime)nextAppointment).ToString("dd-MM-yyyy h:mm tt") } : null,
                    prewireStart = site == null || site.New_PrewireStartDate == null ? (string)null : String.Format("{0:dd-MM-yyyy}", ((DateTime)site.New_PrewireStartDate).ToLocalTime()),
                    prewireFinish = site == null || site.New_PrewireFinishDate == null ? (string)null : String.Format("{0:dd-MM-yyyy}", ((DateTime)site.New_PrewireFinishDate).ToLocalTime()),
                    prelineInspectionDate = site == null || site.New_PrelineInspectionDate == null ? (string)null : String.Format("{0:dd-MM-yyyy}", ((DateTime)site.New_PrelineInspectionDate).ToLocalTime()),
                    postlineInspectionDate = site == null || site.New_PostlineInspectionDate == null ? (string)null : String.Format("{0:dd-MM-yyyy}", ((DateTime)site.New_PostlineInspectionDate).ToLocalTime()),
                    fitoffStart = site == null || site.New_FitoffStartDate == null ? (string)null : String.Format("{0:dd-MM-yyyy}", ((DateTime)site.New_FitoffStartDate).ToLocalTime()),
                    completion = site == null || site.New_CompletionDate == null ? (string)null : String.Format("{0:dd-MM-yyyy}", ((DateTime)site.New_CompletionDate).ToLocalTime()),
                    siteSystemAnniversaryDate = String.Format("{0:dd-MM-yyyy}", sspcadetails.SiteSystemAnniversaryDate),
                    isDup = job.Status.Id == 34,
                    userLinks = userLinks,
                    workOnHold = workOnHold,
                    poNumberRequired = poNumberRequired,
                    grossProfitData = grossProfitData,
                    timeData = timeData
                };

                // The job details are wrapped in a one-element array.
                return APIResult<object>.Success(new object[]
                {
                    jobDetails
                });
            }
        }

        /// <summary>
        /// Formats a number of hours followed by a percentage on a new line.
        /// </summary>
        /// <param name="hours">The hours to show, rounded to a whole number.</param>
        /// <param name="percent">The percentage to show, left blank when null.</param>
        /// <returns></returns>
        private static string FormatHours(decimal hours, decimal? percent)
        {
            // Hours are rounded to a whole number, halves to even, and the percent follows on a
            // new line. A null decimal adds nothing to the string, so FormatHours(9.6m, 75m) gives
            // "10\n(75%)" and FormatHours(9.6m, null) gives "10\n(%)".
            return Math.Round(hours).ToString() + "\n(" + percent + "%)";
        }

        [OperationContract]
        [WebGet]
        public object GetProducts()
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            using (var context = new TelrevelDataContext())
            {
                // The stored procedure is called with null and 1. A null result ends the call with
                // null rather than an error object.
                var products = context.GetProducts(null, 1);

                if (products != null) // Successful
                {
                    // ToArray runs the query while the context is still open, before the using
                    // block disposes it.
                    var items = products.ToArray();
                    return APIResult<object>.Success(items);
                }
                return null;
            }
        }

        [OperationContract]
        [WebGet]
        public object GetJobs()
        {
            APIResult<dynamic> token = APIResult<dynamic>.ValidateToken(out int? userId);

            if (token != null)
            {
                return token;
            }
            // The cast assumes the token check set userId; a null would throw
            // InvalidOperationException here.
            int id = (int)userId;

            using (var context = new TelrevelDataContext())
            {                
                // Get the recent jobs the user is involved in
                var recentUserInvolvedJobs = Jobs.GetRecentUserInvolvedJobs(id);

                // The stored procedure is filtered by the caller's id with true as the second
                // argument. ToArray runs it before the context closes.
                var jobs = context.GetJobs(userId, true).Select(r => r).ToArray();

                // These are already sorted as required from the GetRecentUserInvolvedJobs() method
                var userInvolvedJobData =
                    recentUserInvolvedJobs.Select(
                        r => new
                        {
                            jobId = r.Job.JobId,
                            moneyworksJobSheetId = r.Job.MoneyworksJobSheetId,
                            siteDescriptor = r.Job.SiteDescriptor,
                            description = r.Job.Description,
                            brand = r.Job.BrandName
                        })
                    .ToArray();

                // Unlike the involved-jobs list, each of these rows fetches its site name from CRM
                // one job at a time. A null site name is replaced with the fixed
                // deactivated-account text.
                var allData =
                    jobs.Select(
                        r =>
                            new
                            {
                                jobId = r.Id,
                                moneyworksJobSheetId = r.MoneyworksJobSheetId,
                                siteDescriptor = Site.FromCrm(r.MsCrmSiteId, true).SiteName ?? "This account is deactivated in CRM",
                                description = r.Description,
                                brand = r.BrandName
                            })
                        .ToArray();

                // The response pairs the caller's recent involved jobs with the full job list from
                // the stored procedure. Both lists use the same five keys, so the app can render
                // them alike.
                var returnData = new
                {
                    userInvolvedJobData,
                    allData
                };

                return APIResult<object>.Success(returnData);
            }
        }

        [OperationContract]
        [WebGet]
        public object GetUserInfo()
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return (result);
            }
            else
            {
                string userFullName = Logic.User.GetName(userId);
                // IsAdmin is true only when the user's role id is 1.
                bool isadmin = Logic.User.GetRoleId(userId) == 1 ? true : false;
                var tup = new
                {
                    Id = userId ,
                    FullName = userFullName ,
                    IsAdmin = isadmin
                };

                return APIResult<object>.Success(tup);
            }            
        }

        [OperationContract]
        [WebGet]
        public object GetUserId()
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return (result);
            }

            else
            {
                // Sends the id taken from the token back as the data.
                return APIResult<object>.Success(userId);
            }

        }

        /// <summary>
        /// Retrieves a list of all variations for the specified job
        /// </summary>
        /// <param name="jobId">The ID of the job variations are required for</param>
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetVariations(int jobId)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return (result);
            }
            var jobBrand = Job.GetJobBrand(jobId);

            // Products are scoped to the job's brand, as in GetMaterials.
            var products = Logic.Products.GetList(jobBrand.Id);

            var types = Variations.GetTypeList().Select(s => new { id = s.Id, name = s.Name }).ToArray();
            var categories = Task.GetCategoryList().Select(c => new { id = c.Id, name = c.Name }).ToArray();
            var groups = Task.GetGroupList().Select(g => new { id = g.Id, name = g.Name }).ToArray();
            // Phases use the phase name as both id and name, so the value the app sends back for a
            // chosen phase is the name string.
            var dtools = Variations.GetDToolsJobPhases().Select(j => new { id = j.Name, name = j.Name }).ToArray();
            // Variations are passed through without reshaping, so their JSON is whatever
            // Variations.GetList returns. The lookup lists are trimmed to id and name.
            var variations = Variations.GetList(jobId, null, false, false);
            // I've split all the variation information out onto separate lines just to keep things easier to read
            var data = new
            {
                variationData = variations,
                types,
                categories,
                groups,
                phases = dtools,
                allProducts = products.Select(p => new
                {
                    Id = p.Id,
                    Code = p.Code,
                    Description = p.Description,
                    ProductCodeAndDescription = p.Code + " - " + p.Description + " - " + p.Supplier,
                    Cost = p.Cost,
                    Retail = p.Retail,
                    Supplier = p.Supplier

                }).ToArray()
            };

            return APIResult<dynamic>.Success(data);
        }

        [OperationContract]
        [WebGet]
        public object GetNotes(int jobId)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return (result);
            }
            else
            {
                // The job's CRM site leads to its account. .Value throws InvalidOperationException
                // when the site has no account.
                var siteId = Job.MsCrmSiteId(jobId);
                var accountId = Logic.Account.GetAccountIdForSite(siteId).Value;

                var sites = new List<Object>();

                // The picker starts with the account's primary contact, whose Id is not a Guid.
                // AddNote treats any siteId that fails Guid.TryParse as a request for an account
                // contact note.
                sites.Add(new { Id = "", Name = "Contact: " + Logic.Account.FromCrm(accountId).PrimaryContact.Name });

                // get the list of sites for this account
                using (CrmServiceContext ctx = CrmHelper.GetContext())
                {
                    // Every CRM site of the account, ordered by New_SiteDetails, is added as a
                    // "Site: " entry whose Id is the site Guid as a string. AddNote can parse that
                    // back.
                    var crmSites = ctx.New_SiteDetailSet.Where(s => s.New_SiteInfoId.Id == accountId).OrderBy(s => s.New_SiteDetails).Select(s => new { Id = s.New_SiteDetailId, AccountName = s.New_SiteInfoId.Name, Address1 = s.New_siteaddress1, Address2 = s.New_siteaddress2 }).ToArray();
                    sites.AddRange(crmSites.Select(s => new { Id = s.Id.ToString(), Name = "Site: " + Logic.Site.GetName(s.AccountName, s.Address1, s.Address2) }).ToArray());
                }

                // Only CRM site notes are restricted: they are editable only when they belong to
                // this job's own site, and a null ObjectId compares as Guid.Empty. Notes from
                // every other source are editable.
                var results = new
                {
                    notes = Logic.Notes.GetAllNotesForAccount(accountId, null).Select(n => new
                    {
                        id = n.Id,
                        source = n.Source.ToString(),
                        objectId = new { Id = n.ObjectId, Name = n.Source.ToString() + ": " + n.SourceName },
                        subject = n.Subject,
                        noteText = n.NoteText,
                        canEdit = n.Source == NoteSource.CrmSite ? (n.ObjectId ?? Guid.Empty) == siteId : true
                    }).ToArray(),
                    sites = sites.ToArray()
                };
                

                return APIResult<object>.Success(results);
            }            
        }

        /// <summary>
        /// Deletes the specified variation product and triggers a job update.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object DeleteVariationProduct(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Parse the variationProductId from the body.
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            // The id is read from the body dictionary. A missing key throws KeyNotFoundException
            // and a non-numeric value throws FormatException; neither is caught here.
            int? variationProductId = Convert.ToInt32(request["variationProductId"]);

            // Both trailing arguments are passed as null.
            Variation.DeleteVariationProduct(variationProductId, null, null);

            return APIResult<dynamic>.Success(null);
        }

        /// <summary>
        /// Deletes the specified BOM item (JobProduct) and triggers a job update.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object DeleteBom(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            //this is to get jobId and bomId
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());

            // Both ids must be in the body. RemoveProduct receives the job and the JobProduct id
            // to drop.
            int jobId = Convert.ToInt32(request["jobId"]);
            int bomId = Convert.ToInt32(request["bomId"]);

            Job.RemoveProduct(jobId, bomId);

            return APIResult<dynamic>.Success(null);
        }

        /// <summary>
        /// Deletes the specified task and triggers a job update.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object DeleteTask(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Parse the taskId from the body and delete the task.
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            int taskId = Convert.ToInt32(request["taskId"]);
            // Deletion is handed to Task.DeleteTask, and the client gets a Success result with no
            // data.
            Task.DeleteTask(taskId);

            return APIResult<dynamic>.Success(null);
        }

        /// <summary>
        /// Deletes time from the database.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object DeleteTime(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Parse the timeId from the body.
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            int timeId = Convert.ToInt32(request["timeId"]);

            // Unlike the other deletes, exceptions from the stored procedure are caught and
            // returned as a Failure result.
            try
            {
                using (TelrevelDataContext database = new TelrevelDataContext())
                {
                    database.DeleteTime(timeId);
                }

                return APIResult<dynamic>.Success(null);
            }
            catch (Exception ex)
            {
                return APIResult<dynamic>.Failure("Failure", ex);
            }
        }

        /// <summary>
        /// Adds a new task to the specified job.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object SaveTask(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());

            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                var user = (int)userId;
                // A negative id creates a task. So does a null value, which Convert.ToInt32 turns
                // into 0 before the second test. Any other id, including "0", updates that task.
                // Both paths pass the caller's id from the token.
                if (Convert.ToInt32(request["id"]) < 0 || request["id"] == null)
                {

                    // A null statusId, categoryId or groupId becomes 0 through Convert.ToInt32,
                    // while an absent key throws KeyNotFoundException.
                    Task.Create(
                        database,
                        Convert.ToInt32(request["jobId"]),
                        request["description"],
                        Convert.ToInt32(request["statusId"]),
                        Convert.ToInt32(request["categoryId"]),
                        Convert.ToInt32(request["groupId"]),
                        user);
                    return APIResult<dynamic>.Success("Success");
                } else
                {
                    Task.UpdateTask(database,
                            Convert.ToInt32(request["id"]),
                            request["description"],
                            Convert.ToInt32(request["statusId"]),
                            Convert.ToInt32(request["categoryId"]),
                            Convert.ToInt32(request["groupId"]),
                            user);

                    return APIResult<dynamic>.Success("Success");
                }
            }
        }

        /// <summary>
        /// Updates or creates the times for the specified job.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object SaveTime(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Parse the JSON sent from the form
            // Deserialising doesn't work for some reason and will randomly fail to parse floats. castle is also drat! so I'm just parsing it manally... sigh!
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            // Every field is converted by hand from the string dictionary. start and finish go
            // through DateTime.Parse in the server's culture, so a null value throws
            // ArgumentNullException. Convert.ToBoolean and Convert.ToInt32 turn null into false
            // and 0.
            int jobId = Convert.ToInt32(request["jobId"]);
            // Convert.ToInt32 always yields a number, so timeId is never null here, and 0 is the
            // value that marks a new entry.
            int? timeId = Convert.ToInt32(request["timeId"]);
            DateTime start = DateTime.Parse(Convert.ToString(request["start"]));
            DateTime finish = DateTime.Parse(Convert.ToString(request["finish"]));
            decimal hours = Convert.ToDecimal(request["hours"]);
            int breaks = Convert.ToInt32(request["breaks"]);
            int paidBreaks = Convert.ToInt32(request["paidBreaks"]);
            int travelTime = Convert.ToInt32(request["travelTime"]);
            bool pdms = Convert.ToBoolean(request["pdms"]);
            bool parkingExpenses = Convert.ToBoolean(request["parkingExpenses"]);
            int consumedJobPhaseId = Convert.ToInt32(request["consumedJobPhaseId"]);
            int techId = Convert.ToInt32(request["techId"]);

            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                // Both update and add record Logic.User.GetCurrentUserId as the editor, not the
                // userId from the token.
                if (timeId != null && timeId != 0)
                {
                    // Update the time travel.
                    database.UpdateTimeTravel(timeId, techId, start, finish, breaks, paidBreaks,
                         hours, travelTime, pdms, parkingExpenses, consumedJobPhaseId, Logic.User.GetCurrentUserId());
                    return APIResult<dynamic>.Success("Success");
                }
                else
                {
                    // Save the time travel
                    timeId = database.AddTimeTravelToJob(jobId, techId, start, finish, breaks, paidBreaks,
                         hours, travelTime, pdms, parkingExpenses, consumedJobPhaseId, Logic.User.GetCurrentUserId());
                    return APIResult<dynamic>.Success("Success");
                }
            }
        }

        /// <summary>
        /// Updates or creates the specified BOM item.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object SaveBom(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());

            // A bomId of 0 means a new BOM item. quoted, jobStockUsed and aaStockUsed are whole
            // numbers, and a null eta becomes DateTime.MinValue through Convert.ToDateTime.
            int jobId = Convert.ToInt32(request["jobId"]);
            int? bomId = Convert.ToInt32(request["bomId"]);
            int statusId = Convert.ToInt32(request["statusId"]);
            DateTime eta = Convert.ToDateTime(request["eta"]);
            int productId = Convert.ToInt32(request["productId"]);
            int quoted = Convert.ToInt32(request["quoted"]);
            int jobStockUsed = Convert.ToInt32(request["jobStockUsed"]);
            int aaStockUsed = Convert.ToInt32(request["aaStockUsed"]);
            string source = Convert.ToString(request["source"]);

            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                
                if (bomId != null && bomId != 0)
                {
                    // The existing row is loaded with its product, job, status and quote product
                    // (and that quote), because UpdateQuoteProduct reads
                    // existing.QuoteProduct.Quantity. A bomId with no row leaves existing null,
                    // and the next statement throws.
                    var existing = database.JobProducts
                        .Include(x => x.Product)
                        .Include(x => x.Job)
                        .Include(x => x.JobProductStatus)
                        .Include(x => x.QuoteProduct)
                        .Include(x => x.QuoteProduct.Quote)
                        .FirstOrDefault(jp => jp.Id == bomId);

                    // Update the quote product
                    UpdateQuoteProduct(database, existing.QuoteProduct.QuoteId, quoted, existing, existing.QuoteProductId);

                    // Update the job product.
                    database.UpdateJobProduct3(jobId, existing.ProductId,  /*replanish & stock used*/ jobStockUsed, aaStockUsed, statusId, eta, userId, existing.AlternateDescription, bomId, existing.VariationId, existing.Cost, existing.Retail, existing.Supplier);

                    // UpdateQuoteProduct has already saved the quote changes. UpdateJobProduct3
                    // keeps the row's product, alternate description, variation, cost, retail and
                    // supplier, and changes only stock used, status and eta. This SaveChanges
                    // covers anything still pending on the context.
                    database.SaveChanges();
                    return APIResult<dynamic>.Success("Success");
                }
                else
                {
                    // Get the base product.
                    var prod = Logic.Product.Get(productId, true);

                    // Create the quote and job products.
                    // We still need to call CreateProductOnQuote to create an order if one doesn't exist
                    Logic.Job.CreateProductOnQuote(jobId, prod.Id, quoted, source, prod.Description, prod.Cost, prod.Retail, userId, prod.Supplier, null);

                    // CreateProductOnQuote runs through the Logic layer, not this context. The job
                    // row is then added by the AddProductToJob procedure with the catalogue
                    // product's description, cost, retail and supplier. The client receives only
                    // "Success".
                    var id = database.AddProductToJob(jobId, prod.Id, /*replanish & stock used*/ jobStockUsed, aaStockUsed, userId, statusId, prod.Description, prod.Cost, prod.Retail, prod.Supplier).FirstOrDefault();

                    return APIResult<dynamic>.Success("Success");
                }
            }
        }

        /// <summary>
        /// Updates quote product ordered quantity.
        /// </summary>
        /// <param name="database">DataContext.</param>
        /// <param name="quoteId">ID of quote to update.</param>
        /// <param name="quantity">Quantity of product to order.</param>
        /// <param name="existing">Existing product entity.</param>
        /// <param name="quoteProductId">Existing product ID.</param>
        private static void UpdateQuoteProduct(TelrevelDataContext database, int? quoteId, decimal quantity, Telrevel.Data.JobProduct existing, int? quoteProductId)
        {
            // First throws InvalidOperationException when no quote has this id; the same holds for
            // the quote product below.
            var quote = database.Quotes.Where(q => q.Id == quoteId).First();
            quote.UpdateTimestamp = DateTime.Now;
            quote.UpdateUserId = Logic.User.GetCurrentUserId();

            var quoteProduct = database.QuoteProducts.Where(qp => qp.QuoteId == quoteId && qp.Id == quoteProductId).First();
            // The quantity is added, not replaced. An existing quantity of 4 with quantity 2
            // becomes 6, so sending the same quoted value twice adds it twice. The base value
            // comes from the QuoteProduct entity that SaveBom loaded.
            quoteProduct.Quantity = existing.QuoteProduct.Quantity + quantity;
            quoteProduct.LastEditTimestamp = DateTime.Now;
            quoteProduct.LastEditUserId = Logic.User.GetCurrentUserId();
            // Saves the quote timestamp, editor and quantity together, before SaveBom runs its
            // stored procedure.
            database.SaveChanges();
        }

        /// <summary>
        /// Adds a new note.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object AddNote(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());

            // jobId is required even for an edit, because the account is worked out from the job
            // below.
            int jobId = Convert.ToInt32(request["jobId"]);
            Guid? noteId;
            try
            {
                // A noteId that is not in Guid format is treated as no id, which sends the call
                // down the create path.
                noteId = new Guid(request["noteId"]);
            }
            catch (FormatException)
            {
                noteId = null;
            }
            string crmSiteId = request["siteId"];
            string noteText = request["noteText"];

            // The account comes from the job's site, so a contact note lands on the job's account.
            // .Value throws when the site has no account.
            var siteId = Job.MsCrmSiteId(jobId);
            var accountId = Logic.Account.GetAccountIdForSite(siteId).Value;

            Guid siteGuid;
            // The siteId from the client picks the target: a Guid makes a site note on that site,
            // and anything else makes an account contact note.
            var isSite = Guid.TryParse(crmSiteId, out siteGuid);

            if (noteId == null)
            {
                NoteResult notesresult = new NoteResult();

                if(isSite)
                {
                    notesresult = Notes.CreateSiteNote(siteGuid, noteText);
                } else
                {
                    notesresult = Notes.CreateAccountContactNote(accountId, noteText);
                }

                // This operation answers with a bare object of success, description and id instead
                // of an APIResult wrapper.
                return new { success= notesresult.Success, description= notesresult.Subject, id= notesresult.Id };
            }
            else
            {
                // An edit goes by noteId alone and replaces the note's text.
                NoteResult notesresult = Notes.UpdateNote(noteId.Value, noteText);
                return new { success = notesresult.Success, description = notesresult.Subject, id = notesresult.Id };
            }
        }


        /* 
        ///////////////////////////////////////////////////////

        EDIT METHODS

        ///////////////////////////////////////////////////////
        */

        /// <summary>
        /// Edits the specified variation.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object EditVariation(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Parse the JSON sent from the form
            // Deserialising doesn't work for some reason and will randomly fail to parse floats. castle is also drat! so I'm just parsing it manally... sigh!
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            // Each value is converted from its string. A null hour value becomes 0 through
            // Convert.ToDecimal, and a missing key throws KeyNotFoundException.
            int jobId = Convert.ToInt32(request["jobId"]);
            int variationId = Convert.ToInt32(request["id"]);
            int? variationGroupId = Convert.ToInt32(request["variationGroupId"]);
            int variationCategoryId = Convert.ToInt32(request["variationCategoryId"]);
            int typeId = Convert.ToInt32(request["variationTypeId"]);
            string notes = request["notes"];
            decimal? prewireHours = Convert.ToDecimal(request["prewireHours"]);
            decimal? fitoffHours = Convert.ToDecimal(request["fitoffHours"]);
            decimal? programmingHours = Convert.ToDecimal(request["programmingHours"]);
            decimal? designHours = Convert.ToDecimal(request["designHours"]);
            decimal? projectManagementHours = Convert.ToDecimal(request["projectManagementHours"]);
            decimal? actualHours = Convert.ToDecimal(request["actualHours"]);

            // update the DB
            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                // The labour sell price is recalculated for this job from the five hour figures.
                // It is stored by Update together with the actual hours the client sent.
                decimal sellPriceToInstaller = Logic.Variation.CalculateLabourSellPrice(jobId, designHours ?? 0, prewireHours ?? 0, fitoffHours ?? 0, programmingHours ?? 0, projectManagementHours ?? 0);
                Logic.Variation.Update(variationId, typeId, variationGroupId, variationCategoryId, "", notes, userId, designHours, prewireHours, fitoffHours, programmingHours, projectManagementHours, sellPriceToInstaller, actualHours);

                database.SaveChanges();

                // Return the updated information.
                var row = Logic.Variation.GetVariationRow(variationId);
                // The refreshed row goes back so the app can redraw it. Null means no row was
                // found for the variation.
                if(row != null)
                {
                    return APIResult<dynamic>.Success(row);
                }
                return null;
            }
        }

        /// <summary>
        /// Creates or updates the specified variation.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object SaveVariation(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // Parse the JSON sent from the form
            // Deserialising doesn't work for some reason and will randomly fail to parse floats. castle is also drat! so I'm just parsing it manally... sigh!
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            int jobId = Convert.ToInt32(request["jobId"]);
            int typeId = Convert.ToInt32(request["typeId"]);
            int variationGroupId = Convert.ToInt32(request["variationGroupId"]);
            int variationCategoryId = Convert.ToInt32(request["variationCategoryId"]);
            string notes = request["notes"];
            decimal hoursDesign = Convert.ToDecimal(request["quotedDesignHours"]);
            decimal hoursPrewire = Convert.ToDecimal(request["quotedPrewireHours"]);
            decimal hoursFitoff = Convert.ToDecimal(request["quotedFitoffHours"]);
            // The body's quotedCommissioningHours value becomes the programming hours.
            decimal hoursProgramming = Convert.ToDecimal(request["quotedCommissioningHours"]);
            decimal hoursPM = Convert.ToDecimal(request["quotedProjectManagementHours"]);
            // A variationId of 0 means create.
            int? variationId = Convert.ToInt32(request["variationId"]);

            // Save info to db
            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                try
                {
                    // The sell price is computed first so that both the create and the update
                    // store it.
                    decimal sellPriceToInstaller = Logic.Variation.CalculateLabourSellPrice(jobId, hoursDesign, hoursPrewire, hoursFitoff, hoursProgramming, hoursPM);

                    if (variationId == null || variationId == 0)
                    {
                        // Create the variation
                        var variation = Logic.Variation.Create(database, jobId, variationGroupId, variationCategoryId, typeId, userId.Value, "", notes, hoursDesign, hoursPrewire, hoursFitoff, hoursProgramming, hoursPM, sellPriceToInstaller, null);
                        // The created variation's id replaces 0, so the row returned below is the
                        // new one.
                        variationId = variation.Id;
                    }
                    else
                    {
                        // Update the variation
                        Logic.Variation.Update(variationId.Value, typeId, variationGroupId, variationCategoryId, "", notes, userId, hoursDesign, hoursPrewire, hoursFitoff, hoursProgramming, hoursPM, sellPriceToInstaller, database.Variations.Find(variationId.Value).ActualHours);
                    }

                    // On update, ActualHours is read back from the current record. This request
                    // carries no actual hours, so the stored value stays as it was.
                    database.SaveChanges();

                    // Return the updated information.
                    if (variationId != null)
                    {
                        // Any exception from the calculation, the save or the row lookup is caught
                        // below and returned as a Failure result.
                        return APIResult<dynamic>.Success(Logic.Variation.GetVariationRow(variationId.Value));
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    return APIResult<dynamic>.Failure("Failure", ex);
                }
            }
        }

        /// <summary>
        /// Creates or updates the specified variation product.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object SaveVariationProduct(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            // A variationProductId of 0 means a new product on the variation.
            int? variationProductId = Convert.ToInt32(request["variationProductId"]);
            int variationId = Convert.ToInt32(request["variationId"]);
            int productId = Convert.ToInt32(request["productId"]);
            int quantity = Convert.ToInt32(request["quantity"]);
            string description = request["description"];
            decimal cost = Convert.ToDecimal(request["cost"]);
            decimal retail = Convert.ToDecimal(request["retail"]);
            string supplier = request["supplier"];
            string jobPhase = request["jobPhase"];

            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                try
                {
                    // Either update or create the product
                    if (variationProductId != null && variationProductId != 0)
                    {
                        // An update returns "Success", while a create returns the new id so the
                        // app can refer to the row.
                        Logic.Variation.UpdateVariationProduct(variationProductId, variationId, productId, quantity, description, cost, retail, supplier, jobPhase);
                        return APIResult<dynamic>.Success("Success");
                    }
                    else
                    {
                        // First throws when the variation does not exist, and the catch turns that
                        // into a Failure.
                        var variation = database.Variations.First(v => v.Id == variationId);
                        var variationProduct = Logic.Variation.CreateVariationProduct(database, variation, productId, quantity, description, cost, retail, supplier, jobPhase);
                        return APIResult<dynamic>.Success(variationProduct.Id);
                    }
                }
                catch (Exception ex)
                {
                    return APIResult<dynamic>.Failure("Failure", ex);
                }
            }
        }

        /// <summary>
        /// Updates a given key date on a job.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object SaveJobKeyDate(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());

            // dateName must be one of six display labels. The label "Postline Finish" sets the
            // postline inspection date.
            int jobId = Convert.ToInt32(request["jobId"]);
            string dateName = request["dateName"];
            DateTime dateValue = Convert.ToDateTime(request["dateValue"]);

            var job = Job.Get(jobId);

            using (CrmServiceContext crm = CrmHelper.GetContext())
            {
                try
                {
                    // Update the dates.
                    var site = crm.New_SiteDetailSet.Where(s => s.New_SiteDetailId == job.SiteId).FirstOrDefault();
                    // A job whose site is not in CRM skips the update but still queues the email
                    // below.
                    if (site != null)
                    {
                        // An unrecognised dateName changes no field, yet the site is still sent
                        // back to CRM and the email is still queued.
                        switch (dateName)
                        {
                            case "Prewire Start":
                                site.New_PrewireStartDate = dateValue;
                                break;
                            case "Prewire Finish":
                                site.New_PrewireFinishDate = dateValue;
                                break;
                            case "Preline Inspection":
                                site.New_PrelineInspectionDate = dateValue;
                                break;
                            case "Postline Finish":
                                site.New_PostlineInspectionDate = dateValue;
                                break;
                            case "Fitoff Start":
                                site.New_FitoffStartDate = dateValue;
                                break;
                            case "Completion":
                                site.New_CompletionDate = dateValue;
                                break;
                        }

                        // UpdateObject marks the tracked site as changed so that SaveChanges sends
                        // it to CRM.
                        crm.UpdateObject(site);
                        crm.SaveChanges();
                    }

                    // Send out the change to dates email.
                    EmailQueue.QueueEmail(EmailQueueTemplate.KeyDatesUpdated, new EmailQueue.EmailParameters { JobId = jobId, DateName = dateName, DateValue = dateValue });

                    return APIResult<dynamic>.Success("Success");
                }
                catch (Exception ex)
                {
                    return APIResult<dynamic>.Failure("Failure", ex);
                }
            }
        }

        /// <summary>
        /// Updates the status of the specified job.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object ChangeJobStatus(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());

            int jobId = Convert.ToInt32(request["jobId"]);
            int statusId = Convert.ToInt32(request["statusId"]);

            // Save the job.
            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                try
                {
                    // Deleted != true also matches jobs whose Deleted is null. A missing job
                    // returns null.
                    var job = database.Jobs.Where(j => j.Id == jobId && j.Deleted != true).FirstOrDefault();

                    if (job != null)
                    {
                        // Get new status.
                        var newStatus = database.JobStatus.Where(js => js.Id == statusId).FirstOrDefault();
                        // An unknown statusId leaves newStatus null, so this line throws and the
                        // catch returns a Failure. prev is the status whose NextStatusId points to
                        // the new one, and next comes from its NextJobStatus.
                        var prev = database.JobStatus.Where(js => js.NextStatusId == newStatus.Id).FirstOrDefault();
                        var next = newStatus.NextJobStatus;

                        // Setting the navigation property is enough for SaveChanges to store the
                        // new status.
                        job.JobStatus = newStatus;

                        database.SaveChanges();
                        // The labels differ from GetJob: PreviousStatus holds the status just set,
                        // MovePhase the one before it, and Status the one after.
                        var item = new {
                            PreviousStatus = new { Id = newStatus.Id, Name = newStatus.Name },
                            MovePhase = prev == null ? null : new { Id = prev.Id, Name = prev.Name },
                            Status = next == null ? null : new { Id = next.Id, Name = next.Name }
            };
                        return APIResult<dynamic>.Success(item);
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    return APIResult<dynamic>.Failure("Failure", ex);
                }
            }
        }

        /*
        ///////////////////////////////////////////////////////

        GET STOCKS METHODS

        ///////////////////////////////////////////////////////
        */

        /// <summary>
        /// Creates stock imports in the database only
        /// </summary>
        /// <param name="jsonFile"></param>json file array which contains the item code and decimal quantity
        /// <param name="filename"></param>filename of the raw data text file only (no extension
        /// <param name="token"></param>valid api authentication token
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object AddStocktakeImportFile(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }
            // The body is deserialized straight into StocktakeImportFile rather than a string
            // dictionary. Each of its scanData items carries ScanData and Quantity.
            var receivedFile = JsonConvert.DeserializeObject<Logic.ReturnTypes.StocktakeImportFile>(json.ToString());
            var scanData = receivedFile.scanData;
            // Only carry on if the file was added (i.e. the Id is greater than 0)
            int fileId = Stocktake.AddImportFile_App(receivedFile.Filename, scanData.Count(), Logic.User.GetCurrentUserId().Value, 1);

            if (fileId > 0)
            {
                using (TelrevelDataContext database = new TelrevelDataContext())
                {
                    try
                    {
                        foreach (var item in scanData)
                        {
                            // Each scanned line becomes a StocktakeCount tagged with the file
                            // name, the server time and the new file id. DeleteStocktakeImportFile
                            // later finds the counts by that FileId.
                            var stocktakeCount = new StocktakeCount();
                            stocktakeCount.ScanData = item.ScanData;
                            stocktakeCount.Quantity = item.Quantity;
                            stocktakeCount.Source = receivedFile.Filename;
                            stocktakeCount.ImportTimestamp = DateTime.Now;
                            stocktakeCount.FileId = fileId;
                            database.StocktakeCounts.Add(stocktakeCount);
                        }
                        // A single SaveChanges stores every count. Entity Framework wraps it in a
                        // transaction, so a failure saves none of them and is returned as a
                        // Failure.
                        database.SaveChanges();
                        return APIResult<dynamic>.Success("Success");
                    }
                    catch (Exception ex)
                    {
                        return APIResult<dynamic>.Failure("Failure", ex);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find the import file and all stocktake data for the given user and delete it
        /// </summary>
        /// <param name="jsonFile"></param>json file array which contains the item code and decimal quantity
        /// <param name="filename"></param>filename of the raw data text file only (no extension
        /// <param name="token"></param>valid api authentication token
        /// <returns></returns>
        [OperationContract]
        [WebInvoke]
        public object DeleteStocktakeImportFile(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var jsonResult = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            var fileId = Convert.ToInt32(jsonResult["fileId"]);

            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                try
                {
                    // The file and its counts are matched by file id alone. An unknown id removes
                    // nothing and still reports success.
                    var fileFound = database.StocktakeImportFiles.Where(f => f.Id == fileId).FirstOrDefault();
                    var scanDatasFound = database.StocktakeCounts.Where(s => s.FileId == fileId).ToArray();

                    if (fileFound != null)
                        database.StocktakeImportFiles.Remove(fileFound);

                    if (scanDatasFound != null)
                    {
                        foreach (var scanDataFound in scanDatasFound)
                        {
                            database.StocktakeCounts.Remove(scanDataFound);
                        }
                    }
                    // The file and its counts are removed in one SaveChanges.
                    database.SaveChanges();
                    return APIResult<dynamic>.Success("Success");
                }
                catch (Exception ex)
                {
                    return APIResult<dynamic>.Failure("Failure", ex);
                }
            }
        }

        [OperationContract]
        [WebInvoke]
        public object RenewAuthenticationToken(object json)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var jsonResult = JsonConvert.DeserializeObject<Dictionary<string, string>>(json.ToString());
            // Two user ids are used. The token string is looked up by the token's user, while
            // UpdateTokenExpiration receives the user id from the body.
            var passed_UserId = Convert.ToInt32(jsonResult["userId"]);

            //get tokens for the user found from user token
            using (TelrevelDataContext database = new TelrevelDataContext())
            {
                try
                {
                    var foundToken = database.MobileTokens.Where(x => x.UserId == userId).Select(t => t.Token).FirstOrDefault();

                    //get record with matching token
                    var token = Authentication.UpdateTokenExpiration(database, passed_UserId, foundToken);

                    // The renewed token and its new expiry go back as APIResult<bool>, in the same
                    // shape the logins use. Any exception becomes a Failure.
                    return new APIResult<bool>() { Data = true, Succeeded = true, Token = token.Token, TokenExpiration = token.ExpiresTimestamp };
                }
                catch (Exception ex)
                {
                    return APIResult<dynamic>.Failure("Failure", ex);
                }
            }
        }


        /// <summary>
        /// Finds the live stocktake from the given site
        /// </summary>
        /// <param name="token"></param>valid api authentication token
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetActiveStocktake()
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            // The site id is fixed at 1, as in the other stocktake reads below.
            var siteId = 1;

            // check is live stocktake still ongoing. Stop tablet using any other stocktake if it is
            var stocktake = Stocktake.GetStocktake(siteId);

            if (stocktake != null)  //this is because the above gets stocktakes for ALL years and returns the most recent one in the list
            {
                var liveStocktake = new
                {
                    stocktakeId = stocktake.Id.ToString(),
                    createTimestamp = stocktake.CreateTimestamp.ToString()
                };

                // The id and timestamp are sent as strings. A null stocktake ends the call with
                // null.
                return APIResult<dynamic>.Success(liveStocktake);
            }
            return null; //FAIL - Live not found
        }


        /// <summary>
        /// Gets the completed stock file import names of the given user and stocktake
        /// </summary>
        /// <param name="userId"></param>stock import file
        /// <param name="token"></param>valid api authentication token
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetMyStocktakeImportFiles(int userId)
        {
            // The user whose files are listed comes from the query string, separately from the
            // token's own user id.
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? currentUserId);

            if (result != null)
            {
                return result;
            }

            var siteId = 1;

            var fileDetails = Stocktake.GetMyStocktakeImportFiles(siteId, userId);

            if (fileDetails != null)
            {
                return APIResult<dynamic>.Success(fileDetails);
            }
            return null; //FAIL - No file with given userId and fileName found
        }


        /// <summary>
        /// Gets list of given files data
        /// </summary>
        /// <param name="userId"></param>stock import file
        /// <param name="token"></param>valid api authentication token
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetDetailOfStocktakeImportedFile(int fileId)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var siteId = 1;

            // Counts are read by file id within the fixed site 1.
            var fileData = Stocktake.GetStocktakeCountsByFileId(siteId, fileId);

            if (fileData != null)
            {
                return APIResult<dynamic>.Success(fileData);
            }
            return null; //FAIL - No files with given live stocktake were found
        }

        /// <summary>
        /// Checks the barcode entered to make sure it's a valid location
        /// </summary>
        /// <param name="userId"></param>stock import file
        /// <param name="token"></param>valid api authentication token
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetStockLocation(string code)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var location = Stocktake.GetStockLocation(code);

            if (location != null)
            {
                // Only the location's code is sent back, not the whole record.
                return APIResult<dynamic>.Success(location.Code);
            }
            return null; //FAIL - No location with given code was found
        }

        /// <summary>
        /// Gets details of a product from a barcode based on a product's Sku value
        /// </summary>
        /// <param name="siteId"></param>unique id of site
        /// <param name="barcode></param>string value until first '-'
        /// <param name="token"></param>valid api authentication token
        /// <returns></returns>
        [OperationContract]
        [WebGet]
        public object GetProduct(string code)
        {
            APIResult<dynamic> result = APIResult<dynamic>.ValidateToken(out int? userId);

            if (result != null)
            {
                return result;
            }

            var siteId = 1;
            //get context for database then get item from list

            var product = Product.GetByCode_App(siteId, code);
            //stock item found with matching scan data Sku value
            if (product != null)
            {
                // The product is looked up by code within site 1 and returned as the whole object.
                return APIResult<dynamic>.Success(product);
            }
            return null; //FAIL - Item not found
        }
    }






}
