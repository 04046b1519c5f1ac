/*
 * Checks the stocktake calls. These find the active stocktake, add, list, read and delete import
 * files of scanned counts, and look up stock locations and products by code. Tests share the
 * class's database, so each seeds only what it needs, and some reset state first, such as
 * completing every stocktake. Each reply's Token is passed to the next call because the token sent
 * stops working.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class StocktakeTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public StocktakeTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void GetActiveStocktakeGivesTheSitesNewestStocktakeNotCompleted()
        {
            var token = service.SignIn("sam");
            // An INSERT selects nothing, so Sql returns the new row id.
            var live = service.Sql("INSERT INTO Stocktake (SiteId, CreateTimestamp) VALUES (1, @p0)", DateTime.Now);
            service.Sql("INSERT INTO Stocktake (SiteId, CreateTimestamp, Completed) VALUES (1, @p0, 1)", DateTime.Now.AddDays(1));
            // The newer completed stocktake and the newest one, on site 2, are both passed over,
            // leaving only the first insert.
            service.Sql("INSERT INTO Stocktake (SiteId, CreateTimestamp) VALUES (2, @p0)", DateTime.Now.AddDays(2));

            // The row id is compared as a string with stocktakeId.
            Assert.Equal(live.ToString(), (string)service.Get("GetActiveStocktake", token)["Data"]["stocktakeId"]);
        }

        [Fact]
        public void AddStocktakeImportFileNeedsALiveStocktakeAndAddsOneCountPerItem()
        {
            var token = service.SignIn("tom");
            var body = new { Filename = "scan1", scanData = new[] { new { ScanData = "ABC-1", Quantity = 2m }, new { ScanData = "XYZ-9", Quantity = 1.5m } } };
            // Completing every stocktake, including those from other tests, leaves none live, so
            // the first import is refused.
            service.Sql("UPDATE Stocktake SET Completed = 1");
            // The whole reply is JSON null with no Token, so the next call reuses the original
            // token.
            Assert.Equal(JTokenType.Null, service.Post("AddStocktakeImportFile", token, body).Type);
            service.Sql("INSERT INTO Stocktake (SiteId, CreateTimestamp) VALUES (1, @p0)", DateTime.Now);

            var reply = service.Post("AddStocktakeImportFile", token, body);
            var files = service.Get("GetMyStocktakeImportFiles?userId=" + service.Sql("SELECT Id FROM User WHERE Username = 'tom'"), (Guid)reply["Token"]);
            var file = files["Data"].Single();
            // Count is the number of scan lines, 2, not the quantity sum of 3.5.
            Assert.Equal(("scan1", 2), ((string)file["Filename"], (int)file["Count"]));
            var counts = service.Get("GetDetailOfStocktakeImportedFile?fileId=" + file["Id"], (Guid)files["Token"])["Data"];
            // Quantities keep their fractions, so 1.5 comes back as a decimal.
            Assert.Equal(new[] { ("ABC-1", 2m), ("XYZ-9", 1.5m) }, counts.Select(c => ((string)c["ScanData"], (decimal)c["Quantity"])));
        }

        [Fact]
        public void DeleteStocktakeImportFileRemovesTheFileAndItsCounts()
        {
            var token = service.SignIn("una");
            service.Sql("INSERT INTO Stocktake (SiteId, CreateTimestamp) VALUES (1, @p0)", DateTime.Now);
            var reply = service.Post("AddStocktakeImportFile", token, new { Filename = "gone", scanData = new[] { new { ScanData = "ABC-1", Quantity = 1 } } });
            var fileId = service.Sql("SELECT Id FROM StocktakeImportFile WHERE Filename = 'gone'");

            Assert.Equal("Success", (string)service.Post("DeleteStocktakeImportFile", (Guid)reply["Token"], new { fileId = fileId.ToString() })["Data"]);
            // Two subqueries on the same @p0 add up the file row and its count rows, so zero means
            // both are gone.
            Assert.Equal(0L, service.Sql("SELECT (SELECT COUNT(*) FROM StocktakeImportFile WHERE Id = @p0) + (SELECT COUNT(*) FROM StocktakeCount WHERE FileId = @p0)", fileId));
        }

        [Fact]
        public void GetStockLocationAndGetProductFindAKnownCodeOnly()
        {
            var token = service.SignIn("vic");
            service.Sql("INSERT INTO StockLocation (Code) VALUES ('SHELF-A')");
            // Two products share code ABC, and the deleted one must be skipped for the description
            // to be Cable.
            service.Sql("INSERT INTO Product (Code, Description, Deleted) VALUES ('ABC', 'Old cable', 1)");
            service.Sql("INSERT INTO Product (Code, Description) VALUES ('ABC', 'Cable')");

            // An unknown code gives a null reply, which carries no new token, so later calls use
            // the token from the found location's reply.
            Assert.Equal(JTokenType.Null, service.Get("GetStockLocation?code=SHELF-B", token).Type);
            var reply = service.Get("GetStockLocation?code=SHELF-A", token);
            Assert.Equal("SHELF-A", (string)reply["Data"]);
            Assert.Equal(JTokenType.Null, service.Get("GetProduct?code=XYZ", (Guid)reply["Token"]).Type);
            Assert.Equal("Cable", (string)service.Get("GetProduct?code=ABC", (Guid)reply["Token"])["Data"]["Description"]);
        }
    }
}
