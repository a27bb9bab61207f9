using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Services.Enumerations;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Repository
{
	/// <summary>
	/// Reads repository configurations.
	/// </summary>
	public static class RepositoryUtil
	{
		/// <summary>
		/// The kind of repository the configuration names (its attribute Private_RepositoryType, e.g. "DB");
		/// Unknown when it names none, or none this process knows.
		/// </summary>
		public static RepositoryType GetRepositoryTypeFromConfig(IDataObject configurationData)
		{
			RepositoryType repositoryType;
			string configured = configurationData.GetStringValue(AttributeId.Private_RepositoryType);
			return Enum.TryParse(configured, true, out repositoryType) && Enum.IsDefined(typeof(RepositoryType), repositoryType)
				? repositoryType : RepositoryType.Unknown;
		}
	}
}
