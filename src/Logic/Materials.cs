/*
 * Reads and changes products, job products, quotes, variations and variation products in the
 * application database. Product.Query is the shared projection: Get, Products.GetList,
 * GetByCode_App and Job.GetJobProducts all build on it, so a field added there reaches each of
 * them. Most methods open their own context. Variation.Create and CreateVariationProduct instead
 * use the caller's context and save in it, so a caller can create a variation and then add
 * products to it in one context. Labour sell prices use the job's brand, found through
 * Job.GetJobBrand.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Telrevel.Data;

namespace Telrevel.Logic
{
    public partial class Product
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Supplier { get; set; }
        public decimal Cost { get; set; }
        public decimal Retail { get; set; }
        public bool Deleted { get; set; }
        public IdNamePair<int?> Brand { get; set; }

        /// <summary>
        /// Returned as IQueryable, so callers' filters compose onto it before it runs. Brand
        /// carries only the id; its Name stays null.
        /// </summary>
        internal static IQueryable<Product> Query(TelrevelDataContext database)
        {
            return database.Products.Select(p => new Product { Id = p.Id, Code = p.Code, Description = p.Description, Supplier = p.Supplier, Cost = p.Cost, Retail = p.Retail, Deleted = p.Deleted, Brand = new IdNamePair<int?> { Id = p.BrandId } });
        }

        /// <summary>The product, or null.</summary>
        public static Product Get(int productId, bool includeDeleted)
        {
            using (var database = new TelrevelDataContext())
            {
                // An unknown id gives null, and so does a deleted product when includeDeleted is
                // false.
                return Query(database).FirstOrDefault(p => p.Id == productId && (includeDeleted || !p.Deleted));
            }
        }
    }

    public static class Products
    {
        /// <summary>The brand's products not deleted.</summary>
        public static IEnumerable<Product> GetList(int brandId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Brand.Id here is the product's BrandId from the projection.
                return Product.Query(database).Where(p => p.Brand.Id == brandId && !p.Deleted).ToList();
            }
        }
    }

    /// <summary>
    /// CreateTimestamp is always set. UpdateUser and UpdateTimestamp can be null.
    /// </summary>
    public class CreateUpdateMetaData
    {
        public string CreateUser { get; set; }
        public DateTime CreateTimestamp { get; set; }
        public string UpdateUser { get; set; }
        public DateTime? UpdateTimestamp { get; set; }
    }

    public class JobProduct
    {
        public int Id { get; set; }
        public Product Product { get; set; }
        public decimal Cost { get; set; }
        public decimal Retail { get; set; }
        public decimal Quantity { get; set; }
        public bool IsDToolsCost { get; set; }
        /// <summary>
        /// Filled from the job product's JobStockUsed. UsedStock below comes from AAStockUsed.
        /// </summary>
        public decimal Used { get; set; }
        public decimal UsedStock { get; set; }
        public JobProductStatus Status { get; set; }
        public string Source { get; set; }
        public CreateUpdateMetaData CreateUpdateMetaData { get; set; }
        public string JobPhase { get; set; }
        public string MoneyworksJobSheetId { get; set; }

        /// <summary>The job product statuses.</summary>
        public static IEnumerable<JobProductStatus> GetJobProductStatuses()
        {
            using (var database = new TelrevelDataContext())
            {
                // Returns the data rows as they are, loaded before the context is disposed.
                return database.JobProductStatuses.ToList();
            }
        }
    }

    public class JobProductList
    {
        public IEnumerable<JobProduct> Products { get; set; }
    }

    public partial class Job
    {
        /// <summary>The job's products.</summary>
        public static JobProductList GetJobProducts(int jobId, int? variationId)
        {
            using (var database = new TelrevelDataContext())
            {
                return new JobProductList
                {
                    Products = database.JobProducts.Where(jp => jp.JobId == jobId).Join(Product.Query(database), jp => jp.ProductId, p => p.Id, (jp, p) => new JobProduct
                    {
                        Id = jp.Id,
                        Product = p,
                        Cost = jp.Cost, Retail = jp.Retail, Quantity = (decimal?)jp.QuoteProduct.Quantity ?? 0, Used = jp.JobStockUsed, UsedStock = jp.AAStockUsed,
                        Status = jp.JobProductStatus,
                        CreateUpdateMetaData = new CreateUpdateMetaData { CreateUser = jp.CreateUser.Fullname, CreateTimestamp = jp.CreateTimestamp, UpdateUser = jp.UpdateUser.Fullname, UpdateTimestamp = jp.UpdateTimestamp },
                        Source = jp.QuoteProduct.Source,
                        MoneyworksJobSheetId = jp.Job.MoneyworksJobSheetId
                    }).ToList()
                };
            }
        }

        /// <summary>Takes the product off the job.</summary>
        public static void RemoveProduct(int jobId, int jobProductId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Both ids must match, so a job product of another job is left alone. No match
                // removes nothing.
                database.JobProducts.RemoveRange(database.JobProducts.Where(jp => jp.Id == jobProductId && jp.JobId == jobId));
                database.SaveChanges();
            }
        }

        /// <summary>Adds the product to the job's quote, made with its order if missing.</summary>
        public static void CreateProductOnQuote(int jobId, int productId, decimal quantity, string source, string description, decimal cost, decimal retail, int? userId, string supplier, int? variationId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Uses the job's first quote. When the job has none, a new Order holding a new
                // Quote for the job is added, and the product is attached to that quote, so one
                // SaveChanges writes all three rows.
                var quote = database.Quotes.FirstOrDefault(q => q.JobId == jobId) ?? database.Orders.Add(new Order { Quote = new Quote { JobId = jobId } }).Quote;
                // The timestamp is local server time.
                database.QuoteProducts.Add(new QuoteProduct { Quote = quote, ProductId = productId, Quantity = quantity, Source = source, LastEditTimestamp = DateTime.Now, LastEditUserId = userId });
                database.SaveChanges();
            }
        }
    }

    public static class Utils
    {
        /// <summary>The job's stock of the product given to AA.</summary>
        public static decimal GetStockTransferredToAA(int jobId, string productCode)
        {
            using (var database = new TelrevelDataContext())
            {
                // The cast to decimal? makes an empty match sum to null, which ?? turns into 0,
                // instead of throwing.
                return database.JobProducts.Where(jp => jp.JobId == jobId && jp.Product.Code == productCode).Sum(jp => (decimal?)jp.JobStockUsed) ?? 0;
            }
        }
    }

    public static class Variations
    {
        /// <summary>The variation types.</summary>
        public static IEnumerable<IdNamePair<int>> GetTypeList()
        {
            using (var database = new TelrevelDataContext())
            {
                return database.VariationTypes.Select(t => new IdNamePair<int> { Id = t.Id, Name = t.Name }).ToList();
            }
        }

        /// <summary>The D-Tools job phases.</summary>
        public static IEnumerable<IdNamePair<int>> GetDToolsJobPhases()
        {
            // Passes straight through to DTools.GetDtoolsPhases.
            return DTools.GetDtoolsPhases();
        }

        /// <summary>The job's variations.</summary>
        public static IEnumerable<VariationRow> GetList(int jobId, int? statusId, bool approvedOnly, bool includeDeleted)
        {
            using (var database = new TelrevelDataContext())
            {
                // Products is the variation's VariationProducts collection, loaded by the
                // projection before ToList runs.
                return database.Variations.Where(v => v.JobId == jobId).Select(v => new VariationRow
                {
                    Id = v.Id, VariationTypeId = v.VariationTypeId, VariationCategoryId = v.VariationCategoryId, VariationGroupId = v.VariationGroupId, Notes = v.Notes,
                    DesignHours = v.DesignHours, PrewireHours = v.PrewireHours, FitoffHours = v.FitoffHours, ProgrammingHours = v.ProgrammingHours, ProjectManagementHours = v.ProjectManagementHours,
                    SellPriceToInstaller = v.SellPriceToInstaller, Products = v.VariationProducts
                }).ToList();
            }
        }
    }

    public class VariationRow
    {
        public int Id { get; set; }
        public int VariationTypeId { get; set; }
        public int VariationCategoryId { get; set; }
        public int? VariationGroupId { get; set; }
        public string Notes { get; set; }
        public decimal DesignHours { get; set; }
        public decimal PrewireHours { get; set; }
        public decimal FitoffHours { get; set; }
        public decimal ProgrammingHours { get; set; }
        public decimal ProjectManagementHours { get; set; }
        public decimal SellPriceToInstaller { get; set; }
        public IEnumerable<VariationProduct> Products { get; set; }
    }

    public static class Variation
    {
        /// <summary>The hours at the brand's hourly labour rate.</summary>
        public static decimal CalculateLabourSellPrice(int jobId, decimal designHours, decimal prewireHours, decimal fitoffHours, decimal programmingHours, decimal projectManagementHours)
        {
            // The brand is looked up first, in its own context. An unknown job throws there.
            var brandId = Job.GetJobBrand(jobId).Id;
            using (var database = new TelrevelDataContext())
            {
                // All five hours are summed, then multiplied by the brand's hourly rate; for
                // example, 2 + 3 + 0 + 1 + 0 = 6 hours at 90 gives 540. First throws when the
                // brand has no labour rate.
                return (designHours + prewireHours + fitoffHours + programmingHours + projectManagementHours) * database.LabourRates.First(r => r.BrandId == brandId).HourlyRate;
            }
        }

        /// <summary>Adds a variation to the job.</summary>
        public static Data.Variation Create(TelrevelDataContext database, int jobId, int variationGroupId, int variationCategoryId, int typeId, int userId, string title, string notes, decimal designHours, decimal prewireHours, decimal fitoffHours, decimal programmingHours, decimal projectManagementHours, decimal sellPriceToInstaller, decimal? actualHours)
        {
            // Adds the variation to the caller's context and saves at once, so the returned
            // variation carries its new Id.
            var variation = database.Variations.Add(new Data.Variation
            {
                JobId = jobId, VariationGroupId = variationGroupId, VariationCategoryId = variationCategoryId, VariationTypeId = typeId, Notes = notes,
                DesignHours = designHours, PrewireHours = prewireHours, FitoffHours = fitoffHours, ProgrammingHours = programmingHours, ProjectManagementHours = projectManagementHours,
                SellPriceToInstaller = sellPriceToInstaller, ActualHours = actualHours
            });
            // This SaveChanges also writes any other pending changes in the caller's context.
            database.SaveChanges();
            return variation;
        }

        /// <summary>Changes the variation.</summary>
        public static void Update(int variationId, int typeId, int? variationGroupId, int variationCategoryId, string title, string notes, int? userId, decimal? designHours, decimal? prewireHours, decimal? fitoffHours, decimal? programmingHours, decimal? projectManagementHours, decimal sellPriceToInstaller, decimal? actualHours)
        {
            using (var database = new TelrevelDataContext())
            {
                // Find returns null for an unknown id, which makes Entry throw. SetValues copies
                // only the properties named in the anonymous object; other columns keep their
                // values.
                database.Entry(database.Variations.Find(variationId)).CurrentValues.SetValues(new
                {
                    VariationTypeId = typeId, VariationGroupId = variationGroupId, VariationCategoryId = variationCategoryId, Notes = notes, SellPriceToInstaller = sellPriceToInstaller, ActualHours = actualHours,
                    DesignHours = designHours, PrewireHours = prewireHours, FitoffHours = fitoffHours, ProgrammingHours = programmingHours, ProjectManagementHours = projectManagementHours
                });
                database.SaveChanges();
            }
        }

        /// <summary>The variation with its products.</summary>
        public static VariationRow GetVariationRow(int variationId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Reuses GetList, which loads every variation of the job, then picks this one. An
                // unknown id makes Find return null, so reading JobId throws.
                return Variations.GetList(database.Variations.Find(variationId).JobId, null, false, false).First(r => r.Id == variationId);
            }
        }

        /// <summary>Adds a product to the variation.</summary>
        public static VariationProduct CreateVariationProduct(TelrevelDataContext database, Data.Variation variation, int productId, int quantity, string description, decimal cost, decimal retail, string supplier, string jobPhase)
        {
            // Uses variation.Id, so the variation must already be saved, as Create does.
            var variationProduct = database.VariationProducts.Add(new VariationProduct { VariationId = variation.Id, ProductId = productId, Quantity = quantity, Description = description, Cost = cost, Retail = retail, Supplier = supplier, JobPhase = jobPhase });
            database.SaveChanges();
            return variationProduct;
        }

        /// <summary>Changes the variation product.</summary>
        public static void UpdateVariationProduct(int? variationProductId, int variationId, int productId, int quantity, string description, decimal cost, decimal retail, string supplier, string jobPhase)
        {
            using (var database = new TelrevelDataContext())
            {
                // Attaches a new object marked Modified, so every mapped column is overwritten
                // without reading the row first. variationProductId must have a value, because
                // .Value throws on null. If no row has that id, SaveChanges fails with a
                // concurrency error.
                database.Entry(new VariationProduct { Id = variationProductId.Value, VariationId = variationId, ProductId = productId, Quantity = quantity, Description = description, Cost = cost, Retail = retail, Supplier = supplier, JobPhase = jobPhase }).State = EntityState.Modified;
                database.SaveChanges();
            }
        }

        /// <summary>Deletes the variation product.</summary>
        public static void DeleteVariationProduct(int? variationProductId, int? jobId, int? userId)
        {
            using (var database = new TelrevelDataContext())
            {
                // Deletes by key without loading the row, so only Id is needed.
                database.Entry(new VariationProduct { Id = variationProductId.Value }).State = EntityState.Deleted;
                database.SaveChanges();
            }
        }
    }
}
