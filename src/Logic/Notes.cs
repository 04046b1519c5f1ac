using System;
using System.Collections.Generic;
using System.Linq;
using Telrevel.Logic.Enums;

namespace Telrevel.Logic
{
    public class Contact
    {
        public string Name { get; set; }
    }

    public class Account
    {
        public Contact PrimaryContact { get; set; }

        public static Guid? GetAccountIdForSite(Guid siteId)
        {
            throw new NotImplementedException();
        }

        public static Account FromCrm(Guid accountId)
        {
            throw new NotImplementedException();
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
        public static IEnumerable<Note> GetAllNotesForAccount(Guid accountId, NoteSource? source)
        {
            throw new NotImplementedException();
        }

        public static NoteResult CreateSiteNote(Guid siteId, string noteText)
        {
            throw new NotImplementedException();
        }

        public static NoteResult CreateAccountContactNote(Guid accountId, string noteText)
        {
            throw new NotImplementedException();
        }

        public static NoteResult UpdateNote(Guid noteId, string noteText)
        {
            throw new NotImplementedException();
        }
    }
}
