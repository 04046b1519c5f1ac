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

        public static Stocktake GetStocktake(int siteId)
        {
            throw new NotImplementedException();
        }

        public static int AddImportFile_App(string filename, int count, int userId, int siteId)
        {
            throw new NotImplementedException();
        }

        public static object GetMyStocktakeImportFiles(int siteId, int userId)
        {
            throw new NotImplementedException();
        }

        public static object GetStocktakeCountsByFileId(int siteId, int fileId)
        {
            throw new NotImplementedException();
        }

        public static StockLocation GetStockLocation(string code)
        {
            throw new NotImplementedException();
        }
    }

    public class StockLocation
    {
        public string Code { get; set; }
    }

    public partial class Product
    {
        public static object GetByCode_App(int siteId, string code)
        {
            throw new NotImplementedException();
        }
    }
}
