/*
 * Packs a reflected member's kind, type category, type code and modifier flags into one 16-bit
 * value and unpacks each part with shifts and masks. The constructor and the getters share one bit
 * layout, so changing a shift or mask changes what every stored value means. Values convert
 * implicitly to and from ushort, and equality compares the whole packed value.
 */
namespace Sdk.Reflection;

public readonly struct MemberInfoFlags(ushort value) : IEquatable<MemberInfoFlags>
{
    private readonly ushort _value = value;

    /// <summary>
    /// Bit 0 holds the member type, bits 1 to 4 the category, bits 5 to 9 the type code and bits 10
    /// to 15 the modifiers, so modifier flags up to 1 &lt;&lt; 5 land on bit 15 at most.
    /// </summary>
    private const int
        MemberTypeMask    = 0b1,
        TypeCategoryShift = 1,
        TypeCategoryMask  = 0b1111,
        TypeCodeShift     = TypeCategoryShift + 4,
        TypeCodeMask      = 0b1_1111,
        ModifierFlagsShift = TypeCodeShift + 5; // Rest of the bits

    /// <summary>
    /// Each part is masked before shifting, so an out-of-range code cannot spill into its
    /// neighbours. Example: Int32 (15), Primitive (3), no modifiers, TypeInfo (1) gives 15 &lt;&lt;
    /// 5 = 480, plus 3 &lt;&lt; 1 = 6, plus 1, which is 487.
    /// </summary>
    public MemberInfoFlags(TypeCode typeCode, TypeCategory typeCategory = TypeCategory.None,
        ModifierFlags modifiers = ModifierFlags.None, MemberType memberType = MemberType.TypeInfo) : this(
        (ushort)((ushort)modifiers << ModifierFlagsShift | ((ushort)typeCode & TypeCodeMask) << TypeCodeShift
                                                         | ((ushort)typeCategory & TypeCategoryMask) <<
                                                         TypeCategoryShift | ((ushort)memberType & MemberTypeMask)
        )
    )
    {
    }

    public MemberType GetMemberType() => (MemberType)(_value & MemberTypeMask);
    public TypeCategory GetTypeCategory() => (TypeCategory)(_value >> TypeCategoryShift & TypeCategoryMask);
    public TypeCode GetTypeCode() => (TypeCode)(_value >> TypeCodeShift & TypeCodeMask);
    /// <summary>
    /// No mask is needed because shifting right by ten leaves only the top six bits; for 487 this
    /// yields None.
    /// </summary>
    public ModifierFlags GetModifiers() => (ModifierFlags)(_value >> ModifierFlagsShift);

    public static implicit operator ushort(MemberInfoFlags flags) => flags._value;
    /// <summary>
    /// No check is made, so any 16-bit value is accepted and simply decodes field by field.
    /// </summary>
    public static implicit operator MemberInfoFlags(ushort value) => new(value);

    /// <summary>
    /// Two flags that differ only in their modifiers are unequal.
    /// </summary>
    public bool Equals(MemberInfoFlags other) => _value == other._value;

    public override bool Equals(object obj) => obj is MemberInfoFlags other && Equals(other);

    public override int GetHashCode() => _value.GetHashCode();

    public static bool operator ==(MemberInfoFlags left, MemberInfoFlags right) => left.Equals(right);

    public static bool operator !=(MemberInfoFlags left, MemberInfoFlags right) => !left.Equals(right);

    public override string ToString() =>
        $"{nameof(MemberInfoFlags)}({GetMemberType()}, {GetTypeCategory()}, {GetTypeCode()}, {GetModifiers()})";

    public enum MemberType : ushort
    {
        Field = 0,
        TypeInfo = 1,
        /// <summary>
        /// NativeType has the same value as TypeInfo, so the two cannot be told apart after
        /// decoding.
        /// </summary>
        NativeType = TypeInfo
    }

    [Flags]
    public enum ModifierFlags : ushort
    {
        /// <summary>
        /// Bit 0 is unassigned, and Exposed and FlagsEnum reuse the AlwaysPersist bit, so their
        /// meaning depends on whether the member is a field or an enum.
        /// </summary>
        None         = 0,
        Metadata     = 1 << 1,
        Homogeneous  = 1 << 2,
        
        /// <summary>
        /// The field cannot be optimized out and must be persisted with the instance.
        /// </summary>
        AlwaysPersist = 1 << 3, 
        
        /// <summary>
        /// The field is exposed to external systems, for example scripting.
        /// Non-exposed struct fields are ignored when instances are marshalled.
        /// </summary>
        Exposed = AlwaysPersist,
        
        /// <summary>
        /// Enum can have multiple flags set.
        /// </summary>
        FlagsEnum = AlwaysPersist,
        LayoutImmutable = 1 << 4,
        Blittable       = 1 << 5
    }
    
    public enum TypeCategory : ushort
    {
        /// <summary>
        /// Only four bits are stored, so category values above 15 would be cut off.
        /// </summary>
        None		= 0,
        Class		= 1,
        Struct		= 2,
        Primitive	= 3,
        Array		= 4,
        Enum        = 5,
        Function    = 6,
        Interface   = 7,
        Delegate    = 8,
    }

    public enum TypeCode : ushort
    {
        Void = 0,
        DbObject = 1,
        Struct = 2,
        Class = 3,
        Array = 4,
        FixedArray = 5,
        String = 6,
        CString = 7,
        Enum = 8,
        FileRef = 9,
        Boolean = 10,
        Int8 = 11,
        UInt8 = 12,
        Int16 = 13,
        UInt16 = 14,
        Int32 = 15,
        UInt32 = 16,
        Int64 = 17,
        UInt64 = 18,
        Float32 = 19,
        Float64 = 20,
        Guid = 21,
        Sha1 = 22,
        ResourceRef = 23,
        Function = 24,
        TypeRef = 25,
        BoxedValueRef = 26,
        Interface = 27,
        Delegate = 28,
        /// <summary>
        /// Five bits are stored, so 31 is the largest code that survives packing.
        /// </summary>
        Unknown = 31
    }
}
