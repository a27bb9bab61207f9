// Stands in for a DICOM source outside the process (a DICOM peer sending objects, a media reader): it streams the
// data objects it is given, each followed by the objects below it (depth first), numbered from 1 in the order sent.
// Each object goes with the number of its parent (0 for a topmost one) and transfer control 1 when it is the last
// object below its parent, else 0; after the last one the stream gives null, parent -1 and transfer control 2.
using System;
using System.Collections;
using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Stubs.Repository
{
	/// <summary>
	/// A DICOM source stream of the objects it is given.
	/// </summary>
	public class DicomSourceStream : IDataSourceConnection
	{
		private readonly IEnumerator<Tuple<IDataObject, int, int>> stream;
		private int sent;

		/// <summary>streams the topmost objects in order, each with the objects below it</summary>
		public DicomSourceStream(params IDataObject[] topmostObjects)
		{
			stream = Stream(topmostObjects, 0).GetEnumerator();
		}

		public IDataObject PullObject(ref int parentSequenceNumber, ref int transferControl)
		{
			if (!stream.MoveNext())
			{
				parentSequenceNumber = -1;
				transferControl = 2;
				return null;
			}
			parentSequenceNumber = stream.Current.Item2;
			transferControl = stream.Current.Item3;
			return stream.Current.Item1;
		}

		/// <summary>the objects and those below them, each with its parent's number and its transfer control</summary>
		private IEnumerable<Tuple<IDataObject, int, int>> Stream(IList objects, int parentNumber)
		{
			for (int i = 0; i < objects.Count; i++)
			{
				IDataObject dataObject = (IDataObject)objects[i];
				int number = ++sent;
				yield return Tuple.Create(dataObject, parentNumber, i == objects.Count - 1 ? 1 : 0);
				IHierarchicalDataObject hierarchicalObject = dataObject as IHierarchicalDataObject;
				if (hierarchicalObject != null)
				{
					foreach (Tuple<IDataObject, int, int> below in Stream(hierarchicalObject.Children, number))
						yield return below;
				}
			}
		}
	}
}
