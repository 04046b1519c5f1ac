/*
 * Exposes the CRM organisation as LINQ-queryable sets of early-bound accounts, contacts and sites.
 * Each entity class wraps the generic attribute collection of Entity with typed properties keyed
 * by attribute logical name. The assembly-level ProxyTypesAssembly attribute marks this assembly
 * as holding the proxy types, so the SDK can materialise results as these classes instead of plain
 * Entity. Every entity keeps its primary-key attribute and its base Id in step. Setting either the
 * typed key or Id goes through the key property, which writes the attribute and then copies the
 * value into base.Id, with null becoming Guid.Empty.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

[assembly: ProxyTypesAssembly]

namespace Telrevel.Data.Crm.Entities
{
    /// <summary>
    /// The CRM organisation, queried with LINQ over early-bound entities.
    /// </summary>
    public partial class CrmServiceContext : OrganizationServiceContext
    {
        /// <summary>
        /// CrmHelper.GetContext builds the service by reflection from the type named in the
        /// CrmOrganizationService app setting, and passes it in here.
        /// </summary>
        public CrmServiceContext(IOrganizationService service) : base(service)
        {
        }

        /// <summary>
        /// Each read returns a new deferred query, so a query runs only when it is enumerated.
        /// </summary>
        public IQueryable<New_SiteDetail> New_SiteDetailSet
        {
            get { return CreateQuery<New_SiteDetail>(); }
        }

        public IQueryable<Account> AccountSet
        {
            get { return CreateQuery<Account>(); }
        }

        public IQueryable<Contact> ContactSet
        {
            get { return CreateQuery<Contact>(); }
        }
    }

    [EntityLogicalName("account")]
    public class Account : Entity
    {
        public Account() : base("account")
        {
        }

        [AttributeLogicalName("accountid")]
        public Guid? AccountId
        {
            get { return GetAttributeValue<Guid?>("accountid"); }
            // The attribute is written first and then copied into base.Id. For example, AccountId
            // = null stores null in the attribute but leaves Id equal to Guid.Empty.
            set { SetAttributeValue("accountid", value); base.Id = value ?? Guid.Empty; }
        }

        [AttributeLogicalName("accountid")]
        public override Guid Id
        {
            get { return base.Id; }
            // Goes through AccountId, so the attribute and base.Id always change together. The
            // Guid converts implicitly to Guid?.
            set { AccountId = value; }
        }

        [AttributeLogicalName("name")]
        public string Name
        {
            get { return GetAttributeValue<string>("name"); }
            set { SetAttributeValue("name", value); }
        }

        [AttributeLogicalName("primarycontactid")]
        public EntityReference PrimaryContactId
        {
            // Holds a reference (logical name plus id) to the primary contact, not the contact
            // record's fields.
            get { return GetAttributeValue<EntityReference>("primarycontactid"); }
            set { SetAttributeValue("primarycontactid", value); }
        }
    }

    [EntityLogicalName("contact")]
    public class Contact : Entity
    {
        public Contact() : base("contact")
        {
        }

        [AttributeLogicalName("contactid")]
        public Guid? ContactId
        {
            get { return GetAttributeValue<Guid?>("contactid"); }
            // Same pattern as Account: the attribute is written first, then base.Id, and null
            // becomes Guid.Empty in Id.
            set { SetAttributeValue("contactid", value); base.Id = value ?? Guid.Empty; }
        }

        [AttributeLogicalName("contactid")]
        public override Guid Id
        {
            get { return base.Id; }
            // Goes through ContactId so that the attribute and base.Id stay equal.
            set { ContactId = value; }
        }

        [AttributeLogicalName("fullname")]
        public string FullName
        {
            get { return GetAttributeValue<string>("fullname"); }
            set { SetAttributeValue("fullname", value); }
        }

        [AttributeLogicalName("telephone1")]
        public string Telephone1
        {
            get { return GetAttributeValue<string>("telephone1"); }
            set { SetAttributeValue("telephone1", value); }
        }

        [AttributeLogicalName("emailaddress1")]
        public string EMailAddress1
        {
            get { return GetAttributeValue<string>("emailaddress1"); }
            set { SetAttributeValue("emailaddress1", value); }
        }
    }

    /// <summary>
    /// A site: an account's address where a job is done.
    /// </summary>
    [EntityLogicalName("new_sitedetail")]
    public class New_SiteDetail : Entity
    {
        /// <summary>
        /// The constant is shared with the constructor, so this entity's logical name is written
        /// once. The other entity classes here repeat their names as literals.
        /// </summary>
        public const string EntityLogicalName = "new_sitedetail";

        public New_SiteDetail() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("new_sitedetailid")]
        public Guid? New_SiteDetailId
        {
            get { return GetAttributeValue<Guid?>("new_sitedetailid"); }
            set
            {
                // The attribute comes first, then base.Id. A null key leaves Id at Guid.Empty
                // while the attribute holds null.
                SetAttributeValue("new_sitedetailid", value);
                base.Id = value ?? Guid.Empty;
            }
        }

        [AttributeLogicalName("new_sitedetailid")]
        public override Guid Id
        {
            get { return base.Id; }
            // Goes through New_SiteDetailId, so the key attribute and Id cannot differ.
            set { New_SiteDetailId = value; }
        }

        [AttributeLogicalName("new_siteinfoid")]
        public EntityReference New_SiteInfoId
        {
            // Only the related record's id and logical name are held here, not its fields.
            get { return GetAttributeValue<EntityReference>("new_siteinfoid"); }
            set { SetAttributeValue("new_siteinfoid", value); }
        }

        [AttributeLogicalName("new_sitedetails")]
        public string New_SiteDetails
        {
            get { return GetAttributeValue<string>("new_sitedetails"); }
            set { SetAttributeValue("new_sitedetails", value); }
        }

        [AttributeLogicalName("new_siteaddress1")]
        public string New_siteaddress1
        {
            get { return GetAttributeValue<string>("new_siteaddress1"); }
            set { SetAttributeValue("new_siteaddress1", value); }
        }

        [AttributeLogicalName("new_siteaddress2")]
        public string New_siteaddress2
        {
            get { return GetAttributeValue<string>("new_siteaddress2"); }
            set { SetAttributeValue("new_siteaddress2", value); }
        }

        [AttributeLogicalName("new_prewirestartdate")]
        public DateTime? New_PrewireStartDate
        {
            // The date attributes are nullable: a missing value reads as null rather than
            // DateTime.MinValue, because GetAttributeValue returns default(T) for DateTime?.
            get { return GetAttributeValue<DateTime?>("new_prewirestartdate"); }
            set { SetAttributeValue("new_prewirestartdate", value); }
        }

        [AttributeLogicalName("new_prewirefinishdate")]
        public DateTime? New_PrewireFinishDate
        {
            get { return GetAttributeValue<DateTime?>("new_prewirefinishdate"); }
            set { SetAttributeValue("new_prewirefinishdate", value); }
        }

        [AttributeLogicalName("new_prelineinspectiondate")]
        public DateTime? New_PrelineInspectionDate
        {
            get { return GetAttributeValue<DateTime?>("new_prelineinspectiondate"); }
            set { SetAttributeValue("new_prelineinspectiondate", value); }
        }

        [AttributeLogicalName("new_postlineinspectiondate")]
        public DateTime? New_PostlineInspectionDate
        {
            get { return GetAttributeValue<DateTime?>("new_postlineinspectiondate"); }
            set { SetAttributeValue("new_postlineinspectiondate", value); }
        }

        [AttributeLogicalName("new_fitoffstartdate")]
        public DateTime? New_FitoffStartDate
        {
            get { return GetAttributeValue<DateTime?>("new_fitoffstartdate"); }
            set { SetAttributeValue("new_fitoffstartdate", value); }
        }

        [AttributeLogicalName("new_completiondate")]
        public DateTime? New_CompletionDate
        {
            get { return GetAttributeValue<DateTime?>("new_completiondate"); }
            set { SetAttributeValue("new_completiondate", value); }
        }
    }
}
