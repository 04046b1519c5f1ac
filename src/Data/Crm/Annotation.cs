/*
 * Adds notes to the CRM context as a queryable set, and maps the note entity's attributes onto
 * typed properties over the attribute collection inherited from Entity. Each getter reads the
 * named attribute and each setter writes it, so the typed properties and the attribute collection
 * always hold the same values.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace Telrevel.Data.Crm.Entities
{
    public partial class CrmServiceContext
    {
        public IQueryable<Annotation> AnnotationSet
        {
            // Each read builds a fresh LINQ query, and nothing is sent to CRM until that query is
            // enumerated.
            get { return CreateQuery<Annotation>(); }
        }
    }

    /// <summary>
    /// A note on a CRM record (a contact or a site).
    /// </summary>
    [EntityLogicalName("annotation")]
    public class Annotation : Entity
    {
        public Annotation() : base("annotation")
        {
        }

        [AttributeLogicalName("annotationid")]
        public override Guid Id
        {
            get { return base.Id; }
            // Sets both the base Id and the annotationid attribute, so the key is in the attribute
            // collection as well as in Id.
            set { base.Id = value; SetAttributeValue("annotationid", value); }
        }

        [AttributeLogicalName("objectid")]
        public EntityReference ObjectId
        {
            get { return GetAttributeValue<EntityReference>("objectid"); }
            set { SetAttributeValue("objectid", value); }
        }

        [AttributeLogicalName("subject")]
        public string Subject
        {
            get { return GetAttributeValue<string>("subject"); }
            set { SetAttributeValue("subject", value); }
        }

        [AttributeLogicalName("notetext")]
        public string NoteText
        {
            get { return GetAttributeValue<string>("notetext"); }
            set { SetAttributeValue("notetext", value); }
        }
    }
}
