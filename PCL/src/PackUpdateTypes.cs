/*
 * Binds the generic pack-update data types to concrete classes so packages, changes and plans
 * share one file type.
 */
using PCL;

namespace PCL;

internal class PackUpdateFile : PCLCS.PackUpdateFileData { }
internal class PackUpdatePackage : PCLCS.PackUpdatePackageData<PackUpdateFile> { }
internal class PackUpdateChange : PCLCS.PackUpdateChangeData<PackUpdateFile> { }
internal class PackUpdatePlan : PCLCS.PackUpdatePlanData<PackUpdatePackage, PackUpdateChange> { }
