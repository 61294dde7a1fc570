/*
 * Edits a database-link source by splitting its stored connection string into host, port,
 * database, credential and extra-parameter fields, then rebuilding the string from those fields on
 * save. The constructor either loads an existing SourceDto through DbLinkOptions.From and
 * ParseConnectionString, or sets the provider labels for a new source. Changing DbProvider
 * refreshes the form labels and placeholders. Save rebuilds the connection string, rejects an
 * empty one and sends an UpsertSource request over IPC. It raises Saved on an Ok reply and shows
 * an alert otherwise, while Cancel only raises Cancelled.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Data.Common;
using Norrelio.Services;
using Norrelio.Services.Ipc;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;

namespace Norrelio.ViewModels
{
    public partial class DbLinkSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
    {
        private readonly IIpcClient _ipcClient;
        /// <summary>
        /// Null when creating a new source; when set, its Id is reused on save so the upsert
        /// targets the same source instead of a fresh Guid.
        /// </summary>
        private readonly SourceDto? _originalSource;

        [ObservableProperty] private string _name = "New DB Link";
        [ObservableProperty] private bool _enabled = true;
        [ObservableProperty] private string _notes = string.Empty;
        [ObservableProperty] private bool _isSaving;

        /// <summary>
        /// Written into the saved DTO as its SourceType.
        /// </summary>
        public string SourceType => "norrelio.plugin.dblink";

        private string _dbProvider = "PostgreSQL";
        /// <summary>
        /// Hand-written instead of generated so UpdateLabels runs after a change; SetProperty
        /// returns false and skips the refresh when the new value equals the current one.
        /// </summary>
        public string DbProvider
        {
            get => _dbProvider;
            set
            {
                if (SetProperty(ref _dbProvider, value))
                {
                    UpdateLabels();
                }
            }
        }
        /// <summary>
        /// Derived value: loaded from stored options, then overwritten by BuildConnectionString on
        /// every save, so the split fields below are what the user actually edits.
        /// </summary>
        [ObservableProperty] private string _connectionString = "";
        [ObservableProperty] private string _host = "";
        [ObservableProperty] private string _port = "";
        [ObservableProperty] private string _database = "";
        [ObservableProperty] private string _username = "";
        [ObservableProperty] private string _password = "";
        /// <summary>
        /// Holds every key/value pair left in the parsed string after the recognised host, port,
        /// database, user and password keys are removed.
        /// </summary>
        [ObservableProperty] private string _additionalParams = "";

        [ObservableProperty] private string _hostLabel = "Host";
        [ObservableProperty] private string _databaseLabel = "Database";
        [ObservableProperty] private string _hostPlaceholder = "localhost";
        [ObservableProperty] private string _portPlaceholder = "e.g. 5432";
        [ObservableProperty] private string _databasePlaceholder = "mydb";
        [ObservableProperty] private string _userPlaceholder = "myuser";
        [ObservableProperty] private string _additionalParamsPlaceholder = "e.g. TrustServerCertificate=True;";

        [ObservableProperty] private string _schemaFilter = "";
        /// <summary>
        /// These four integers are saved as their ToString text in the settings dictionary.
        /// </summary>
        [ObservableProperty] private int _pollIntervalSeconds = 60;
        [ObservableProperty] private int _maxRowsPerQuery = 1000;
        [ObservableProperty] private int _commandTimeoutSeconds = 30;
        [ObservableProperty] private int _connectionPoolSize = 10;

        /// <summary>
        /// These strings must match the exact comparisons in UpdateLabels and
        /// BuildConnectionString; any other value falls through to the PostgreSQL branch.
        /// </summary>
        public IEnumerable<string> AvailableProviders => new[] { "PostgreSQL", "MySQL", "MSSQL", "Oracle" };

        public event System.Action? Saved;
        public event System.Action? Cancelled;

        public DbLinkSourceEditorViewModel(IIpcClient ipc, SourceDto? source)
        {
            _ipcClient = ipc;
            _originalSource = source;

            if (source is not null)
            {
                Name = source.Name;
                Enabled = source.Enabled;
                Notes = source.Notes ?? string.Empty;
                
                // Reads the provider, connection string and tuning values for the source; the
                // split fields are filled from the connection string afterwards.
                var options = Norrelio.Plugin.DbLink.Backend.DbLinkOptions.From(source);
                DbProvider = options.DbProvider;
                ConnectionString = options.ConnectionString;
                SchemaFilter = options.SchemaFilter;
                PollIntervalSeconds = options.PollIntervalSeconds;
                MaxRowsPerQuery = options.MaxRowsPerQuery;
                CommandTimeoutSeconds = options.CommandTimeoutSeconds;
                ConnectionPoolSize = options.ConnectionPoolSize;

                // Runs after DbProvider is assigned because the MSSQL and Oracle host splitting
                // depends on the provider.
                ParseConnectionString(ConnectionString, DbProvider);
            }
            else
            {
                // The default provider is already PostgreSQL, so the setter would not fire for a
                // new source; labels are set here explicitly, replacing the generic defaults such
                // as "Host".
                UpdateLabels();
            }
        }

        /// <summary>
        /// Exact string comparisons pick the branch; an unknown provider gets the PostgreSQL texts.
        /// </summary>
        private void UpdateLabels()
        {
            if (DbProvider == "Oracle")
            {
                HostLabel = "Data Source (TNS Alias or EZ Connect)";
                DatabaseLabel = "Service Name / SID (Optional)";
                HostPlaceholder = "e.g. 192.168.1.100 or MY_TNS";
                PortPlaceholder = "e.g. 1521";
                DatabasePlaceholder = "e.g. ORCL";
                UserPlaceholder = "e.g. SYSTEM";
                AdditionalParamsPlaceholder = "e.g. Max Pool Size=100;";
            }
            else if (DbProvider == "MSSQL")
            {
                HostLabel = "Server / Instance";
                DatabaseLabel = "Database";
                HostPlaceholder = "e.g. localhost\\SQLEXPRESS";
                PortPlaceholder = "e.g. 1433";
                DatabasePlaceholder = "e.g. master";
                UserPlaceholder = "e.g. sa";
                AdditionalParamsPlaceholder = "e.g. TrustServerCertificate=True;";
            }
            else if (DbProvider == "MySQL")
            {
                HostLabel = "Host / Server";
                DatabaseLabel = "Database";
                HostPlaceholder = "e.g. localhost";
                PortPlaceholder = "e.g. 3306";
                DatabasePlaceholder = "e.g. mydb";
                UserPlaceholder = "e.g. root";
                AdditionalParamsPlaceholder = "e.g. SslMode=none;";
            }
            else // PostgreSQL
            {
                HostLabel = "Host / Server";
                DatabaseLabel = "Database";
                HostPlaceholder = "e.g. localhost";
                PortPlaceholder = "e.g. 5432";
                DatabasePlaceholder = "e.g. postgres";
                UserPlaceholder = "e.g. postgres";
                AdditionalParamsPlaceholder = "e.g. SearchPath=myschema;";
            }
        }

        private void ParseConnectionString(string connStr, string provider)
        {
            // Empty or whitespace input leaves all split fields, including AdditionalParams, at
            // their current values.
            if (string.IsNullOrWhiteSpace(connStr)) return;

            try
            {
                // The generic builder parses key=value pairs with case-insensitive keys; a
                // malformed string throws here and is swallowed by the catch below.
                var builder = new DbConnectionStringBuilder { ConnectionString = connStr };
                
                // Extract standard options
                if (builder.TryGetValue("Host", out object? h) || builder.TryGetValue("Server", out h) || builder.TryGetValue("Data Source", out h))
                {
                    Host = h?.ToString() ?? "";
                    // MSSQL "host,port" and Oracle EZ Connect "host[:port]/service" are split back.
                    if (provider == "MSSQL" && Host.Split(',') is [var server, var serverPort]) (Host, Port) = (server, serverPort);
                    else if (provider == "Oracle" && System.Text.RegularExpressions.Regex.Match(Host, @"^([^:/]+)(?::(\d+))?/(.+)$") is { Success: true } ez)
                        (Host, Port, Database) = (ez.Groups[1].Value, ez.Groups[2].Value, ez.Groups[3].Value);
                    // All three aliases are removed so none of them is copied into
                    // AdditionalParams; removing a missing key is harmless.
                    builder.Remove("Host");
                    builder.Remove("Server");
                    builder.Remove("Data Source");
                }
                
                // A separate Port key, as PostgreSQL and MySQL strings use, overrides any port
                // split from the host above.
                if (builder.TryGetValue("Port", out object? p))
                {
                    Port = p?.ToString() ?? "";
                    builder.Remove("Port");
                }
                
                // Oracle strings carry the service name in Data Source (split above), not here.
                if (builder.TryGetValue("Database", out object? d) || builder.TryGetValue("Initial Catalog", out d))
                {
                    Database = d?.ToString() ?? "";
                    builder.Remove("Database");
                    builder.Remove("Initial Catalog");
                }
                
                // The first alias found supplies the value, but all aliases are removed so
                // duplicates do not reappear as additional params.
                if (builder.TryGetValue("Username", out object? u) || builder.TryGetValue("User ID", out u) || builder.TryGetValue("Uid", out u))
                {
                    Username = u?.ToString() ?? "";
                    builder.Remove("Username");
                    builder.Remove("User ID");
                    builder.Remove("Uid");
                }
                
                if (builder.TryGetValue("Password", out object? pwd) || builder.TryGetValue("Pwd", out pwd))
                {
                    Password = pwd?.ToString() ?? "";
                    builder.Remove("Password");
                    builder.Remove("Pwd");
                }

                // Store remaining additional params
                AdditionalParams = builder.ConnectionString;
            }
            catch
            {
                // Parse failed, leave the fields as they are
            }
        }

        /// <summary>
        /// Inverse of ParseConnectionString, using each provider's key names. Additional params are
        /// loaded first so a field value replaces a duplicate key from them.
        /// </summary>
        private void BuildConnectionString()
        {
            var builder = new DbConnectionStringBuilder();

            // First add additional params so standard ones can overwrite them
            if (!string.IsNullOrWhiteSpace(AdditionalParams))
            {
                // A malformed AdditionalParams value throws here; the exception is ignored and the
                // fields are still added.
                try { builder.ConnectionString = AdditionalParams; } catch {}
            }

            if (DbProvider == "Oracle")
            {
                // With a port or service name the host is written in EZ Connect form
                // (host[:port][/service]); a bare host is a TNS alias.
                if (!string.IsNullOrWhiteSpace(Host))
                    builder["Data Source"] = Host.Trim()
                        + (string.IsNullOrWhiteSpace(Port) ? "" : ":" + Port.Trim())
                        + (string.IsNullOrWhiteSpace(Database) ? "" : "/" + Database.Trim());
                // Oracle writes no Database key because the service name is already folded into
                // Data Source.
                if (!string.IsNullOrWhiteSpace(Username)) builder["User Id"] = Username;
                if (!string.IsNullOrWhiteSpace(Password)) builder["Password"] = Password;
            }
            else if (DbProvider == "MSSQL")
            {
                // SqlClient takes the port after the server name: "host,1433".
                if (!string.IsNullOrWhiteSpace(Host)) builder["Server"] = Host.Trim() + (string.IsNullOrWhiteSpace(Port) ? "" : "," + Port.Trim());
                if (!string.IsNullOrWhiteSpace(Database)) builder["Database"] = Database;
                if (!string.IsNullOrWhiteSpace(Username)) builder["User Id"] = Username;
                if (!string.IsNullOrWhiteSpace(Password)) builder["Password"] = Password;
            }
            else if (DbProvider == "MySQL")
            {
                // MySQL and PostgreSQL values are written untrimmed, unlike the Oracle and MSSQL
                // host and port.
                if (!string.IsNullOrWhiteSpace(Host)) builder["Server"] = Host;
                if (!string.IsNullOrWhiteSpace(Port)) builder["Port"] = Port;
                if (!string.IsNullOrWhiteSpace(Database)) builder["Database"] = Database;
                if (!string.IsNullOrWhiteSpace(Username)) builder["Uid"] = Username;
                if (!string.IsNullOrWhiteSpace(Password)) builder["Pwd"] = Password;
            }
            else
            {
                // PostgreSQL and any unrecognised provider use the
                // Host/Port/Database/Username/Password keys.
                if (!string.IsNullOrWhiteSpace(Host)) builder["Host"] = Host;
                if (!string.IsNullOrWhiteSpace(Port)) builder["Port"] = Port;
                if (!string.IsNullOrWhiteSpace(Database)) builder["Database"] = Database;
                if (!string.IsNullOrWhiteSpace(Username)) builder["Username"] = Username;
                if (!string.IsNullOrWhiteSpace(Password)) builder["Password"] = Password;
            }

            // Replaces the loaded connection string, so keys the parser did not recognise survive
            // only through AdditionalParams.
            ConnectionString = builder.ConnectionString;
        }

        [RelayCommand]
        private async Task Save()
        {
            // Without an IPC client, Save returns before building the string or showing any
            // message.
            if (_ipcClient is null) return;

            BuildConnectionString();

            // Empty only when every field and AdditionalParams are blank, or when the additional
            // params failed to parse and no field is set.
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                await DialogService.ShowAlertAsync("Validation Error", "Connection parameters are required.");
                return;
            }

            // Stays true for the whole round trip and is reset in finally even when sending
            // throws.
            IsSaving = true;
            try
            {
                // Name and Notes are trimmed; all settings are stored as strings under fixed keys.
                var dto = new SourceDto
                {
                    Id = _originalSource?.Id ?? System.Guid.NewGuid(),
                    SourceType = SourceType,
                    Name = Name.Trim(),
                    Enabled = Enabled,
                    Notes = Notes.Trim(),
                    Settings = new Dictionary<string, string>
                    {
                        ["DbProvider"] = DbProvider,
                        ["ConnectionString"] = ConnectionString,
                        ["SchemaFilter"] = SchemaFilter,
                        ["PollIntervalSeconds"] = PollIntervalSeconds.ToString(),
                        ["MaxRowsPerQuery"] = MaxRowsPerQuery.ToString(),
                        ["CommandTimeoutSeconds"] = CommandTimeoutSeconds.ToString(),
                        ["ConnectionPoolSize"] = ConnectionPoolSize.ToString()
                    }
                };

                var resp = await _ipcClient.SendAsync(new IpcRequestEnvelope
                {
                    Command = IpcCommand.UpsertSource,
                    Payload = new UpsertSourceRequest { Source = dto },
                    ClientId = "Norrelio.GUI"
                });

                // Saved is raised only for an Ok code; any other code shows the server's message,
                // or a fallback text when it is null.
                if (resp.Code == IpcResultCode.Ok)
                    Saved?.Invoke();
                else
                    await DialogService.ShowAlertAsync("Save Failed", resp.ErrorMessage ?? "Unknown error.");
            }
            catch (System.Exception ex)
            {
                // Exceptions from building or sending the request are shown as an alert, and Saved
                // is not raised.
                await DialogService.ShowAlertAsync("Error", ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// Raises Cancelled without resetting any edited fields.
        /// </summary>
        [RelayCommand]
        private void Cancel() => Cancelled?.Invoke();
    }
}
