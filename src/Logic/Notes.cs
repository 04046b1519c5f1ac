/*
 * Reads and writes CRM annotations on an account's primary contact and on the account's sites.
 * Account turns a site into its account and an account into its primary contact. Notes uses those
 * lookups to collect notes or to choose the record a new note is attached to. Each method opens
 * its own CRM context through CrmHelper and disposes it before returning, so calls share no state.
 * A missing account or note throws from First instead of giving a result whose Success is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AA.Common.Helpers;
using Microsoft.Xrm.Sdk;
using Telrevel.Data.Crm.Entities;
using Telrevel.Logic.Enums;

namespace Telrevel.Logic
{
    public class Contact
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Account
    {
        public Contact PrimaryContact { get; set; }

        /// <summary>
        /// The id of the site's account, or null when the site has none.
        /// </summary>
        public static Guid? GetAccountIdForSite(Guid siteId)
        {
            using (var crm = CrmHelper.GetContext())
            {
                // The result is null both when no site has the id and when the site's account
                // lookup is empty, because ?.Id is taken on the selected reference.
                return crm.New_SiteDetailSet.Where(s => s.New_SiteDetailId == siteId).Select(s => s.New_SiteInfoId).FirstOrDefault()?.Id;
            }
        }

        /// <summary>
        /// The account with its primary contact, as CRM has them.
        /// </summary>
        public static Account FromCrm(Guid accountId)
        {
            using (var crm = CrmHelper.GetContext())
            {
                // First throws when no account has the id.
                var contact = crm.AccountSet.Where(a => a.AccountId == accountId).Select(a => a.PrimaryContactId).First();
                return new Account() { PrimaryContact = new Contact() { Id = contact.Id, Name = contact.Name } };
            }
        }
    }

    public class Note
    {
        public Guid Id { get; set; }
        public NoteSource Source { get; set; }
        public Guid? ObjectId { get; set; }
        public string SourceName { get; set; }
        public string Subject { get; set; }
        public string NoteText { get; set; }
    }

    public class NoteResult
    {
        public bool Success { get; set; }
        public string Subject { get; set; }
        public Guid? Id { get; set; }
    }

    public static class Notes
    {
        /// <summary>
        /// The notes on the account's primary contact and on each of its sites, of the given source or of all.
        /// </summary>
        public static IEnumerable<Note> GetAllNotesForAccount(Guid accountId, NoteSource? source)
        {
            // The contact is looked up before this context opens, because FromCrm opens and
            // disposes a context of its own.
            var contact = Account.FromCrm(accountId).PrimaryContact;
            using (var crm = CrmHelper.GetContext())
            {
                // The first ToList ends the CRM query, so the Select, Prepend and Where after it
                // run in memory. Prepend puts the contact ahead of the sites, and passing
                // NoteSource.CrmSite as the source drops the contact. SelectMany then sends one
                // annotation query for each remaining record. The last ToList runs all of those
                // queries while crm is still open, so no query is left to run after it is
                // disposed.
                return crm.New_SiteDetailSet.Where(s => s.New_SiteInfoId.Id == accountId).ToList()
                    .Select(s => new { Source = NoteSource.CrmSite, s.Id, Name = Site.GetName(s.New_SiteInfoId.Name, s.New_siteaddress1, s.New_siteaddress2) })
                    .Prepend(new { Source = NoteSource.CrmContact, contact.Id, contact.Name })
                    .Where(o => source == null || o.Source == source)
                    .SelectMany(o => crm.AnnotationSet.Where(a => a.ObjectId.Id == o.Id).ToList().Select(a => new Note()
                    {
                        Id = a.Id,
                        Source = o.Source,
                        ObjectId = o.Id,
                        SourceName = o.Name,
                        Subject = a.Subject,
                        NoteText = a.NoteText
                    }))
                    .ToList();
            }
        }

        /// <summary>
        /// Adds a note to the site.
        /// </summary>
        public static NoteResult CreateSiteNote(Guid siteId, string noteText)
        {
            return Create(new EntityReference(New_SiteDetail.EntityLogicalName, siteId), noteText);
        }

        /// <summary>
        /// Adds a note to the account's primary contact.
        /// </summary>
        public static NoteResult CreateAccountContactNote(Guid accountId, string noteText)
        {
            // Throws, through FromCrm, when the account does not exist.
            return Create(new EntityReference("contact", Account.FromCrm(accountId).PrimaryContact.Id), noteText);
        }

        /// <summary>
        /// Changes the text of the note.
        /// </summary>
        public static NoteResult UpdateNote(Guid noteId, string noteText)
        {
            using (var crm = CrmHelper.GetContext())
            {
                // The note comes from this same context, so UpdateObject and SaveChanges can write
                // the changed text back.
                var note = crm.AnnotationSet.Where(a => a.Id == noteId).First();
                note.NoteText = noteText;
                crm.UpdateObject(note);
                crm.SaveChanges();
                return new NoteResult() { Success = true, Subject = note.Subject, Id = note.Id };
            }
        }

        private static NoteResult Create(EntityReference objectId, string noteText)
        {
            using (var crm = CrmHelper.GetContext())
            {
                // Our own id: the SDK's needs Windows' Rpcrt4, which Mono lacks.
                var note = new Annotation() { Id = Guid.NewGuid(), ObjectId = objectId, NoteText = noteText };
                crm.AddObject(note);
                crm.SaveChanges();
                // Create sets no Subject on the new note.
                return new NoteResult() { Success = true, Subject = note.Subject, Id = note.Id };
            }
        }
    }
}
