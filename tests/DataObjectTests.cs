/*
 * Pins down the DataObject behaviour the converter tests rely on. A sequence item is the object
 * itself rather than a copy, and removing an absent tag is harmless while reading one throws.
 * AttributeTags can be looped over while tags are removed.
 */
using Xunit;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// The data-object rules the converters rest on.
	/// </summary>
	public class DataObjectTests
	{
		[Fact]
		public void SequenceItemsAreLiveAndAbsentTagsAreHandled()
		{
			DataObject item = new DataObject();
			DataObject parent = new DataObject();
			parent.SetDataObject(0x00081140u, 20, 17, new IDataObject[] { item });

			// A value set on the item read back from the sequence is visible through the original
			// item reference.
			DataItemsFactoryUtil.SetIString(parent.GetDataObject(0x00081140u)[0], 0x00081155u, "1.2.3");
			Assert.Equal(new[] { "1.2.3" }, item.GetString(0x00081155u));

			// Removing a tag that was never set leaves the single attribute in place and does not
			// throw.
			parent.RemoveTag(0x00100010u);
			Assert.Equal(1, parent.NumberOfAttributes);
			Assert.Throws<NotPresentException>(() => parent.GetString(0x00100010u));
		}

		[Fact]
		public void AttributeTagsIsACopySafeToRemoveFrom()
		{
			DataObject dataObject = new DataObject();
			DataItemsFactoryUtil.SetIString(dataObject, 0x00100010u, "Doe^John");
			DataItemsFactoryUtil.SetIString(dataObject, 0x00100020u, "42");
			DataItemsFactoryUtil.SetIString(dataObject, 0x00080060u, "MR");

			// Removing inside this loop works because AttributeTags returns a separate array, so
			// all three tags go.
			foreach (uint tag in dataObject.AttributeTags)
				dataObject.RemoveTag(tag);

			Assert.Equal(0, dataObject.NumberOfAttributes);
		}
	}
}
