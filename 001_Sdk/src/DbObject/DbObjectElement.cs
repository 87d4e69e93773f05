/*
 * Immutable name/value pair that DbObject stores in order; Deconstruct lets the writer unpack the
 * name and value in a foreach.
 */
namespace Sdk.DbObject;

public readonly record struct DbObjectElement
{
    public DbObjectElement(string FieldName, object Value)
    {
        this.FieldName = FieldName;
        this.Value = Value;
    }

    public string FieldName { get; init; }
    public object Value { get; init; }

    public void Deconstruct(out string FieldName, out object Value)
    {
        FieldName = this.FieldName;
        Value = this.Value;
    }
}
