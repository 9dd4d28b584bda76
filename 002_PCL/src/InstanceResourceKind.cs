namespace PCL;

/// <summary>
/// The resource folders of an instance. The numbers cross to the PCLCS rules by cast, so keep the order.
/// </summary>
internal enum InstanceResourceKind { Mod, World, ResourcePack, ShaderPack, Schematic, Screenshot }
