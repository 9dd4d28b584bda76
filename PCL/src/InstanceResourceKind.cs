namespace PCL;

/// <summary>The resource folders of an instance; the PCLCS rules take the numbers by cast, so keep the order.</summary>
internal enum InstanceResourceKind { Mod, World, ResourcePack, ShaderPack, Schematic, Screenshot }
