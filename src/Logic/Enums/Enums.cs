/*
 * Fixed numbers for email templates and note sources. QueueEmail stores the template's number.
 */
namespace Telrevel.Logic.Enums
{
    public enum EmailQueueTemplate
    {
        KeyDatesUpdated = 1
    }

    public enum NoteSource
    {
        CrmContact = 1,
        CrmSite = 2
    }
}
