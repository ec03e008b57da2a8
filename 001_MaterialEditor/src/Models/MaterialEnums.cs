namespace MaterialEditor.Models;

/// <summary>
/// The editor's own property type. The numeric values are the codes that the type converters and the
/// property editor's type list show.
/// </summary>
public enum MtlPropertyType : byte
{
    Bool = 0,
    Int = 1,
    Float = 2,
    Vec2 = 3,
    Vec3 = 4,
    Vec4 = 5,
    String = 6,
    Hash = 7,
}

/// <summary>
/// The game a material file is written for, oldest first: later targets compare greater.
/// </summary>
public enum GameTarget
{
    WWE_2K21,
    WWE_2K22_Beta,
    WWE_2K22,
    WWE_2K23,
    WWE_2K24,
    WWE_2K25,
    WWE_2K26,
}

/// <summary>
/// The property type byte as the game's MTL! blocks store it.
/// </summary>
public enum GamePropertyType : byte
{
    Bool = 0,
    Float = 1,
    Vec4 = 2,
    Vec3 = 3,
    String = 4,
    HashString = 5,
}
