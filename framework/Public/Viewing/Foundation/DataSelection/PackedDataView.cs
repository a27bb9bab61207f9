using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.DataSelection
{
	/// <summary>
	/// The view of a packed data selection. Without a query it shows the selected images and frames; with one, the
	/// objects of the query's type meeting its condition in the trees (patient, study, series, image, frame) the
	/// selected objects belong to, so that a selected presentation state shows the images asked for.
	/// </summary>
	public class PackedDataView : IDataView, IDataViewQuery, IDataQueryItemsFactory, IGetDataQueryExpressionFactory, IDataQueryExpressionFactory
	{
		private const string PresentationStateType = "PresentationState";

		private readonly IDataObject[] sourceData;
		private IDataQuery query;

		public PackedDataView(IDataObject[] theSourceData)
		{
			sourceData = theSourceData;
		}

		public IDataObject[] Objects
		{
			get
			{
				if (query == null)
					return sourceData.Where(selected => !selected.IsKindOfType(PresentationStateType)).ToArray();
				DataViewQueryExpression condition = (DataViewQueryExpression)query.Expression;
				return sourceData.Select(Root).Distinct().SelectMany(Tree)
					.Where(candidate => candidate.IsKindOfType(query.ObjectType) && condition.Matches(candidate)).ToArray();
			}
		}

		public IDataObject PresentationState
		{
			get { return sourceData.FirstOrDefault(selected => selected.IsKindOfType(PresentationStateType)); }
		}

		public void SetDataQuery(IDataQuery theQuery)
		{
			query = theQuery;
		}

		/// <summary>a new query of the broker ("IDataQuery")</summary>
		public IDataQuery CreateDataQuery()
		{
			return (IDataQuery)Broker.CreateInstance("IDataQuery", "DEFAULT");
		}

		public IDataQueryExpressionFactory DataQueryExpressionFactory
		{
			get { return this; }
		}

		public IDataQueryExpression AlwaysTrue()
		{
			return new DataViewQueryExpression(candidate => true);
		}

		/// <summary>
		/// The condition that the object's values under the tag (or, when it has none, those of the nearest object
		/// above it that has some) are the values given.
		/// </summary>
		public IDataQueryExpression Equals(uint tag, IDataAttributeValue value)
		{
			return new DataViewQueryExpression(candidate =>
			{
				IDataObject holder = candidate;
				while (holder != null && !holder.HasAttribute(tag))
					holder = (holder as IHierarchicalDataObject)?.Parent;
				return holder != null && StructuralComparisons.StructuralEqualityComparer.Equals(
					((AttributeValue)holder.GetAttributeValue(tag)).Elements, ((AttributeValue)value).Elements);
			});
		}

		public IDataQueryExpression And(IDataQueryExpression first, IDataQueryExpression second)
		{
			return new DataViewQueryExpression(candidate =>
				((DataViewQueryExpression)first).Matches(candidate) && ((DataViewQueryExpression)second).Matches(candidate));
		}

		private static IDataObject Root(IDataObject dataObject)
		{
			IHierarchicalDataObject above = (dataObject as IHierarchicalDataObject)?.Parent;
			return above == null ? dataObject : Root(above);
		}

		private static IEnumerable<IDataObject> Tree(IDataObject root)
		{
			IHierarchicalDataObject hierarchical = root as IHierarchicalDataObject;
			IEnumerable<IDataObject> below = hierarchical == null ? Enumerable.Empty<IDataObject>() : hierarchical.Children.Cast<IDataObject>().SelectMany(Tree);
			return new[] { root }.Concat(below);
		}
	}
}
