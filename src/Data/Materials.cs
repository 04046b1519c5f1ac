/*
 * Product, quote, variation and job-product entities of the main database, with a query and two
 * writes on TelrevelDataContext. A job product records a product placed on a job. It keeps its own
 * cost, retail and supplier, stock-used figures, a status and audit users, and can point back to
 * the quote product it came from. AddProductToJob creates such a row and links it to the latest
 * matching quote product on the job. UpdateJobProduct3 overwrites an existing row's fields in
 * place. Both methods save before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;

namespace Telrevel.Data
{
    public class Product
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Supplier { get; set; }
        public decimal Cost { get; set; }
        public decimal Retail { get; set; }
        public int? BrandId { get; set; }
        public bool Deleted { get; set; }
    }

    public class JobProductStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string HexColour { get; set; }
    }

    public class JobProduct
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public int ProductId { get; set; }
        public int? QuoteProductId { get; set; }
        public int? StatusId { get; set; }
        public int? VariationId { get; set; }
        public string AlternateDescription { get; set; }
        /// <summary>
        /// Cost, Retail and Supplier are set from method parameters rather than read from Product,
        /// so later edits to the product leave them unchanged.
        /// </summary>
        public decimal Cost { get; set; }
        public decimal Retail { get; set; }
        public string Supplier { get; set; }
        public decimal JobStockUsed { get; set; }
        public decimal AAStockUsed { get; set; }
        public DateTime? ETA { get; set; }
        public int? CreateUserId { get; set; }
        public DateTime CreateTimestamp { get; set; }
        public int? UpdateUserId { get; set; }
        public DateTime? UpdateTimestamp { get; set; }

        public virtual Product Product { get; set; }
        public virtual Job Job { get; set; }
        /// <summary>
        /// The ForeignKey attribute is needed because the navigation name JobProductStatus does not
        /// match StatusId by convention.
        /// </summary>
        [ForeignKey("StatusId")]
        public virtual JobProductStatus JobProductStatus { get; set; }
        public virtual QuoteProduct QuoteProduct { get; set; }
        /// <summary>
        /// CreateUser and UpdateUser pair with CreateUserId and UpdateUserId through EF's naming
        /// convention.
        /// </summary>
        public virtual User CreateUser { get; set; }
        public virtual User UpdateUser { get; set; }
    }

    public class Quote
    {
        public int Id { get; set; }
        public int JobId { get; set; }
        public DateTime? UpdateTimestamp { get; set; }
        public int? UpdateUserId { get; set; }
    }

    public class Order
    {
        public int Id { get; set; }
        public int QuoteId { get; set; }

        public virtual Quote Quote { get; set; }
    }

    public class QuoteProduct
    {
        public int Id { get; set; }
        /// <summary>
        /// QuoteId is nullable. A quote product without a quote fails the q.Quote.JobId test in
        /// AddProductToJob, so the lookup skips it.
        /// </summary>
        public int? QuoteId { get; set; }
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
        public string Source { get; set; }
        public DateTime? LastEditTimestamp { get; set; }
        public int? LastEditUserId { get; set; }

        public virtual Quote Quote { get; set; }
    }

    public class VariationType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class LabourRate
    {
        public int Id { get; set; }
        public int BrandId { get; set; }
        public decimal HourlyRate { get; set; }
    }

    public class Variation
    {
        public int Id { get; set; }
        public int JobId { get; set; }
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
        public decimal? ActualHours { get; set; }
        public bool Approved { get; set; }

        /// <summary>
        /// The variation's product lines, matched by VariationId.
        /// </summary>
        public virtual ICollection<VariationProduct> VariationProducts { get; set; }
    }

    public class VariationProduct
    {
        public int Id { get; set; }
        public int VariationId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string Description { get; set; }
        public decimal Cost { get; set; }
        public decimal Retail { get; set; }
        public string Supplier { get; set; }
        public string JobPhase { get; set; }
    }

    public class GetProductsResult
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public partial class TelrevelDataContext
    {
        public virtual DbSet<Product> Products { get; set; }
        public virtual DbSet<JobProductStatus> JobProductStatuses { get; set; }
        public virtual DbSet<JobProduct> JobProducts { get; set; }
        public virtual DbSet<Quote> Quotes { get; set; }
        public virtual DbSet<Order> Orders { get; set; }
        public virtual DbSet<QuoteProduct> QuoteProducts { get; set; }
        public virtual DbSet<VariationType> VariationTypes { get; set; }
        public virtual DbSet<LabourRate> LabourRates { get; set; }
        public virtual DbSet<Variation> Variations { get; set; }
        public virtual DbSet<VariationProduct> VariationProducts { get; set; }

        /// <summary>The products not deleted.</summary>
        public IEnumerable<GetProductsResult> GetProducts(int? brandId, int? siteId)
        {
            // Selects only Id, Code and Description, so the SQL reads only those columns. ToList
            // materialises the result before returning.
            return Products.Where(p => !p.Deleted).Select(p => new GetProductsResult { Id = p.Id, Code = p.Code, Description = p.Description }).ToList();
        }

        /// <summary>Changes the job product.</summary>
        public void UpdateJobProduct3(int jobId, int productId, int jobStockUsed, int aaStockUsed, int statusId, DateTime eta, int? userId, string alternateDescription, int? jobProductId, int? variationId, decimal cost, decimal retail, string supplier)
        {
            // Find loads the row by its key, taking it from the context if the row is already
            // tracked. SetValues copies each anonymous-object property whose name matches a
            // JobProduct property, and leaves the rest unchanged: ProductId is overwritten, but
            // QuoteProductId and the create fields keep their values. If jobProductId matches no
            // row, Find returns null and Entry throws. UpdateTimestamp is taken in local time.
            Entry(JobProducts.Find(jobProductId)).CurrentValues.SetValues(new
            {
                JobId = jobId, ProductId = productId, JobStockUsed = (decimal)jobStockUsed, AAStockUsed = (decimal)aaStockUsed, StatusId = statusId, ETA = eta,
                AlternateDescription = alternateDescription, VariationId = variationId, Cost = cost, Retail = retail, Supplier = supplier, UpdateUserId = userId, UpdateTimestamp = DateTime.Now
            });
            // One SaveChanges per call, so the change is committed before the method returns.
            SaveChanges();
        }

        /// <summary>Puts the product on the job, on its quote product; the new id.</summary>
        public IEnumerable<int?> AddProductToJob(int jobId, int productId, int jobStockUsed, int aaStockUsed, int? userId, int statusId, string description, decimal cost, decimal retail, string supplier)
        {
            // QuoteProductId takes the highest Id among quote products for this product on quotes
            // belonging to this job. Casting to int? makes Max return null instead of throwing
            // when nothing matches. For example, matching ids 4 and 9 give 9, and no match gives
            // null. This lookup runs as its own query before Add.
            var jobProduct = JobProducts.Add(new JobProduct
            {
                JobId = jobId, ProductId = productId, JobStockUsed = jobStockUsed, AAStockUsed = aaStockUsed, StatusId = statusId, CreateUserId = userId, CreateTimestamp = DateTime.Now,
                QuoteProductId = QuoteProducts.Where(q => q.Quote.JobId == jobId && q.ProductId == productId).Max(q => (int?)q.Id),
                AlternateDescription = description, Cost = cost, Retail = retail, Supplier = supplier
            });
            // SaveChanges fills in the store-generated Id on the tracked entity, and the next line
            // reads it from there.
            SaveChanges();
            // Returns a sequence with exactly one element: the new row's id.
            return new int?[] { jobProduct.Id };
        }
    }
}
