using System;
using System.Data.Entity;

namespace Telrevel.Data
{
    public class StocktakeImportFile
    {
        public int Id { get; set; }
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

    public partial class TelrevelDataContext
    {
        public virtual DbSet<StocktakeImportFile> StocktakeImportFiles { get; set; }
        public virtual DbSet<StocktakeCount> StocktakeCounts { get; set; }
    }
}
