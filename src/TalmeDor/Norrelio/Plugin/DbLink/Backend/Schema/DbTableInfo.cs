namespace Norrelio.Plugin.DbLink.Backend.Schema
{
    /// <summary>
    /// Schema catalog entry cho 1 bảng/view trong DB đích — gộp columns + foreign keys.
    /// </summary>
    public sealed class DbTableInfo
    {
        public string                       Schema      { get; set; } = "";
        public string                       Name        { get; set; } = "";
        public long                         RowCount    { get; set; }
        public List<DbColumnInfo>           Columns     { get; set; } = new();
        public List<DbForeignKeyInfo>       ForeignKeys { get; set; } = new();

        /// <summary>Tên đầy đủ — "schema.bảng".</summary>
        public string FullName => string.IsNullOrWhiteSpace(Schema) ? Name : Schema + "." + Name;

        /// <summary>ID ổn định — lowercase, dấu chấm được thay bằng dấu gạch dưới.</summary>
        public string CatalogItemId => "dblink:table:" + FullName.ToLower().Replace('.', '_');
    }
}
