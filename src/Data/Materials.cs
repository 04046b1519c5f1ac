using System;
using System.Collections.Generic;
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
        public decimal Cost { get; set; }
        public decimal Retail { get; set; }
        public string Supplier { get; set; }

        public virtual Product Product { get; set; }
        public virtual Job Job { get; set; }
        public virtual JobProductStatus JobProductStatus { get; set; }
        public virtual QuoteProduct QuoteProduct { get; set; }
    }

    public class Quote
    {
        public int Id { get; set; }
        public DateTime? UpdateTimestamp { get; set; }
        public int? UpdateUserId { get; set; }
    }

    public class QuoteProduct
    {
        public int Id { get; set; }
        public int? QuoteId { get; set; }
        public decimal Quantity { get; set; }
        public DateTime? LastEditTimestamp { get; set; }
        public int? LastEditUserId { get; set; }

        public virtual Quote Quote { get; set; }
    }

    public class Variation
    {
        public int Id { get; set; }
    }

    public class VariationProduct
    {
        public int Id { get; set; }
    }

    public class GetProductsResult
    {
        public int Id { get; set; }
    }

    public partial class TelrevelDataContext
    {
        public virtual DbSet<Product> Products { get; set; }
        public virtual DbSet<JobProduct> JobProducts { get; set; }
        public virtual DbSet<Quote> Quotes { get; set; }
        public virtual DbSet<QuoteProduct> QuoteProducts { get; set; }
        public virtual DbSet<Variation> Variations { get; set; }

        public IEnumerable<GetProductsResult> GetProducts(int? brandId, int? siteId)
        {
            throw new NotImplementedException();
        }

        public void UpdateJobProduct3(int jobId, int productId, int jobStockUsed, int aaStockUsed, int statusId, DateTime eta, int? userId, string alternateDescription, int? jobProductId, int? variationId, decimal cost, decimal retail, string supplier)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<int?> AddProductToJob(int jobId, int productId, int jobStockUsed, int aaStockUsed, int? userId, int statusId, string description, decimal cost, decimal retail, string supplier)
        {
            throw new NotImplementedException();
        }
    }
}
