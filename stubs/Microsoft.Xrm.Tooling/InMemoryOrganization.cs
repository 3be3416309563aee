/*
 * Stand-in for a CRM organization server, which can't be had here: it keeps entities in memory
 * and answers Create, Update, Delete, WhoAmI and RetrieveMultiple of a QueryExpression (Equal
 * conditions in And and Or filters, its orders and columns). Create and Update set modifiedon.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Xrm.Tooling.Connector
{
    /// <summary>
    /// Only WhoAmI is answered, with this instance's UserId. Any other request throws
    /// NotSupportedException, whereas a CRM server runs many kinds of request.
    /// </summary>
    public class InMemoryOrganization : OrganizationWebProxyClient
    {
        private readonly List<Entity> _entities = new List<Entity>();

        public InMemoryOrganization(Uri serviceUrl)
            : base(serviceUrl, false)
        {
        }

        public Guid UserId { get; } = Guid.NewGuid();

        protected override Guid CreateCore(Entity entity)
        {
            Entity stored = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            stored.Attributes.AddRange(entity.Attributes);
            stored["modifiedon"] = DateTime.UtcNow;
            lock (_entities)
            {
                _entities.Add(stored);
            }
            return stored.Id;
        }

        protected override void UpdateCore(Entity entity)
        {
            Entity stored = Find(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                stored[attribute.Key] = attribute.Value;
            }
            stored["modifiedon"] = DateTime.UtcNow;
        }

        protected override void DeleteCore(string entityName, Guid id)
        {
            Entity stored = Find(entityName, id);
            lock (_entities)
            {
                _entities.Remove(stored);
            }
        }

        protected override EntityCollection RetrieveMultipleCore(QueryBase query)
        {
            QueryExpression expression = (QueryExpression)query;
            IEnumerable<Entity> found;
            lock (_entities)
            {
                found = _entities.Where(e => e.LogicalName == expression.EntityName && Matches(e, expression.Criteria)).ToList();
            }
            IOrderedEnumerable<Entity> ordered = null;
            foreach (OrderExpression order in expression.Orders)
            {
                Func<Entity, object> key = e => e.Contains(order.AttributeName) ? e[order.AttributeName] : null;
                bool descending = order.OrderType == OrderType.Descending;
                ordered = ordered == null
                    ? (descending ? found.OrderByDescending(key) : found.OrderBy(key))
                    : (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
            }
            return new EntityCollection((ordered ?? found).Select(e => Columns(e, expression.ColumnSet)).ToList());
        }

        protected override OrganizationResponse ExecuteCore(OrganizationRequest request)
        {
            if (!(request is WhoAmIRequest))
            {
                throw new NotSupportedException(request.RequestName);
            }
            WhoAmIResponse response = new WhoAmIResponse();
            response.Results["UserId"] = UserId;
            return response;
        }

        private Entity Find(string entityName, Guid id)
        {
            lock (_entities)
            {
                Entity stored = _entities.FirstOrDefault(e => e.LogicalName == entityName && e.Id == id);
                if (stored == null)
                {
                    throw new InvalidOperationException(String.Format("{0} with id {1} does not exist", entityName, id));
                }
                return stored;
            }
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            IEnumerable<bool> results = filter.Conditions.Select(c => Matches(entity, c))
                .Concat(filter.Filters.Select(f => Matches(entity, f)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Any(r => r);
        }

        private static bool Matches(Entity entity, ConditionExpression condition)
        {
            // Conditions other than Equal throw NotSupportedException, and Equal is checked
            // against the first value only, whereas a CRM server supports many operators and value
            // lists.
            if (condition.Operator != ConditionOperator.Equal)
            {
                throw new NotSupportedException(condition.Operator.ToString());
            }
            return entity.Contains(condition.AttributeName) && Equals(entity[condition.AttributeName], condition.Values[0]);
        }

        private static Entity Columns(Entity entity, ColumnSet columnSet)
        {
            Entity copy = new Entity(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }
    }
}
