// Stand-in for the Dynamics CRM server: an IOrganizationService that keeps its records in crm.json in
// the data directory (edit it to seed a manual run; a restart keeps it) and answers the requests the
// service sends. Not part of the service; web.config names it in the CrmOrganizationService setting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class CrmOrganizationService : IOrganizationService
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// crm.json: a list of records, each {"LogicalName", "Id", "Attributes": {name: value}}. A value is a
        /// string, number, boolean or date, a Guid as a string, {"LogicalName", "Id", "Name"} for a
        /// reference, or {"Value"} for an option set value.
        /// </summary>
        private static string StorePath
        {
            get { return Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory") ?? ".", "crm.json"); }
        }

        public Guid Create(Entity entity)
        {
            var id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            Change(records => records.Add(new Entity(entity.LogicalName, id)), new Entity(entity.LogicalName, id) { Attributes = entity.Attributes });
            return id;
        }

        public void Update(Entity entity)
        {
            Change(records => { }, entity);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            // A missing record makes First throw InvalidOperationException here, where the CRM
            // server answers with a fault; Update of a missing record below does the same.
            lock (Sync)
                return Copy(Load().First(e => e.LogicalName == entityName && e.Id == id), columnSet);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only a QueryExpression is taken here; the cast throws for a FetchExpression or
            // QueryByAttribute, which the server also answers.
            var expression = (QueryExpression)query;
            lock (Sync)
            {
                var found = Load().Where(e => e.LogicalName == expression.EntityName && Matches(e, expression.Criteria));
                foreach (var order in expression.Orders.Reverse())
                {
                    Func<Entity, object> key = e => Comparable(e.Contains(order.AttributeName) ? e[order.AttributeName] : null);
                    found = order.OrderType == OrderType.Ascending ? found.OrderBy(key) : found.OrderByDescending(key);
                }
                // Only the first page is given here: PageInfo.PageNumber and the paging cookie are
                // ignored, and MoreRecords is never set, unlike the server, which pages through
                // results.
                var count = expression.TopCount ?? (expression.PageInfo?.Count > 0 ? expression.PageInfo.Count : int.MaxValue);
                return new EntityCollection(found.Take(count).Select(e => Copy(e, expression.ColumnSet)).ToList()) { EntityName = expression.EntityName };
            }
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case RetrieveMultipleRequest retrieveMultiple:
                    return new RetrieveMultipleResponse() { Results = { ["EntityCollection"] = RetrieveMultiple(retrieveMultiple.Query) } };
                case RetrieveRequest retrieve:
                    return new RetrieveResponse() { Results = { ["Entity"] = Retrieve(retrieve.Target.LogicalName, retrieve.Target.Id, retrieve.ColumnSet) } };
                case CreateRequest create:
                    return new CreateResponse() { Results = { ["id"] = Create(create.Target) } };
                case UpdateRequest update:
                    Update(update.Target);
                    return new UpdateResponse();
                default:
                    // Requests other than these four throw here, where the server answers many
                    // more.
                    throw new NotSupportedException(request.RequestName + " is not answered here.");
            }
        }

        public void Delete(string entityName, Guid id)
        {
            // Delete throws here, unlike the server, which removes the record; Associate and
            // Disassociate below throw the same way instead of linking records.
            throw new NotSupportedException("Delete is not answered here.");
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate is not answered here.");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate is not answered here.");
        }

        /// <summary>
        /// Runs the change on the stored records, sets the entity's attributes on its record and saves.
        /// </summary>
        private static void Change(Action<List<Entity>> change, Entity entity)
        {
            lock (Sync)
            {
                var records = Load();
                change(records);
                var record = records.First(e => e.LogicalName == entity.LogicalName && e.Id == entity.Id);
                foreach (var attribute in entity.Attributes)
                    record[attribute.Key] = attribute.Value;
                File.WriteAllText(StorePath, new JArray(records.Select(e => new JObject(
                    new JProperty("LogicalName", e.LogicalName),
                    new JProperty("Id", e.Id),
                    new JProperty("Attributes", new JObject(e.Attributes.Where(a => a.Value != null).Select(a => new JProperty(a.Key, ToJson(a.Value)))))))).ToString(Formatting.Indented));
            }
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(entity, c)).Concat(filter.Filters.Select(f => Matches(entity, f)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : !results.Any() || results.Any(r => r);
        }

        private static bool Matches(Entity entity, ConditionExpression condition)
        {
            var value = Comparable(entity.Contains(condition.AttributeName) ? entity[condition.AttributeName] : null);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && Equals(value, Comparable(condition.Values[0]));
                case ConditionOperator.NotEqual:
                    return !Equals(value, Comparable(condition.Values[0]));
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                default:
                    // Operators other than these four throw here; the server also supports others
                    // such as In, Like and the comparisons.
                    throw new NotSupportedException("Condition " + condition.Operator + " is not answered here.");
            }
        }

        /// <summary>
        /// A value as compared and ordered: a reference by its Id, an option set by its number.
        /// </summary>
        private static object Comparable(object value)
        {
            return value is EntityReference reference ? reference.Id : value is OptionSetValue option ? option.Value : value;
        }

        /// <summary>
        /// A copy of the record, as the early-bound type of the caller's proxy types assembly where one
        /// has its logical name, as the SDK's own deserialisation gives.
        /// </summary>
        private static Entity Copy(Entity record, ColumnSet columnSet)
        {
            var proxyType = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.IsDefined(typeof(ProxyTypesAssemblyAttribute), false))
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<EntityLogicalNameAttribute>()?.LogicalName == record.LogicalName);
            var copy = proxyType == null ? new Entity(record.LogicalName) : (Entity)Activator.CreateInstance(proxyType);
            copy.Id = record.Id;
            foreach (var attribute in record.Attributes.Where(a => columnSet == null || columnSet.AllColumns || columnSet.Columns.Contains(a.Key) || a.Key == record.LogicalName + "id"))
                copy[attribute.Key] = attribute.Value;
            return copy;
        }

        private static List<Entity> Load()
        {
            if (!File.Exists(StorePath))
                return new List<Entity>();

            return JArray.Parse(File.ReadAllText(StorePath)).Select(token =>
            {
                var record = new Entity((string)token["LogicalName"], (Guid)token["Id"]);
                foreach (var attribute in ((JObject)token["Attributes"] ?? new JObject()).Properties())
                    record[attribute.Name] = FromJson(attribute.Value);
                record[record.LogicalName + "id"] = record.Id;
                return record;
            }).ToList();
        }

        private static JToken ToJson(object value)
        {
            switch (value)
            {
                case EntityReference reference:
                    return new JObject(new JProperty("LogicalName", reference.LogicalName), new JProperty("Id", reference.Id), new JProperty("Name", reference.Name));
                case OptionSetValue option:
                    return new JObject(new JProperty("Value", option.Value));
                default:
                    return JToken.FromObject(value);
            }
        }

        private static object FromJson(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object when token["LogicalName"] != null:
                    return new EntityReference((string)token["LogicalName"], (Guid)token["Id"]) { Name = (string)token["Name"] };
                case JTokenType.Object:
                    return new OptionSetValue((int)token["Value"]);
                case JTokenType.String:
                    return Guid.TryParse((string)token, out var id) ? (object)id : (string)token;
                default:
                    return ((JValue)token).Value is long number ? (int)number : ((JValue)token).Value is double fraction ? (decimal)fraction : ((JValue)token).Value;
            }
        }
    }
}
