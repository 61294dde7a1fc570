/*
 * Holds one column's catalog metadata and renders it as a one-line summary.
 */
namespace Norrelio.Plugin.DbLink.Backend.Schema
{
    /// <summary>
    /// Schema catalog entry cho 1 cột của bảng.
    /// </summary>
    public sealed class DbColumnInfo
    {
        public string  Name          { get; set; } = "";
        public string  DataType      { get; set; } = "varchar"; // generic type: varchar, int, decimal, datetime, bit...
        public bool    IsNullable    { get; set; }
        public bool    IsPrimaryKey  { get; set; }
        public int?    MaxLength     { get; set; }
        public int     OrdinalPosition { get; set; }

        public string ToDisplayString()
        {
            // MaxLength appears only when positive: "varchar" with 50 gives "varchar(50)", while
            // null or 0 leaves "varchar".
            var typeOrLen = MaxLength is > 0 ? $"{DataType}({MaxLength})" : DataType;
            var flags     = IsPrimaryKey ? ", PK" : "";
            // A primary key shows only ", PK", e.g. "Id (int, PK)"; other non-nullable columns get
            // ", NOT NULL".
            if (!IsNullable && !IsPrimaryKey) flags += ", NOT NULL";
            return $"{Name} ({typeOrLen}{flags})";
        }
    }
}
