// Stands in for the repository server (PACS, database) and the client connected to it: it holds a tree of data
// objects (patient, study, examination, series, image, frame) in memory, gives each a ROID and evaluates queries
// on what it holds; its configuration says what kind of repository it is (e.g. a database, "DB").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Configuration;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Stubs.Repository
{
	/// <summary>
	/// An in-memory repository and its client. Queries come from the broker ("IDataQuery").
	/// </summary>
	public class InMemoryRepository : IDataRepositoryConnection, IRepositoryClient, IGetDataQueryExpressionFactory,
		IDataQueryExpressionFactory, IDataQueryEvaluate, IConfiguration
	{
		private int lastRoid;
		private readonly ArrayList topObjects = new ArrayList();
		private readonly string repositoryId = Guid.NewGuid().ToString();

		/// <summary>
		/// The repository's configuration; its attribute Private_RepositoryType names the kind of repository ("DB").
		/// None at first.
		/// </summary>
		public IDataObject ConfigurationData { get; set; }

		/// <summary>
		/// Stores a copy of the content below the parent (at the top when null) and gives it a new ROID. Below an
		/// image the copy is held back until the image is loaded.
		/// </summary>
		public StoredObject Store(StoredObject parent, IDataObject content)
		{
			StoredObject stored = new StoredObject();
			stored.InitFrom(content);
			stored.ROID = "ROID-" + (++lastRoid).ToString(CultureInfo.InvariantCulture);
			if (parent != null && parent.IsKindOfType("Image"))
				parent.HoldBack(stored);
			else if (parent != null)
				parent.AddChild(stored);
			else
				topObjects.Add(stored);
			return stored;
		}

		/// <summary>
		/// Every object the repository holds, each above the objects below it.
		/// </summary>
		public IEnumerable<StoredObject> StoredObjects
		{
			get { return topObjects.Cast<StoredObject>().SelectMany(Below); }
		}

		private static IEnumerable<StoredObject> Below(StoredObject stored)
		{
			return new[] { stored }.Concat(stored.StoredChildren.SelectMany(Below));
		}

		/// <summary>
		/// The objects of this repository can all be changed, so no one asks for changeable copies.
		/// </summary>
		public IRepositoryCache RepositoryCache
		{
			get { throw new NotSupportedException("the in-memory repository hands out changeable objects only"); }
		}

		public IDataRepositoryConnection RepositoryConnection
		{
			get { return this; }
		}

		public string RepositoryID
		{
			get { return repositoryId; }
		}

		public IDataQueryExpressionFactory DataQueryExpressionFactory
		{
			get { return this; }
		}

		public IDataQueryExpression AlwaysTrue()
		{
			return new DataQueryExpression(dataObject => true);
		}

		public IDataQueryExpression Equals(uint tag, IDataAttributeValue value)
		{
			return new DataQueryExpression(dataObject => dataObject.HasAttribute(tag) && StructuralComparisons.StructuralEqualityComparer.Equals(
				((AttributeValue)dataObject.GetAttributeValue(tag)).Elements, ((AttributeValue)value).Elements));
		}

		public IDataQueryExpression And(IDataQueryExpression first, IDataQueryExpression second)
		{
			return new DataQueryExpression(dataObject => ((DataQueryExpression)first).Matches(dataObject) && ((DataQueryExpression)second).Matches(dataObject));
		}

		public IList EvaluateRestrictedDomain(IDataQuery query, IList domainObjects)
		{
			IList found = new ArrayList();
			foreach (StoredObject domainObject in domainObjects)
				Collect(domainObject, query, found);
			return found;
		}

		private static void Collect(StoredObject parent, IDataQuery query, IList found)
		{
			foreach (StoredObject child in parent.StoredChildren)
			{
				if (child.IsKindOfType(query.ObjectType) && ((DataQueryExpression)query.Expression).Matches(child))
					found.Add(child);
				Collect(child, query, found);
			}
		}
	}
}
