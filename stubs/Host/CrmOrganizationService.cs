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
        /// The store: crm.json, a list of records, each {"LogicalName", "Id", "Attributes": {name: value}}. A
        /// value is a string, number, boolean or date, a Guid as a string, {"LogicalName", "Id", "Name"}
        /// for a reference, or {"Value"} for an option set value.
        /// </summary>
        public static string StorePath
        {
            get { return Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory") ?? ".", "crm.json"); }
        }

        public Guid Create(Entity entity)
        {
            lock (Sync)
            {
                var records = Load();
                var id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
                var record = new Entity(entity.LogicalName, id);
                foreach (var attribute in entity.Attributes)
                    record[attribute.Key] = attribute.Value;
                record[entity.LogicalName + "id"] = id;
                records.Add(record);
                Save(records);
                return id;
            }
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            lock (Sync)
            {
                var record = Load().FirstOrDefault(e => e.LogicalName == entityName && e.Id == id);
                if (record == null)
                    throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
                return Copy(record, columnSet);
            }
        }

        public void Update(Entity entity)
        {
            lock (Sync)
            {
                var records = Load();
                var record = records.FirstOrDefault(e => e.LogicalName == entity.LogicalName && e.Id == entity.Id);
                if (record == null)
                    throw new InvalidOperationException(entity.LogicalName + " With Id = " + entity.Id + " Does Not Exist");
                foreach (var attribute in entity.Attributes)
                    record[attribute.Key] = attribute.Value;
                Save(records);
            }
        }

        public void Delete(string entityName, Guid id)
        {
            lock (Sync)
            {
                var records = Load();
                records.RemoveAll(e => e.LogicalName == entityName && e.Id == id);
                Save(records);
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression;
            if (expression == null)
                throw new NotSupportedException("Only QueryExpression is answered here.");

            lock (Sync)
            {
                IEnumerable<Entity> found = Load().Where(e => e.LogicalName == expression.EntityName && Matches(e, expression.Criteria));
                IOrderedEnumerable<Entity> ordered = null;
                foreach (var order in expression.Orders)
                {
                    Func<Entity, object> key = e => Comparable(e.Contains(order.AttributeName) ? e[order.AttributeName] : null);
                    ordered = order.OrderType == OrderType.Ascending
                        ? (ordered == null ? found.OrderBy(key) : ordered.ThenBy(key))
                        : (ordered == null ? found.OrderByDescending(key) : ordered.ThenByDescending(key));
                }
                found = ordered ?? found;

                var count = expression.TopCount ?? (expression.PageInfo != null && expression.PageInfo.Count > 0 ? expression.PageInfo.Count : (int?)null);
                if (expression.PageInfo != null && expression.PageInfo.PageNumber > 1 && count != null)
                    found = found.Skip((expression.PageInfo.PageNumber - 1) * count.Value);
                if (count != null)
                    found = found.Take(count.Value);

                return new EntityCollection(found.Select(e => Copy(e, expression.ColumnSet)).ToList()) { EntityName = expression.EntityName };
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
                case DeleteRequest delete:
                    Delete(delete.Target.LogicalName, delete.Target.Id);
                    return new DeleteResponse();
                default:
                    throw new NotSupportedException(request.RequestName + " is not answered here.");
            }
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate is not answered here.");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate is not answered here.");
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(entity, c)).Concat(filter.Filters.Select(f => Matches(entity, f)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : !results.Any() || results.Any(r => r);
        }

        private static bool Matches(Entity entity, ConditionExpression condition)
        {
            var value = Comparable(entity.Contains(condition.AttributeName) ? entity[condition.AttributeName] : null);
            var values = condition.Values.Select(Comparable).ToList();
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && Equals(value, values[0]);
                case ConditionOperator.NotEqual:
                    return value == null || !Equals(value, values[0]);
                case ConditionOperator.In:
                    return value != null && values.Contains(value);
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                default:
                    throw new NotSupportedException("Condition " + condition.Operator + " is not answered here.");
            }
        }

        /// <summary>
        /// A value as compared and ordered: a reference by its Id, an option set or money by its number.
        /// </summary>
        private static object Comparable(object value)
        {
            switch (value)
            {
                case EntityReference reference:
                    return reference.Id;
                case OptionSetValue option:
                    return option.Value;
                case Money money:
                    return money.Value;
                case string text when Guid.TryParse(text, out var id):
                    return id;
                default:
                    return value;
            }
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
            foreach (var attribute in record.Attributes)
            {
                if (columnSet == null || columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == record.LogicalName + "id")
                    copy[attribute.Key] = attribute.Value is EntityReference reference ? new EntityReference(reference.LogicalName, reference.Id) { Name = reference.Name } : attribute.Value;
            }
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

        private static void Save(List<Entity> records)
        {
            var json = new JArray(records.Select(e => new JObject(
                new JProperty("LogicalName", e.LogicalName),
                new JProperty("Id", e.Id),
                new JProperty("Attributes", new JObject(e.Attributes.Where(a => a.Value != null).Select(a => new JProperty(a.Key, ToJson(a.Value))))))));
            File.WriteAllText(StorePath, json.ToString(Formatting.Indented));
        }

        private static JToken ToJson(object value)
        {
            switch (value)
            {
                case EntityReference reference:
                    return new JObject(new JProperty("LogicalName", reference.LogicalName), new JProperty("Id", reference.Id), new JProperty("Name", reference.Name));
                case OptionSetValue option:
                    return new JObject(new JProperty("Value", option.Value));
                case Money money:
                    return new JObject(new JProperty("Money", money.Value));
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
                case JTokenType.Object when token["Money"] != null:
                    return new Money((decimal)token["Money"]);
                case JTokenType.Object:
                    return new OptionSetValue((int)token["Value"]);
                case JTokenType.String:
                    return Guid.TryParse((string)token, out var id) ? (object)id : (string)token;
                case JTokenType.Integer:
                    return (int)token;
                case JTokenType.Float:
                    return (decimal)token;
                case JTokenType.Date:
                    return (DateTime)token;
                case JTokenType.Boolean:
                    return (bool)token;
                default:
                    return null;
            }
        }
    }
}
