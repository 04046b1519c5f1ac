using System;
using System.Collections.Generic;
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

        public static Product Get(int productId, bool includeDeleted)
        {
            throw new NotImplementedException();
        }
    }

    public static class Products
    {
        public static IEnumerable<Product> GetList(int brandId)
        {
            throw new NotImplementedException();
        }
    }

    public class JobProductStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string HexColour { get; set; }
    }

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
        public decimal Used { get; set; }
        public decimal UsedStock { get; set; }
        public JobProductStatus Status { get; set; }
        public string Source { get; set; }
        public CreateUpdateMetaData CreateUpdateMetaData { get; set; }
        public string JobPhase { get; set; }
        public string MoneyworksJobSheetId { get; set; }

        public static IEnumerable<JobProductStatus> GetJobProductStatuses()
        {
            throw new NotImplementedException();
        }
    }

    public class JobProductList
    {
        public IEnumerable<JobProduct> Products { get; set; }
    }

    public partial class Job
    {
        public static JobProductList GetJobProducts(int jobId, int? variationId)
        {
            throw new NotImplementedException();
        }

        public static void RemoveProduct(int jobId, int jobProductId)
        {
            throw new NotImplementedException();
        }

        public static void CreateProductOnQuote(int jobId, int productId, decimal quantity, string source, string description, decimal cost, decimal retail, int? userId, string supplier, int? variationId)
        {
            throw new NotImplementedException();
        }
    }

    public static class Utils
    {
        public static decimal GetStockTransferredToAA(int jobId, string productCode)
        {
            throw new NotImplementedException();
        }
    }

    public static class Variations
    {
        public static IEnumerable<IdNamePair<int>> GetTypeList()
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<IdNamePair<int>> GetDToolsJobPhases()
        {
            throw new NotImplementedException();
        }

        public static IEnumerable<VariationRow> GetList(int jobId, int? statusId, bool approvedOnly, bool includeDeleted)
        {
            throw new NotImplementedException();
        }
    }

    public class VariationRow
    {
        public int Id { get; set; }
    }

    public static class Variation
    {
        public static decimal CalculateLabourSellPrice(int jobId, decimal designHours, decimal prewireHours, decimal fitoffHours, decimal programmingHours, decimal projectManagementHours)
        {
            throw new NotImplementedException();
        }

        public static Data.Variation Create(TelrevelDataContext database, int jobId, int variationGroupId, int variationCategoryId, int typeId, int userId, string title, string notes, decimal designHours, decimal prewireHours, decimal fitoffHours, decimal programmingHours, decimal projectManagementHours, decimal sellPriceToInstaller, decimal? actualHours)
        {
            throw new NotImplementedException();
        }

        public static void Update(int variationId, int typeId, int? variationGroupId, int variationCategoryId, string title, string notes, int? userId, decimal? designHours, decimal? prewireHours, decimal? fitoffHours, decimal? programmingHours, decimal? projectManagementHours, decimal sellPriceToInstaller, decimal? actualHours)
        {
            throw new NotImplementedException();
        }

        public static VariationRow GetVariationRow(int variationId)
        {
            throw new NotImplementedException();
        }

        public static VariationProduct CreateVariationProduct(TelrevelDataContext database, Data.Variation variation, int productId, int quantity, string description, decimal cost, decimal retail, string supplier, string jobPhase)
        {
            throw new NotImplementedException();
        }

        public static void UpdateVariationProduct(int? variationProductId, int variationId, int productId, int quantity, string description, decimal cost, decimal retail, string supplier, string jobPhase)
        {
            throw new NotImplementedException();
        }

        public static void DeleteVariationProduct(int? variationProductId, int? jobId, int? userId)
        {
            throw new NotImplementedException();
        }
    }
}
