/*
 * Checks that the pixel converter moves 16-bit pixel words down so the stored bits start at bit 0.
 * It also checks that an overlay held in a spare bit of those words is pulled out into packed
 * one-bit overlay data. Image builds an XA image from rows, columns, stored bits, high bit, one
 * overlay item and the pixel words, which Bytes stores as little-endian byte pairs. Convert
 * changes the image and the overlay in place.
 */
using System;
using System.Linq;

using Xunit;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Tests
{
	/// <summary>
	/// DICOM pixel data and overlays to their ZENNETO form.
	/// </summary>
	public class DICOM2ZENNETOPixelConverterTests
	{
		private const uint BitsAllocated = 0x00280100u;
		private const uint BitsStored = 0x00280101u;
		private const uint HighBit = 0x00280102u;
		private const uint PixelData = 0x7FE00010u;
		private const uint Overlays = 0x20011065u;
		private const uint OverlayBitsAllocated = 0x60000100u;
		private const uint OverlayBitPosition = 0x60000102u;
		private const uint OverlayData = 0x60003000u;

		private static DataObject Image(ushort rows, ushort columns, ushort bitsStored, ushort highBit, DataObject overlay, params ushort[] words)
		{
			DataObject image = ConverterTests.Make("XAImage", 0x00280010u, rows, 0x00280011u, columns,
				BitsAllocated, (ushort)16, BitsStored, bitsStored, HighBit, highBit, Overlays, new IDataObject[] { overlay });
			DataItemsFactoryUtil.SetIBulkData(image, PixelData, Bytes(words), null);
			return image;
		}

		private static byte[] Bytes(params ushort[] words)
		{
			// Low byte first, so 0x1001 becomes 0x01, 0x10.
			return words.SelectMany(word => new[] { (byte)word, (byte)(word >> 8) }).ToArray();
		}

		private static void AssertOneBitOverlay(DataObject overlay, byte[] data)
		{
			Assert.Equal(data, overlay.GetValues<byte>(OverlayData));
			Assert.Equal(1, DAIUtil.GetUInt16Value(overlay, OverlayBitsAllocated));
			Assert.Equal(0, DAIUtil.GetUInt16Value(overlay, OverlayBitPosition));
		}

		[Fact]
		public void AnOverlayInBit12BecomesAnOverlayOfItsOwn()
		{
			DataObject overlay = ConverterTests.Make("Overlay", OverlayBitsAllocated, (ushort)16, OverlayBitPosition, (ushort)12);
			// Bit 12 is set in words 1, 3, 6 and 8. Packed least significant bit first, that gives
			// 1 + 4 + 32 + 128 = 0xA5, and the pixels keep only their low 12 bits, so 0x1FFF
			// becomes 0xFFF.
			DataObject image = Image(2, 4, 12, 11, overlay, 0x1001, 0x0002, 0x1FFF, 0x0004, 0x0005, 0x1006, 0x0007, 0x1008);

			// Convert works in place and returns the same object.
			Assert.Same(image, new DICOM2ZENNETOPixelConverter().Convert(image));

			Assert.Equal(Bytes(0x001, 0x002, 0xFFF, 0x004, 0x005, 0x006, 0x007, 0x008), image.GetValues<byte>(PixelData));
			Assert.Equal(new ushort[] { 16, 12, 11 }, new[] { BitsAllocated, BitsStored, HighBit }.Select(tag => DAIUtil.GetUInt16Value(image, tag)));
			AssertOneBitOverlay(overlay, new byte[] { 0xA5 });
			// The overlay takes the image's 2 rows and 4 columns, and 1, 1 under 0x60000050.
			Assert.Equal(new ushort[] { 2, 4 }, new[] { 0x60000010u, 0x60000011u }.Select(tag => DAIUtil.GetUInt16Value(overlay, tag)));
			Assert.Equal(new short[] { 1, 1 }, overlay.GetValues<short>(0x60000050u));
		}

		[Fact]
		public void PixelsInTheHighBitsAreShiftedDown()
		{
			DataObject overlay = ConverterTests.Make("Overlay", OverlayBitsAllocated, (ushort)16, OverlayBitPosition, (ushort)0);
			DataItemsFactoryUtil.SetIBulkData(overlay, OverlayData, Bytes(1, 0, 1), null);
			// High bit 15 with 12 stored bits puts each pixel in bits 4-15, so every word is
			// shifted right by 4: 0x1230 becomes 0x123 and 0x0010 becomes 0x001. The overlay
			// already has its own data as the words 1, 0, 1, which repack to one bit per pixel as
			// 0x05.
			DataObject image = Image(1, 3, 12, 15, overlay, 0x1230, 0xFFF0, 0x0010);

			new DICOM2ZENNETOPixelConverter().Convert(image);

			Assert.Equal(Bytes(0x123, 0xFFF, 0x001), image.GetValues<byte>(PixelData));
			Assert.Equal(11, DAIUtil.GetUInt16Value(image, HighBit));
			AssertOneBitOverlay(overlay, new byte[] { 0x05 });

			// 3 frames of 2 x 2, 10 bits stored at bits 2-11, an overlay in bit 15 (frame 1, pixels 1 and 4): every frame is kept
			overlay = ConverterTests.Make("Overlay", OverlayBitsAllocated, (ushort)16, OverlayBitPosition, (ushort)15);
			// Stored bits 2-11 are shifted right by 2 and bit 15 is masked off, so 0x8004 becomes
			// 1, 0x0FFC becomes 1023 and 0x0800 becomes 512. Bit 15 is set only in pixels 1 and 4,
			// giving 1 + 8 = 0x09, and the high bit drops from 11 to 9.
			image = Image(2, 2, 10, 11, overlay, 0x8004, 0x0008, 0x000C, 0x8010, 0x0014, 0x0018, 0x001C, 0x0020, 0x0FFC, 0x0000, 0x0800, 0x0024);
			DataItemsFactoryUtil.SetIString(image, 0x00280008u, "3");

			new DICOM2ZENNETOPixelConverter().Convert(image);

			Assert.Equal(Bytes(1, 2, 3, 4, 5, 6, 7, 8, 1023, 0, 512, 9), image.GetValues<byte>(PixelData));
			Assert.Equal(new ushort[] { 16, 10, 9 }, new[] { BitsAllocated, BitsStored, HighBit }.Select(tag => DAIUtil.GetUInt16Value(image, tag)));
			AssertOneBitOverlay(overlay, new byte[] { 0x09 });
		}

		[Fact]
		public void PixelDataIsNeededOnlyWhenThereIsWorkToDo()
		{
			// The stored bits already start at 0 and there is no overlay, so nothing needs to
			// change and no pixel data is read.
			DataObject aligned = ConverterTests.Make("XAImage", BitsAllocated, (ushort)8, BitsStored, (ushort)8, HighBit, (ushort)7);
			Assert.Same(aligned, new DICOM2ZENNETOPixelConverter().Convert(aligned));

			DataObject overlay = ConverterTests.Make("Overlay", OverlayBitsAllocated, (ushort)16, OverlayBitPosition, (ushort)12);
			DataObject image = Image(1, 1, 12, 11, overlay, 0x1000);
			// There is an overlay in bit 12 to extract but no pixel data to take it from, so
			// Convert throws.
			image.RemoveTag(PixelData);
			Assert.Throws<SystemException>(() => new DICOM2ZENNETOPixelConverter().Convert(image));
		}
	}
}
