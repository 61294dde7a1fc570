/*
 * Editable settings for one Milestone XProtect web endpoint source, with defaults filled in so a
 * new instance is ready to edit. It holds connection credentials, SSL options, timeouts, polling
 * switches and intervals for each feed, and a free-form string map for other settings.
 */
using System;
using System.Collections.Generic;

namespace ElviZo.Contracts.Sources.Milestone
{
    public sealed class MilestoneWebEndpointSourceEditorModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "New Milestone XProtect Source";
        public bool Enabled { get; set; } = true;

        public string BaseUrl { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";

        public bool UseSsl { get; set; } = true;
        public bool IgnoreSslErrors { get; set; } = false;
        public string Notes { get; set; } = "";

        /// <summary>
        /// Timeouts and poll intervals here are in milliseconds; the system config default of
        /// 600_000 is ten minutes.
        /// </summary>
        public int ConnectTimeoutMs { get; set; } = 15_000;
        public int ReconnectIntervalMs { get; set; } = 15_000;

        public bool EnableCamerasPolling { get; set; } = true;
        public bool EnableAlarmsPolling { get; set; } = true;
        public bool EnableSystemConfigPolling { get; set; } = true;

        public int CamerasPollIntervalMs { get; set; } = 30_000;
        public int AlarmsPollIntervalMs { get; set; } = 30_000;
        public int SystemConfigPollIntervalMs { get; set; } = 600_000;

        /// <summary>
        /// Unlike the neighbouring intervals, this one is in seconds.
        /// </summary>
        public int GetStatePollIntervalSec { get; set; } = 60;
        public bool UseWebSockets { get; set; } = true;

        public Dictionary<string, string> ExtraSettings { get; set; } = new();
    }
}
