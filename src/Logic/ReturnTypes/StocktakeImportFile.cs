using System.Collections.Generic;

namespace Telrevel.Logic.ReturnTypes
{
    /// <summary>
    /// A scanner file sent by the app: its name and one item per scanned code.
    /// </summary>
    public class StocktakeImportFile
    {
        public string Filename { get; set; }
        public List<StocktakeScanItem> scanData { get; set; }
    }

    public class StocktakeScanItem
    {
        public string ScanData { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// Named by the service's using lines; no job here reads a stock profit report.
    /// </summary>
    public class StockProfitReportItem
    {
    }
}
