using System;
using System.Collections.Generic;
using System.Linq;
using Telrevel.Data;

namespace Telrevel.Logic
{
    public class Stocktake
    {
        public int Id { get; set; }
        public DateTime CreateTimestamp { get; set; }

        /// <summary>
        /// The site's newest stocktake that is not completed; null when there is none.
        /// </summary>
        public static Stocktake GetStocktake(int siteId)
        {
            using (var database = new TelrevelDataContext())
            {
                return database.Stocktakes.Where(s => s.SiteId == siteId && !s.Completed).OrderByDescending(s => s.CreateTimestamp)
                    .Select(s => new Stocktake { Id = s.Id, CreateTimestamp = s.CreateTimestamp }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Adds an import file to the site's live stocktake; its id, or 0 when there is no live stocktake.
        /// </summary>
        public static int AddImportFile_App(string filename, int count, int userId, int siteId)
        {
            var stocktake = GetStocktake(siteId);
            if (stocktake == null)
            {
                return 0;
            }
            using (var database = new TelrevelDataContext())
            {
                var file = database.StocktakeImportFiles.Add(new StocktakeImportFile { StocktakeId = stocktake.Id, Filename = filename, Count = count, UserId = userId });
                database.SaveChanges();
                return file.Id;
            }
        }

        /// <summary>
        /// The user's import files in the site's live stocktake; null when there is no live stocktake.
        /// </summary>
        public static List<StocktakeImportFile> GetMyStocktakeImportFiles(int siteId, int userId)
        {
            var stocktake = GetStocktake(siteId);
            if (stocktake == null)
            {
                return null;
            }
            using (var database = new TelrevelDataContext())
            {
                return database.StocktakeImportFiles.Where(f => f.StocktakeId == stocktake.Id && f.UserId == userId).ToList();
            }
        }

        /// <summary>
        /// The counts imported by the file.
        /// </summary>
        public static List<StocktakeCount> GetStocktakeCountsByFileId(int siteId, int fileId)
        {
            using (var database = new TelrevelDataContext())
            {
                return database.StocktakeCounts.Where(c => c.FileId == fileId).ToList();
            }
        }

        /// <summary>
        /// The stock location with the code; null when there is none.
        /// </summary>
        public static StockLocation GetStockLocation(string code)
        {
            using (var database = new TelrevelDataContext())
            {
                return database.StockLocations.Where(l => l.Code == code).Select(l => new StockLocation { Code = l.Code }).FirstOrDefault();
            }
        }
    }

    public class StockLocation
    {
        public string Code { get; set; }
    }

    public partial class Product
    {
        /// <summary>
        /// The product, not deleted, whose code is the scanned code; null when there is none.
        /// </summary>
        public static Product GetByCode_App(int siteId, string code)
        {
            using (var database = new TelrevelDataContext())
            {
                return Query(database).FirstOrDefault(p => p.Code == code && !p.Deleted);
            }
        }
    }
}
