// Stands in for the objects a repository server (PACS, database) hands out: data objects with a ROID whose
// frames the server sends only when the object is loaded.
using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Stubs.Repository
{
	/// <summary>
	/// An object of the in-memory repository. Its children below an image (frames) are held back until Load().
	/// </summary>
	public class StoredObject : DataObject
	{
		private readonly List<StoredObject> heldBack = new List<StoredObject>();

		/// <summary>the children as the repository holds them, loaded or not</summary>
		internal IEnumerable<StoredObject> StoredChildren
		{
			get { return Children.OfType<StoredObject>().Concat(heldBack); }
		}

		/// <summary>stores the child under this object; it becomes one of the Children once this object is loaded</summary>
		internal void HoldBack(StoredObject child)
		{
			child.Parent = this;
			heldBack.Add(child);
		}

		/// <summary>
		/// Fetches the children held back.
		/// </summary>
		public override void Load()
		{
			foreach (StoredObject child in heldBack)
				AddChild(child);
			heldBack.Clear();
		}
	}
}
