// Stand-in for the maker's shared-definitions library (CMCCommon), which no package registry
// serves. It holds only the member that Logger.Common calls.
namespace CMCCommon {
	/// <summary>
	/// Shared definitions of the components' common settings.
	/// </summary>
	public static class CMCCommonDefs {
		/// <summary>
		/// The key under HKLM below which shared components keep their settings.
		/// </summary>
		public static string GetSharedComponentsRegistryRoot() {
			return @"SOFTWARE\CMC\SharedComponents";
		}
	}
}
