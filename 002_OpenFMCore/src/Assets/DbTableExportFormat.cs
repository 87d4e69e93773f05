/*
 * Plain enum of table export formats, numbered from zero in declaration order.
 */
namespace OpenFM.Core.Assets;

/// <summary>File format a database table is exported to.</summary>
public enum DbTableExportFormat
{
    Txt,
    Tsv,
    Xlsx,
}
