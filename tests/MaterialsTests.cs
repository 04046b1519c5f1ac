/*
 * Checks the materials and variations calls for one user. The constructor signs in 'mat' again for
 * each test and seeds brands, an active and a complete job, products and product statuses, with
 * INSERT OR IGNORE keeping those rows single. Call sends each request with the current token and
 * keeps the token from the reply, so a chain of calls keeps working as tokens cycle.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class MaterialsTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// Call replaces this after every request, because each reply hands back a new token and
        /// the old one stops working.
        /// </summary>
        private Guid token;

        public MaterialsTests(ServiceFixture service)
        {
            this.service = service;
            token = service.SignIn("mat");
            service.Sql(@"INSERT OR IGNORE INTO Brand (Id, Name) VALUES (1, 'A'), (2, 'B');
                INSERT OR IGNORE INTO JobStatus (Id, Name) VALUES (1, 'Active'), (2, 'Complete');
                INSERT OR IGNORE INTO Job (Id, MsCrmSiteId, StatusId, BrandId) VALUES (1, @p0, 1, 1), (2, @p0, 2, 1);
                INSERT OR IGNORE INTO Product (Id, Code, BrandId, Deleted) VALUES (1, 'SPK', 1, 0), (2, 'OLD', 2, 1), (3, 'TV', 2, 0);
                INSERT OR IGNORE INTO JobProductStatus (Id, Name) VALUES (1, 'Ordered'), (2, 'Arrived');", Guid.Empty.ToString());
        }

        private JToken Call(string operation, string body = null)
        {
            // A body is written as key=value pairs joined by '&', for example "jobId=1&bomId=1"
            // becomes {jobId:"1", bomId:"1"}. Values must not contain '&' or '=', and keys must be
            // distinct, since ToDictionary throws on duplicates.
            var reply = body == null ? service.Get(operation, token) : service.Post(operation, token, body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]));
            token = (Guid)reply["Token"];
            return reply["Data"];
        }

        private static string Join(JToken item, params string[] paths)
        {
            // Joins the values found at the JSON paths with spaces, so one assertion checks
            // several fields; booleans show as True or False.
            return string.Join(" ", paths.Select(p => item.SelectToken(p)));
        }

        [Fact]
        public void BomItemsGoOnTheJobAndItsQuoteAreUpdatedAndDeleted()
        {
            // Product 2 is deleted, so only 1 and 3 are listed.
            Assert.Equal(new[] { 1, 3 }, Call("GetProducts").Select(p => (int)p["Id"]));

            // The first two save new items (bomId 0) and the third updates item 1, so job 1 ends
            // with items 1 and 2.
            foreach (var bom in new[] { "0&productId=1&statusId=1&jobStockUsed=0", "0&productId=3&statusId=1&jobStockUsed=0", "1&productId=1&statusId=2&jobStockUsed=1" })
                Call("SaveBom", "jobId=1&eta=2024-05-01&quoted=3&aaStockUsed=1&source=App&bomId=" + bom);
            var data = Call("GetMaterials?jobId=1");
            Assert.Equal("SPK Arrived True", Join(data, "allProducts[0].Code", "productStatuses[1].Name", "editable"));
            Assert.Equal("6 1 Arrived App mat Tester 1 False", Join(data["jobProducts"][0], "Quantity", "Used", "Status.Name", "Source", "UpdateUser", "StockTransferredToAA", "IsVariationProduct"));
            // Both counts are concatenated into one string so a single Sql call checks one Quote
            // and one Order row. Order is quoted because it is an SQL keyword.
            Assert.Equal("1 1", service.Sql("SELECT COUNT(*) || ' ' || (SELECT COUNT(*) FROM \"Order\") FROM Quote"));

            Call("DeleteBom", "jobId=1&bomId=1");
            // After item 1 is deleted, the only one left is item 2, for product 3.
            Assert.Equal(2, (int)Call("GetMaterials?jobId=1")["jobProducts"].Single()["Id"]);
            // Job 2 has status 2, Complete, so its materials are not editable.
            Assert.False((bool)Call("GetMaterials?jobId=2")["editable"]);
        }

        [Fact]
        public void VariationsAndTheirProductsAreSavedPricedEditedAndListed()
        {
            // Brand 1's labour rate of 100 an hour drives the prices below.
            service.Sql("INSERT INTO VariationType (Name) VALUES ('Client'); INSERT INTO LabourRate (BrandId, HourlyRate) VALUES (1, 100);");
            var variation = "jobId=1&typeId=1&variationGroupId=1&variationCategoryId=1&notes=&quotedDesignHours=1&quotedPrewireHours=2&quotedFitoffHours=0&quotedCommissioningHours=0.5";

            // Quoted hours 1 + 2 + 0 + 0.5 + 0 = 3.5 at 100 give 350.
            Assert.Equal(350, (int)Call("SaveVariation", variation + "&quotedProjectManagementHours=0&variationId=0")["SellPriceToInstaller"]);
            service.Sql("UPDATE Variation SET ActualHours = 3");
            // Adding one project management hour makes 4.5 hours, or 450. The ActualHours set in
            // the database survive the save.
            Assert.Equal(450, (int)Call("SaveVariation", variation + "&quotedProjectManagementHours=1&variationId=1")["SellPriceToInstaller"]);
            Assert.Equal("3", service.Sql("SELECT ActualHours FROM Variation").ToString());
            var row = Call("EditVariation", "jobId=1&id=1&variationGroupId=1&variationCategoryId=1&variationTypeId=1&notes=Edited&prewireHours=1&fitoffHours=1&programmingHours=0&designHours=0&projectManagementHours=0.5&actualHours=2");
            // Edited hours 1 + 1 + 0 + 0 + 0.5 = 2.5 give 250.
            Assert.Equal("1 Edited 1 250", Join(row, "Id", "Notes", "FitoffHours", "SellPriceToInstaller"));

            var product = "variationId=1&productId=1&description=&cost=1&retail=2&supplier=&jobPhase=&quantity=";
            // variationProductId 0 adds a product and returns its id as Data, which the next call
            // uses to change the quantity from 2 to 5.
            var id = (string)Call("SaveVariationProduct", product + "2&variationProductId=0");
            Call("SaveVariationProduct", product + "5&variationProductId=" + id);
            var data = Call("GetVariations?jobId=1");
            Assert.Equal("Client 5", Join(data, "types[0].name", "variationData[0].Products[0].Quantity"));

            Call("DeleteVariationProduct", "variationProductId=" + id);
            // Deleting the only product leaves the variation with an empty Products list.
            Assert.Empty(Call("GetVariations?jobId=1")["variationData"][0]["Products"]);
        }
    }
}
