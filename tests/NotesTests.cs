/*
 * Checks the notes calls, which read and write annotations in the CRM store file. Seed rewrites
 * crm.json with an account and its primary contact, two sites of that account and one note on the
 * second site. It then adds a job on the first site under a job id unique to the test and signs in
 * a new user. Note targets are named by kind, then account name and site address.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class NotesTests : IClassFixture<ServiceFixture>
    {
        private const string Acme = "{'LogicalName': 'account', 'Id': 'aaaaaaaa-0000-0000-0000-000000000001', 'Name': 'Acme'}";
        private const string Site1 = "11111111-1111-1111-1111-111111111111", Site2 = "22222222-2222-2222-2222-222222222222", Note = "eeeeeeee-0000-0000-0000-000000000001";
        private readonly ServiceFixture service;

        public NotesTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Each test passes its own username and job id because the class shares one database,
        /// where a repeated Job id would clash.
        /// </summary>
        private Guid Seed(string username, int jobId)
        {
            // The file is replaced in full, so notes added by an earlier test are gone.
            File.WriteAllText(Path.Combine(service.DataDirectory, "crm.json"), @"[
                {'LogicalName': 'account', 'Id': 'aaaaaaaa-0000-0000-0000-000000000001', 'Attributes': {'primarycontactid': {'LogicalName': 'contact', 'Id': 'cccccccc-0000-0000-0000-000000000001', 'Name': 'Pat Jones'}}},
                {'LogicalName': 'new_sitedetail', 'Id': '" + Site1 + "', 'Attributes': {'new_siteaddress1': '1 High St', 'new_siteinfoid': " + Acme + @"}},
                {'LogicalName': 'new_sitedetail', 'Id': '" + Site2 + "', 'Attributes': {'new_siteaddress1': '2 Low Rd', 'new_siteinfoid': " + Acme + @"}},
                {'LogicalName': 'annotation', 'Id': '" + Note + "', 'Attributes': {'subject': 'Gate', 'notetext': 'Code 1', 'objectid': {'LogicalName': 'new_sitedetail', 'Id': '" + Site2 + "'}}}]");
            service.Sql("INSERT OR IGNORE INTO Brand (Id, Name) VALUES (1, 'Brand')");
            service.Sql("INSERT INTO Job (Id, MsCrmSiteId, BrandId) VALUES (@p0, @p1, 1)", jobId, Site1);
            return service.SignIn(username);
        }

        [Fact]
        public void GetNotesGivesTheAccountsNotesAndThePlacesANoteCanGo()
        {
            // The note sits on site 2 while job 61 is on site 1, yet it is listed, since notes are
            // gathered for the whole account.
            var data = service.Get("GetNotes?jobId=61", Seed("nia", 61))["Data"];
            var note = data["notes"].Single();
            Assert.Equal("CrmSite: Acme, 2 Low Rd", (string)note["objectId"]["Name"]);
            // The note seeded in the CRM file can't be edited.
            Assert.False((bool)note["canEdit"]);
            // The places a note can go are the primary contact, then each of the account's sites.
            Assert.Equal(new[] { "Contact: Pat Jones", "Site: Acme, 1 High St", "Site: Acme, 2 Low Rd" }, data["sites"].Select(s => (string)s["Name"]));
        }

        [Fact]
        public void AddNoteAddsToTheSiteOrTheContactOrChangesANote()
        {
            var token = Seed("ned", 62);

            // siteId names site 1, so the note goes there, and its returned id must match the one
            // GetNotes lists.
            var added = service.Post("AddNote", token, new { jobId = "62", noteId = "", siteId = Site1, noteText = "Dog" });
            // An empty siteId puts the note on the account's primary contact.
            service.Post("AddNote", token, new { jobId = "62", noteId = "", siteId = "", noteText = "Call" });
            // A noteId edits that note: the text becomes Code 9, while its subject Gate, returned
            // as description, and its site 2 stay.
            Assert.Equal("Gate", (string)service.Post("AddNote", token, new { jobId = "62", noteId = Note, siteId = "", noteText = "Code 9" })["description"]);

            // Notes are keyed by their text, so every text here must be distinct.
            var notes = service.Get("GetNotes?jobId=62", token)["Data"]["notes"].ToDictionary(n => (string)n["noteText"]);
            Assert.Equal((string)added["id"], (string)notes["Dog"]["id"]);
            Assert.Equal("CrmSite: Acme, 1 High St", (string)notes["Dog"]["objectId"]["Name"]);
            Assert.Equal("CrmContact: Pat Jones", (string)notes["Call"]["objectId"]["Name"]);
            Assert.Equal("CrmSite: Acme, 2 Low Rd", (string)notes["Code 9"]["objectId"]["Name"]);
        }
    }
}
