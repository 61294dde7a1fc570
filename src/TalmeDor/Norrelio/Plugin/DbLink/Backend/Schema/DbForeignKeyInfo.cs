namespace Norrelio.Plugin.DbLink.Backend.Schema
{
    /// <summary>
    /// Schema catalog entry cho 1 FK trỏ từ cột hiện tại sang cột của bảng khác.
    /// </summary>
    public sealed class DbForeignKeyInfo
    {
        public string ColumnName       { get; set; } = "";  // cột ở bảng hiện tại
        public string ReferencedTable  { get; set; } = "";  // bảng/view đích
        public string ReferencedColumn { get; set; } = "";

        /// <summary>
        /// Renders as "CustomerId → dbo.Customers.Id"; the target table text is shown as stored,
        /// with or without schema.
        /// </summary>
        public string ToDisplayString() => $"{ColumnName} → {ReferencedTable}.{ReferencedColumn}";
    }
}
