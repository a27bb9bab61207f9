namespace Zentevik.EvvaVex.Private.Base
{
	/// <summary>
	/// The tags of the attributes the product reads by name: DICOM attributes and private ones (of parameters,
	/// the configuration and bookkeeping).
	/// </summary>
	public static class AttributeId
	{
		/// <summary>the content labels of preferred presentation states, the most preferred first</summary>
		public const uint Private_Preferred_PS_Text = 0x30011491u;
		/// <summary>"TRUE" when the presentation states are kept in the order they were given (most recently changed)</summary>
		public const uint Private_Transfer_PSMostRecentlyModified = 0x30011492u;
		/// <summary>the system attribute that configures the preferred presentation state plug-in</summary>
		public const uint Private_Preferred_PS_Plugin = 0x30011493u;
		/// <summary>the class name of the preferred presentation state plug-in</summary>
		public const uint Private_Preferred_PS_PlugInName = 0x30011494u;
		/// <summary>the kind of repository a repository configuration names (RepositoryType, e.g. "DB")</summary>
		public const uint Private_RepositoryType = 0x30011495u;
		/// <summary>the ROID of the series a presentation state belongs to</summary>
		public const uint Private_ReferencedAttribute = 0x10011003u;
		public const uint Private_ReferencedSeriesSequence = 0x00081115u;
		public const uint Private_ContentLabel = 0x00700080u;
	}
}
