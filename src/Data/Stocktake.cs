/*
 * Stocktake entities of the main database: a stocktake for a site, the files imported into it, the
 * counted lines, and stock location codes. All of them are exposed as sets on TelrevelDataContext.
 */
using System;
using System.Data.Entity;

namespace Telrevel.Data
{
    public class Stocktake
    {
        public int Id { get; set; }
        public int SiteId { get; set; }
        public DateTime CreateTimestamp { get; set; }
        public bool Completed { get; set; }
    }

    public class StocktakeImportFile
    {
        public int Id { get; set; }
        /// <summary>
        /// No navigation properties are declared in this file, so StocktakeId here and FileId on
        /// the counts are plain ints. Any joins have to be written explicitly in queries.
        /// </summary>
        public int StocktakeId { get; set; }
        public string Filename { get; set; }
        /// <summary>
        /// Count is a stored value; nothing here computes it from StocktakeCount rows.
        /// </summary>
        public int Count { get; set; }
        public int UserId { get; set; }
    }

    public class StocktakeCount
    {
        public int Id { get; set; }
        public string ScanData { get; set; }
        public decimal Quantity { get; set; }
        public string Source { get; set; }
        public DateTime ImportTimestamp { get; set; }
        public int FileId { get; set; }
    }

    public class StockLocation
    {
        public int Id { get; set; }
        public string Code { get; set; }
    }

    public partial class TelrevelDataContext
    {
        public virtual DbSet<Stocktake> Stocktakes { get; set; }
        public virtual DbSet<StocktakeImportFile> StocktakeImportFiles { get; set; }
        public virtual DbSet<StocktakeCount> StocktakeCounts { get; set; }
        public virtual DbSet<StockLocation> StockLocations { get; set; }
    }
}
