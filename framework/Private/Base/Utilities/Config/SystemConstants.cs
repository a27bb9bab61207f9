using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
	public static class SystemConstants
	{
		/// <summary>transfer control: the object is part of the stream</summary>
		public const int PART_OF_STREAM = 0;

		/// <summary>transfer control: the topmost object; nothing further is pulled before it is stored</summary>
		public const int TOPMOST_OBJECT = 1;

		/// <summary>transfer control: the stream has ended</summary>
		public const int END_OF_STREAM = 2;

		public static readonly string eol = Environment.NewLine;
	}
}
