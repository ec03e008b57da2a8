namespace MaterialEditor.Models;

/// <summary>
/// Property type conversion between game version property formats.
/// Game BIN files use versioned property type numbering that varies by game:
/// V5 (2K24/2K25/2K26): Bool=0, Float=1, Vec4=2, Vec2=3/Vec3=3, String=4, Hashed=5
/// V1 (2K22/2K23):      Bool=0, Float=1, Vec4=2, Vec3=3, String=4, Hashed=5
/// </summary>
public static class PropertyTypeConversion
{
    /// <summary>
    /// Converts v5 game property type byte (2K24/2K25/2K26 native) to the app's internal MtlPropertyType enum.
    /// </summary>
    public static MtlPropertyType V5ToV3(byte v5Type) => v5Type switch
    {
        (byte)GamePropertyType.Bool => MtlPropertyType.Bool,      // 0 = Bool (all games)
        (byte)GamePropertyType.Float => MtlPropertyType.Float,    // 1 = Float
        (byte)GamePropertyType.Vec4 => MtlPropertyType.Vec4,      // 2 = Vec4
        (byte)GamePropertyType.Vec3 => MtlPropertyType.Vec3,      // 3 = Vec3/Vec2
        (byte)GamePropertyType.String => MtlPropertyType.String,  // 4 = String
        (byte)GamePropertyType.HashString => MtlPropertyType.Hash, // 5 = Hashed
        _ => MtlPropertyType.Float
    };

    /// <summary>
    /// Converts a v1 game property type byte (2K22/2K23) to an app MtlPropertyType enum value.
    /// </summary>
    public static MtlPropertyType V1ToV3(byte v1Type) => v1Type switch
    {
        (byte)GamePropertyType.Bool => MtlPropertyType.Bool,      // 0 = Bool
        (byte)GamePropertyType.Float => MtlPropertyType.Float,    // 1 = Float
        (byte)GamePropertyType.Vec4 => MtlPropertyType.Vec4,      // 2 = Vec4
        (byte)GamePropertyType.Vec3 => MtlPropertyType.Bool,      // 3 = treated as Bool
        (byte)GamePropertyType.String => MtlPropertyType.String,  // 4 = String
        (byte)GamePropertyType.HashString => MtlPropertyType.Hash, // 5 = Hashed
        _ => MtlPropertyType.Float
    };

    /// <summary>
    /// Converts app's internal enum to v5 game byte (Non-Repack SAVE path).
    /// </summary>
    public static byte V3ToV5(MtlPropertyType v3Type) => v3Type switch
    {
        MtlPropertyType.Bool => (byte)GamePropertyType.Bool,          // 0 = Bool
        MtlPropertyType.Int => (byte)GamePropertyType.Bool,           // 0 = Int → Bool
        MtlPropertyType.Float => (byte)GamePropertyType.Float,        // 1 = Float
        MtlPropertyType.Vec2 => (byte)GamePropertyType.Vec3,          // 3 = Vec2 → Vec3
        MtlPropertyType.Vec3 => (byte)GamePropertyType.Vec3,          // 3 = Vec3
        MtlPropertyType.Vec4 => (byte)GamePropertyType.Vec4,          // 2 = Vec4
        MtlPropertyType.String => (byte)GamePropertyType.String,      // 4 = String
        MtlPropertyType.Hash => (byte)GamePropertyType.HashString,    // 5 = Hashed
        _ => (byte)GamePropertyType.Float
    };

    /// <summary>
    /// Converts app's internal enum to v1 game byte (2K22/2K23).
    /// </summary>
    public static byte V3ToV1(MtlPropertyType v3Type) => v3Type switch
    {
        MtlPropertyType.Bool => (byte)GamePropertyType.Bool,          // 0 = Bool
        MtlPropertyType.Int => (byte)GamePropertyType.Bool,           // 0 = Int → Bool (V1 treats int as bool)
        MtlPropertyType.Float => (byte)GamePropertyType.Float,        // 1 = Float
        MtlPropertyType.Vec2 => (byte)GamePropertyType.Vec4,          // 2 = Vec2 → Vec4
        MtlPropertyType.Vec3 => (byte)GamePropertyType.Vec4,          // 2 = Vec3 → Vec4
        MtlPropertyType.Vec4 => (byte)GamePropertyType.Vec4,          // 2 = Vec4
        MtlPropertyType.String => (byte)GamePropertyType.String,      // 4 = String
        MtlPropertyType.Hash => (byte)GamePropertyType.HashString,    // 5 = Hashed
        _ => (byte)GamePropertyType.Float
    };

    /// <summary>Gets value size for a v5 game type byte.</summary>
    public static int GetV5ValueSize(byte v5Type) => v5Type switch
    {
        (byte)GamePropertyType.Bool => 4,
        (byte)GamePropertyType.Float => 4,
        (byte)GamePropertyType.Vec4 => 16,
        (byte)GamePropertyType.Vec3 => 12,
        (byte)GamePropertyType.String => 4,
        (byte)GamePropertyType.HashString => 8,
        _ => 4
    };

    /// <summary>Gets value size for a v1 game type byte.</summary>
    public static int GetV1ValueSize(byte v1Type) => v1Type switch
    {
        (byte)GamePropertyType.Bool => 4,
        (byte)GamePropertyType.Float => 4,
        (byte)GamePropertyType.Vec4 => 16,
        (byte)GamePropertyType.Vec3 => 4,
        (byte)GamePropertyType.String => 4,
        (byte)GamePropertyType.HashString => 8,
        _ => 4
    };
}
