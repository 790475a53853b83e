/*
 * Plain field-layout structs that mirror Core Graphics and Core Text types for native interop;
 * nint and nuint give the pointer-sized fields.
 */
namespace ThaiGameTranslator.Mac.Services.Document;

internal struct CGPathElement
{
    public int Type;
    public nint Points;
}

internal struct CGPoint
{
    public double X;
    public double Y;
}

internal struct CTParagraphStyleSetting
{
    public uint Spec;
    public nuint ValueSize;
    public nint Value;
}
