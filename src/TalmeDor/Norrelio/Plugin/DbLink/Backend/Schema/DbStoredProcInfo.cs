namespace Norrelio.Plugin.DbLink.Backend.Schema
{
    /// <summary>
    /// Schema catalog entry cho 1 stored procedure trong DB đích.
    /// </summary>
    public sealed class DbStoredProcInfo
    {
        public string Schema { get; set; } = "";
        public string Name   { get; set; } = "";
        public List<DbStoredProcParameterInfo> Parameters { get; set; } = new();

        public string FullName
        {
            // A blank or whitespace schema drops the prefix, so the name stands alone without a
            // leading dot.
            get => string.IsNullOrWhiteSpace(Schema) ? Name : Schema + "." + Name;
        }

        public string CatalogItemId
        {
            // Lowercased with dots replaced, e.g. "Sales.GetOrders" becomes
            // "dblink:sp:sales_getorders". ToLower uses the current culture, and "a.b_c" and
            // "a_b.c" yield the same id.
            get => "dblink:sp:" + FullName.ToLower().Replace('.', '_');
        }
    }

    /// <summary>
    /// Schema catalog entry cho 1 tham số của stored procedure.
    /// </summary>
    public sealed class DbStoredProcParameterInfo
    {
        public string Name        { get; set; } = "";
        public string DataType    { get; set; } = "varchar";
        public string Direction   { get; set; } = "IN"; // IN, OUT, INOUT
        public int    OrdinalPosition { get; set; }

        /// <summary>
        /// Direction is free text; only IN, OUT and INOUT are expected.
        /// </summary>
        public string ToDisplayString() => $"{Name} ({DataType}, {Direction})";
    }
}
