/*
 * Exposes remote FTP folders as JSON file listings and queues uploads and downloads requested
 * through write commands. Starting the adapter creates a connection supervisor, then a transfer
 * queue built on that supervisor, then one polling loop for each folder with a positive poll
 * interval. Each polling loop, and each successful upload, calls the same refresh path to list one
 * folder and publish a values snapshot. Write requests are checked, turned into transfer items and
 * enqueued. When a transfer finishes, its result JSON can be written into a storage point of a
 * storage-type source found through the service provider. Stopping tears these pieces down in
 * reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Plugin.FtpClient.Transport;
using TalmeDor.Sources;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Plugin.FtpClient;

public class FtpClientSourceAdapter : SourceAdapterBase
{
    private readonly IAviLogger? _logger;
    /// <summary>
    /// Optional; when null, the storage-point list and the publishing of transfer results are
    /// skipped.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    /// <summary>
    /// Replaced in the constructor by options read from the source definition, so the inline
    /// default is only a placeholder before that assignment.
    /// </summary>
    private FtpClientOptions _options = new();
    /// <summary>
    /// Created in OnStartAsync and cleared in OnStopAsync; every remote listing and the transfer
    /// queue go through it.
    /// </summary>
    private ConnectionSupervisor? _supervisor;
    /// <summary>
    /// Null before start and after stop, which OnWriteAsync uses to reject writes with "Adapter not
    /// started."
    /// </summary>
    private TransferQueue? _transferQueue;

    /// <summary>
    /// Polling has its own token source rather than the start token, so the loops keep running
    /// after OnStartAsync returns and end only when OnStopAsync cancels them.
    /// </summary>
    private CancellationTokenSource? _pollingCts;
    /// <summary>
    /// Holds each running folder poll loop so OnStopAsync can await them all before disposing the
    /// queue and supervisor they use.
    /// </summary>
    private readonly List<Task> _pollingTasks = new();

    public FtpClientSourceAdapter(
        SourceDto definition, 
        SourceCapabilities capabilities,
        IAviLogger? logger = null,
        IServiceProvider? serviceProvider = null)
        : base(definition, capabilities)
    {
        _logger = logger?.ForRegion("FTPClient");
        _serviceProvider = serviceProvider;
        
        // Enable CanWriteValues capability flag to enable upload/download commands
        capabilities.CanWriteValues = true;
        
        // Options are read once here; later changes to the definition are not seen until a new
        // adapter instance is built.
        _options = FtpClientOptions.From(definition);
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        _logger?.Info($"Starting FTP Client adapter. Host={_options.Host}, Protocol={_options.Protocol}, Folders={_options.Folders.Count}");

        // The supervisor must be started before the queue is created, because the queue is given
        // the supervisor to run its transfers.
        _supervisor = new ConnectionSupervisor(_options, _logger);
        _supervisor.StateChanged += OnConnectionStateChanged;
        await _supervisor.StartAsync(ct).ConfigureAwait(false);
        _transferQueue = new TransferQueue(_supervisor, _options.MaxRetries, _logger);
        _transferQueue.TransferCompleted += OnTransferCompleted;
        await _transferQueue.StartAsync(ct).ConfigureAwait(false);

        _pollingCts = new CancellationTokenSource();
        // The loop index, not the folder object, is passed to each poll loop, so each loop and
        // DoPollFolderAsync look the folder up again in _options.Folders. A folder with
        // PollIntervalSeconds of zero or less gets no loop and is refreshed only on request or
        // after an upload into it.
        for (var i = 0; i < _options.Folders.Count; i++)
        {
            var folder = _options.Folders[i];
            if (folder.PollIntervalSeconds > 0)
            {
                _pollingTasks.Add(FolderPollLoopAsync(i, _pollingCts.Token));
                _logger?.Info($"Polling loop started for folder '{folder.Path}' every {folder.PollIntervalSeconds}s");
            }
        }

        await SetConnectionStateAsync(SourceConnectionState.Running, $"Monitoring {_options.Folders.Count} remote folder(s).").ConfigureAwait(false);
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        // Polling is cancelled and drained first, so no loop can reach a supervisor that is about
        // to be disposed.
        _pollingCts?.Cancel();
        if (_pollingTasks.Count > 0)
        {
            // Exceptions from the loops are swallowed so shutdown always goes on to release the
            // queue and supervisor.
            try { await Task.WhenAll(_pollingTasks).ConfigureAwait(false); }
            catch { }
        }
        _pollingTasks.Clear();
        _pollingCts?.Dispose();
        _pollingCts = null;
        // The queue is disposed before the supervisor it depends on. Handlers are detached before
        // disposal, so late events do not reach this adapter.
        if (_transferQueue is not null)
        {
            _transferQueue.TransferCompleted -= OnTransferCompleted;
            await _transferQueue.DisposeAsync().ConfigureAwait(false);
            _transferQueue = null;
        }
        if (_supervisor is not null)
        {
            _supervisor.StateChanged -= OnConnectionStateChanged;
            await _supervisor.DisposeAsync().ConfigureAwait(false);
            _supervisor = null;
        }
        await SetConnectionStateAsync(SourceConnectionState.Stopped, "Stopped.").ConfigureAwait(false);
    }

    /// <summary>
    /// Only the configuration is checked: a non-blank host and at least one folder. No remote
    /// connection is attempted here.
    /// </summary>
    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_options.Host))
            return Task.FromResult(new SourceTestResult { Success = false, Error = "Host is required." });
        if (_options.Folders.Count == 0)
            return Task.FromResult(new SourceTestResult { Success = false, Error = "No remote folders configured." });
        return Task.FromResult(new SourceTestResult { Success = true });
    }

    /// <summary>
    /// The catalog is built from options alone and never touches the server. It contains one
    /// readable JSON item per configured folder, two virtual list items and the two write actions.
    /// </summary>
    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var snapshot = BuildEmptyCatalogSnapshot();
        for (var i = 0; i < _options.Folders.Count; i++)
        {
            var folder = _options.Folders[i];
            // The label is used when it is non-blank; otherwise the remote path is used.
            // OnRefreshValuesAsync builds folder names with the same rule.
            var name = !string.IsNullOrWhiteSpace(folder.Label) ? folder.Label : folder.Path;
            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = folder.Id,
                DisplayName = name,
                Path = "Remote Folders",
                Category = "Storage",
                Kind = SourceItemKind.Value,
                Access = SourceItemAccess.Read,
                ValueType = SourceValueType.Json,
                IsArray = true,
                IsBrowsable = true,
                IsCached = true,
                SupportsMonitoring = true,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["graph.shape"]       = "collection",
                    ["graph.elementType"] = "Object",
                    ["graph.fields"]      = "Name:String;Extension:String;Size:Int;Directory:String;FullPath:String;LastWriteTime:DateTime"
                }
            });
        }

        // Not browsable and not cached; its value is produced in OnRefreshValuesAsync only when
        // this id is requested explicitly.
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "ftp:remote_folders",
            DisplayName = "Configured Remote Folders",
            Path = "Virtual",
            Category = "Virtual",
            Kind = SourceItemKind.Value,
            Access = SourceItemAccess.Read,
            ValueType = SourceValueType.Json,
            IsArray = true,
            IsBrowsable = false,
            IsCached = false,
            SupportsMonitoring = false,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["graph.shape"]       = "collection",
                ["graph.elementType"] = "Object",
                ["graph.fields"]      = "Id:String;Name:String"
            }
        });

        // Lists the string-valued items of storage-type sources, which can serve as the resultTag
        // for transfers.
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "ftp:storage_tags",
            DisplayName = "Internal Storage Points",
            Path = "Virtual",
            Category = "Virtual",
            Kind = SourceItemKind.Value,
            Access = SourceItemAccess.Read,
            ValueType = SourceValueType.Json,
            IsArray = true,
            IsBrowsable = true,
            IsCached = false,
            SupportsMonitoring = false,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["graph.shape"]       = "collection",
                ["graph.elementType"] = "Object",
                ["graph.fields"]      = "Id:String;Name:String"
            }
        });

        // The parameter names below are the JSON keys that HandleUploadAsync reads. "folder" must
        // be a configured folder id, not a path.
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "ftp:upload",
            DisplayName = "Upload File",
            Path = "Actions",
            Category = "Storage",
            Kind = SourceItemKind.Value,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Json,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["graph.preferredAction"] = "write"
            },
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new SourceCommandParameterDescriptor
                {
                    Name = "path",
                    DisplayName = "Local File Path",
                    ValueType = SourceValueType.String,
                    Required = true
                },
                new SourceCommandParameterDescriptor
                {
                    Name = "folder",
                    DisplayName = "Remote Folder",
                    ValueType = SourceValueType.String,
                    Required = true
                },
                new SourceCommandParameterDescriptor
                {
                    Name = "remoteName",
                    DisplayName = "Remote File Name",
                    ValueType = SourceValueType.String,
                    Required = false
                },
                new SourceCommandParameterDescriptor
                {
                    Name = "resultTag",
                    DisplayName = "Result Storage Point",
                    ValueType = SourceValueType.String,
                    Required = false
                }
            }
        });

        // The parameter names below are the JSON keys that HandleDownloadAsync reads. remotePath
        // is used as given, with no folder lookup.
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "ftp:download",
            DisplayName = "Download File",
            Path = "Actions",
            Category = "Storage",
            Kind = SourceItemKind.Value,
            Access = SourceItemAccess.Write,
            ValueType = SourceValueType.Json,
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["graph.preferredAction"] = "write"
            },
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new SourceCommandParameterDescriptor
                {
                    Name = "remotePath",
                    DisplayName = "Remote File Path",
                    ValueType = SourceValueType.String,
                    Required = true
                },
                new SourceCommandParameterDescriptor
                {
                    Name = "localPath",
                    DisplayName = "Local Destination Path",
                    ValueType = SourceValueType.String,
                    Required = true
                },
                new SourceCommandParameterDescriptor
                {
                    Name = "resultTag",
                    DisplayName = "Result Storage Point",
                    ValueType = SourceValueType.String,
                    Required = false
                }
            }
        });
        return Task.FromResult(snapshot);
    }

    /// <summary>
    /// Virtual items are filled only when their ids are named in itemIds. Folder listings are
    /// filled for every folder when itemIds is null, or for the listed folder ids otherwise. Values
    /// are added only for items that succeed, so the returned snapshot can be empty.
    /// </summary>
    protected override async Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        var snapshot = BuildEmptyValuesSnapshot(false);

        // This needs both an explicit request and a service provider. If the provider returns no
        // ISourceManager, no value is added for this item at all.
        if (itemIds is not null && itemIds.Contains("ftp:storage_tags") && _serviceProvider is not null)
        {
            if (_serviceProvider.GetService(typeof(ISourceManager)) is ISourceManager sm)
            {
                var storageSources = sm.GetDefinitions().Where(s => string.Equals(s.SourceType, "norrelio.system.storage", StringComparison.OrdinalIgnoreCase)).ToList();
                var tags = new List<Dictionary<string, string>>();
                foreach (var src in storageSources)
                {
                    try
                    {
                        // A source whose catalog fails to load is logged and skipped, so one
                        // broken storage source does not stop the others from being listed.
                        var catalog = await sm.GetCatalogAsync(src.Id, false, ct).ConfigureAwait(false);
                        if (catalog?.Items is not null)
                        {
                            foreach (var item in catalog.Items)
                            {
                                if (item.ValueType == SourceValueType.String)
                                {
                                    // "State" carries the owning source's name, or "Internal
                                    // Storage" when that name is null.
                                    tags.Add(new Dictionary<string, string>
                                    {
                                        ["Id"] = item.Id,
                                        ["Name"] = item.DisplayName ?? item.Id,
                                        ["State"] = src.Name ?? "Internal Storage"
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn($"Storage source '{src.Name}' catalog could not be loaded: {ex.Message}");
                    }
                }
                // Added even when no storage source or string item was found, so the caller
                // receives an empty JSON array rather than nothing.
                snapshot.Values.Add(new SourceItemValue
                {
                    ItemId = "ftp:storage_tags",
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromJson(JsonSerializer.Serialize(tags))
                });
            }
        }

        // Built from options only, so it is available even while the connection is down.
        if (itemIds is not null && itemIds.Contains("ftp:remote_folders"))
        {
            var folders = new List<Dictionary<string, string>>();
            foreach (var f in _options.Folders)
            {
                folders.Add(new Dictionary<string, string>
                {
                    ["Id"] = f.Id,
                    ["Name"] = !string.IsNullOrWhiteSpace(f.Label) ? f.Label : f.Path
                });
            }
            snapshot.Values.Add(new SourceItemValue
            {
                ItemId = "ftp:remote_folders",
                Timestamp = DateTimeOffset.UtcNow,
                Value = SourceValueData.FromJson(JsonSerializer.Serialize(folders))
            });
        }

        // Remote listings are skipped when there is no supervisor or it is unhealthy. The virtual
        // values gathered above are still returned.
        if (_supervisor is null || !_supervisor.IsHealthy) return snapshot;

        for (var i = 0; i < _options.Folders.Count; i++)
        {
            var folder = _options.Folders[i];
            // With itemIds null every folder is listed; otherwise only folders whose id is in the
            // set are listed.
            if (itemIds is not null && !itemIds.Contains(folder.Id))
                continue;

            // Each folder has its own try block, so a failed listing is logged and leaves out only
            // that folder's value.
            try
            {
                var transport = await _supervisor.GetTransportAsync(ct).ConfigureAwait(false);
                var files = await transport.ListAsync(folder.Path, folder.Filter, ct).ConfigureAwait(false);

                // The projection keeps the six fields declared in the catalog's graph.fields.
                // Serializing dictionaries writes those exact key names into the JSON.
                var fileList = files.Select(f => new { f.Name, f.Extension, f.Size, f.Directory, f.FullPath, f.LastWriteTime }).ToList();
                var fileListDicts = new List<Dictionary<string, object>>();
                foreach (var f in fileList)
                {
                    fileListDicts.Add(new Dictionary<string, object>
                    {
                        ["Name"] = f.Name,
                        ["Extension"] = f.Extension,
                        ["Size"] = f.Size,
                        ["Directory"] = f.Directory,
                        ["FullPath"] = f.FullPath,
                        ["LastWriteTime"] = f.LastWriteTime
                    });
                }
                var json = JsonSerializer.Serialize(fileListDicts);

                _logger?.Debug($"Fetched files for folder '{folder.Path}': {json}");

                snapshot.Values.Add(new SourceItemValue
                {
                    ItemId = folder.Id,
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromJson(json)
                });
            }
            catch (Exception ex)
            {
                _logger?.Error($"Failed to list remote folder {folder.Path}: {ex.Message}");
            }
        }

        return snapshot;
    }

    /// <summary>
    /// The queue check comes first because both handlers dereference _transferQueue with the
    /// null-forgiving operator. Any item id other than the two actions is rejected.
    /// </summary>
    protected override Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        if (_transferQueue is null)
        {
            return Task.FromResult(new SourceWriteResult
            {
                Success = false,
                Error = "Adapter not started."
            });
        }

        if (request.ItemId == "ftp:upload")
        {
            return HandleUploadAsync(request);
        }

        if (request.ItemId == "ftp:download")
        {
            return HandleDownloadAsync(request);
        }

        return Task.FromResult(new SourceWriteResult
        {
            Success = false,
            Error = $"Unknown writable item: {request.ItemId}"
        });
    }

    /// <summary>
    /// The request's JSON is parsed and validated, then converted into a queued upload. Success
    /// means only that the item was enqueued; the transfer itself finishes later and is reported
    /// through OnTransferCompleted.
    /// </summary>
    private Task<SourceWriteResult> HandleUploadAsync(SourceWriteRequest request)
    {
        try
        {
            if (request.Value?.JsonValue is null || string.IsNullOrWhiteSpace(request.Value.JsonValue))
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Invalid upload payload." });
            }

            // A payload that is not valid JSON throws here and is returned as a failed result by
            // the catch below.
            using var document = JsonDocument.Parse(request.Value.JsonValue);
            var root = document.RootElement;
            
            var localPath = GetJsonString(root, "path");
            var folderId = GetJsonString(root, "folder");
            var remoteName = GetJsonString(root, "remoteName");

            if (string.IsNullOrWhiteSpace(localPath))
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Local file path is required." });
            }

            if (string.IsNullOrWhiteSpace(folderId))
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Remote folder is required." });
            }

            // Folder ids are compared with ordinal, case-sensitive equality, unlike the JSON keys,
            // which are matched ignoring case.
            var remoteFolder = _options.Folders.FirstOrDefault(f => f.Id == folderId);
            if (remoteFolder is null)
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = $"Invalid folder ID: {folderId}" });
            }

            // Example: path "/tmp/report.csv" with no remoteName gives "report.csv". With folder
            // path "/in/" the trailing slash is trimmed, giving "/in/report.csv". A folder path of
            // "/" trims to "", giving "/report.csv".
            var fileName = !string.IsNullOrWhiteSpace(remoteName) ? remoteName : Path.GetFileName(localPath);
            var combinedRemotePath = remoteFolder.Path.TrimEnd('/') + "/" + fileName;

            // A missing tag becomes "", which OnTransferCompleted treats as no result storage.
            var resultTag = GetJsonString(root, "resultTag");
            var transferItem = new TransferItem
            {
                LocalPath = localPath,
                RemotePath = combinedRemotePath,
                Direction = TransferDirection.Upload,
                ResultTagId = resultTag ?? ""
            };

            var enqueueResult = _transferQueue!.TryEnqueue(transferItem);
            // Only QueueFull is reported as a failure; any other enqueue result counts as
            // accepted.
            if (enqueueResult == EnqueueResult.QueueFull)
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Transfer queue is full." });
            }

            return Task.FromResult(new SourceWriteResult { Success = true });
        }
        catch (Exception ex)
        {
            _logger?.Error($"Upload request failed: {ex.Message}");
            return Task.FromResult(new SourceWriteResult { Success = false, Error = ex.Message });
        }
    }

    /// <summary>
    /// This works like HandleUploadAsync, except that remotePath is taken as a full remote path
    /// rather than being built from a folder id and a file name.
    /// </summary>
    private Task<SourceWriteResult> HandleDownloadAsync(SourceWriteRequest request)
    {
        try
        {
            if (request.Value?.JsonValue is null || string.IsNullOrWhiteSpace(request.Value.JsonValue))
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Invalid download payload." });
            }

            using var document = JsonDocument.Parse(request.Value.JsonValue);
            var root = document.RootElement;

            var remotePath = GetJsonString(root, "remotePath");
            var localPath = GetJsonString(root, "localPath");

            if (string.IsNullOrWhiteSpace(remotePath))
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Remote path is required." });
            }

            if (string.IsNullOrWhiteSpace(localPath))
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Local path is required." });
            }

            var resultTag = GetJsonString(root, "resultTag");
            var transferItem = new TransferItem
            {
                LocalPath = localPath,
                RemotePath = remotePath,
                Direction = TransferDirection.Download,
                ResultTagId = resultTag ?? ""
            };

            var enqueueResult = _transferQueue!.TryEnqueue(transferItem);
            if (enqueueResult == EnqueueResult.QueueFull)
            {
                return Task.FromResult(new SourceWriteResult { Success = false, Error = "Transfer queue is full." });
            }

            return Task.FromResult(new SourceWriteResult { Success = true });
        }
        catch (Exception ex)
        {
            _logger?.Error($"Download request failed: {ex.Message}");
            return Task.FromResult(new SourceWriteResult { Success = false, Error = ex.Message });
        }
    }

    /// <summary>
    /// Supervisor state is forwarded without awaiting, since the event handler is synchronous; the
    /// returned task is discarded.
    /// </summary>
    private void OnConnectionStateChanged(SourceConnectionState state, string detail)
    {
        _ = SetConnectionStateAsync(state, detail);
    }

    /// <summary>
    /// Runs when the transfer queue raises its completion event. The handler first tries to store
    /// the result JSON in the requested storage point, then refreshes the destination folder after
    /// a successful upload.
    /// </summary>
    private async void OnTransferCompleted(TransferItem item, TransferResult result)
    {
        _logger?.Info($"Transfer {result.Operation} completed: success={result.Success}, remote={item.RemotePath}");

        if (!string.IsNullOrWhiteSpace(item.ResultTagId))
        {
            try
            {
                var resultJson = result.ToJson();
                // Storage sources are checked in definition order. The result is written only to
                // the first one whose catalog contains an item with exactly this id.
                if (_serviceProvider?.GetService(typeof(ISourceManager)) is ISourceManager sm)
                {
                    var storageSources = sm.GetDefinitions().Where(s => string.Equals(s.SourceType, "norrelio.system.storage", StringComparison.OrdinalIgnoreCase)).ToList();
                    bool stored = false;
                    foreach (var src in storageSources)
                    {
                        // No token is available in an event handler, so the catalog lookup and the
                        // write run uncancelled, even during shutdown.
                        var catalog = await sm.GetCatalogAsync(src.Id, false, CancellationToken.None).ConfigureAwait(false);
                        if (catalog is not null && catalog.Items.Any(x => x.Id == item.ResultTagId))
                        {
                            var writeReq = new SourceWriteRequest
                            {
                                ItemId = item.ResultTagId,
                                Value = SourceValueData.FromJson(resultJson)
                            };
                            await sm.WriteAsync(src.Id, writeReq, CancellationToken.None).ConfigureAwait(false);
                            _logger?.Info($"Stored transfer result JSON into local storage (Tag: {item.ResultTagId})");
                            stored = true;
                            break;
                        }
                    }
                    
                    // Reached when no storage source holds the tag. It is also reached when there
                    // are no storage sources at all.
                    if (!stored)
                    {
                        _logger?.Warn($"Failed to store transfer result: Local storage point '{item.ResultTagId}' not found.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Error($"Failed to publish transfer result: {ex.Message}");
            }
        }

                // Only the first folder whose trimmed path is a prefix of the remote path is
                // refreshed. The refresh runs without awaiting, so the new listing is published
                // without waiting for that folder's poll interval.
                if (result.Success && item.Direction == TransferDirection.Upload)
        {
            for (var i = 0; i < _options.Folders.Count; i++)
            {
                if (item.RemotePath.StartsWith(_options.Folders[i].Path.TrimEnd('/')))
                {
                    _ = DoPollFolderAsync(i, CancellationToken.None);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The wait before the next poll starts only after the current poll finishes. With
    /// PollIntervalSeconds of 30 and a 5 s listing, polls begin about 35 s apart.
    /// </summary>
    private async Task FolderPollLoopAsync(int folderIndex, CancellationToken ct)
    {
        var folder = _options.Folders[folderIndex];
        var interval = TimeSpan.FromSeconds(folder.PollIntervalSeconds);

        try
        {
            // A short initial delay staggers the first poll after start.
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                // While the connection is unhealthy, the loop skips polling but keeps waiting the
                // interval, so polling resumes on its own once the supervisor is healthy again.
                if (_supervisor is not null && _supervisor.IsHealthy)
                {
                    try
                    {
                        // A failed poll is logged and the loop continues; only cancellation or an
                        // error outside this block ends it.
                        await DoPollFolderAsync(folderIndex, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error($"Polling folder '{folder.Path}' failed: {ex.Message}");
                    }
                }
                
                // Cancellation during this delay throws OperationCanceledException, which the
                // outer catch treats as a normal end of the loop.
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger?.Error($"Folder poll loop for '{folder.Path}' terminated unexpectedly: {ex.Message}");
        }
    }

    /// <summary>
    /// Reuses OnRefreshValuesAsync with a single folder id, so only that folder is listed and no
    /// virtual items are included.
    /// </summary>
    private async Task DoPollFolderAsync(int folderIndex, CancellationToken token)
    {
        var folder = _options.Folders[folderIndex];
        var itemIds = new List<string> { folder.Id };
        var snapshot = await OnRefreshValuesAsync(itemIds, token).ConfigureAwait(false);
        
        snapshot.Timestamp = DateTimeOffset.UtcNow;
        // The snapshot is published even when it holds no values, for example when the connection
        // is unhealthy or the listing failed.
        await PublishValuesSnapshotAsync(snapshot).ConfigureAwait(false);

        if (snapshot.Values.Count > 0)
        {
            _logger?.Info($"Polled folder '{folder.Path}': retrieved state successfully.");
        }
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case. String values are returned
    /// unescaped; any other value comes back as raw JSON text, so 5 gives "5", true gives "true"
    /// and null gives "null". The result is null when the root is not an object or the key is
    /// absent.
    /// </summary>
    private static string? GetJsonString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.GetRawText();
            }
        }
        return null;
    }
}
