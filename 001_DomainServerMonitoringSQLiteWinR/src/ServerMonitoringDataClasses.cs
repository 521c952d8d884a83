/*
 * Data carriers for monitoring, with no logic: a server's identity and hardware, plus per-server
 * metrics for disk space, disk and network throughput, top processes, Windows services and IIS
 * instances. Each metric record points back to its server through a ServerGuid or ServerGUID value
 * and carries a Timestamp. ServerMonitoringResult gathers one server's sample and holds the metric
 * records in lists.
 */
using System;
using System.Collections.Generic;

namespace DomainServerMonitoringSQLiteWinRM_W
{
    /// <summary>
    /// Identity fields are plain strings. Hardware counts and sizes are nullable, so an unread
    /// value stays null instead of reading as zero. BIOSReleaseDate and LastBootTime are kept as
    /// text, not DateTime.
    /// </summary>
    public class ServerInfo
    {
        public string ServerGuid { get; set; }
        public string Name { get; set; }
        public string DNSHostName { get; set; }
        public string IPAddress { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string Description { get; set; }
        public string SiteName { get; set; }
        public string DiscoveryMethod { get; set; }

        // Hardware - Processor Details
        public string ProcessorModel { get; set; }
        public int? ProcessorCores { get; set; }
        public int? ProcessorLogicalCores { get; set; }
        public double? ProcessorSpeedGHz { get; set; }
        public string ProcessorArchitecture { get; set; }

        // Hardware - Memory Details
        public double? TotalPhysicalMemoryGB { get; set; }

        // Hardware - System Details
        public string Manufacturer { get; set; }
        public string SystemModel { get; set; }
        public string SerialNumber { get; set; }
        public string SystemType { get; set; }
        public string BIOSVersion { get; set; }
        public string BIOSReleaseDate { get; set; }
        public string FirmwareType { get; set; }
        public string LastBootTime { get; set; }
    }

    /// <summary>
    /// One row per drive. FullSizeGB, UsedSpaceGB, FreeSpaceGB and UsedPercent are stored as given,
    /// and nothing here keeps them consistent with each other.
    /// </summary>
    public class DiskSpaceUsage
    {
        public string ServerGuid { get; set; }
        public string DiskDriveName { get; set; }
        public double FullSizeGB { get; set; }
        public double UsedSpaceGB { get; set; }
        public double FreeSpaceGB { get; set; }
        public double UsedPercent { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class DiskIOPerformance
    {
        public string ServerGuid { get; set; }
        public string DiskDriveName { get; set; }
        public double IOReadSpeedMB { get; set; }
        public double IOWriteSpeedMB { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class ServerMonitoringResult
    {
        public string ServerGuid { get; set; }
        public string ServerName { get; set; }
        public string DNSHostName { get; set; }
        /// <summary>
        /// IsOnline is a plain bool, but the CPU and memory figures are nullable, so a result can
        /// carry null readings next to Error text instead of zeros.
        /// </summary>
        public bool IsOnline { get; set; }
        public double? CPUUsage { get; set; }
        public double? MemoryUsagePercent { get; set; }
        public double? TotalMemoryGB { get; set; }
        public double? FreeMemoryGB { get; set; }
        public double? UsedMemoryGB { get; set; }
        public string DiskUsageInfo { get; set; }
        public string Error { get; set; }
        public DateTime Timestamp { get; set; }

        // New canonical performance metrics
        // BACKWARD COMPATIBILITY: keep DiskUsageInfo per-disk strings but prefer these
        public List<DiskSpaceUsage> DiskSpaceMetrics { get; set; } = new List<DiskSpaceUsage>();
        public List<DiskIOPerformance> DiskIOMetrics { get; set; } = new List<DiskIOPerformance>();
        public NetworkIOPerformance NetworkIOMetrics { get; set; }
        public List<ProcessPerformance> TopCPUProcesses { get; set; } = new List<ProcessPerformance>();
        public List<ProcessPerformance> TopMemoryProcesses { get; set; } = new List<ProcessPerformance>();
        public List<WindowsServiceStatus> WindowsServices { get; set; } = new List<WindowsServiceStatus>();
        // IIS monitoring (new)
        public List<IISInstanceMonitoring> IISInstances { get; set; } = new List<IISInstanceMonitoring>();
        /// <summary>
        /// This is a bool, while IISInstanceMonitoring keeps its own IsIISConfigured as an int, so
        /// moving a value between the two needs a conversion.
        /// </summary>
        public bool IsIISConfigured { get; set; }
        public string IISConfigError { get; set; }
    }

    public class NetworkIOPerformance
    {
        public string ServerGuid { get; set; }
        public double InputSpeedMB { get; set; }
        public double OutputSpeedMB { get; set; }
        public double TotalSpeedMB { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class ProcessPerformance
    {
        public string ServerGuid { get; set; }
        public string ProcessName { get; set; }
        /// <summary>
        /// Nothing here limits the percentage values, so any double is accepted.
        /// </summary>
        public double CPU_UsagePercent { get; set; }
        public double Disk_UsagePercent { get; set; }
        public double Memory_UsagePercent { get; set; }
        public double NetworkUsageMB { get; set; } 
        public DateTime Timestamp { get; set; }
    }

    public class WindowsServiceStatus
    {
        public string ServerGuid { get; set; }
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Status { get; set; }
        public string StartupType { get; set; }
        public string ErrorInfo { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class IISInstanceMonitoring
    {
        /// <summary>
        /// Each instance has its own GUID besides ServerGUID, so several instance records under one
        /// server can be told apart by IISInstanceGUID.
        /// </summary>
        public string IISInstanceGUID { get; set; }
        public string ServerGUID { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string StartMode { get; set; }
        public string ManagedPipelineMode { get; set; }
        public string RuntimeVersion { get; set; }
        public string State { get; set; }
        public string Binding { get; set; }
        public string HealthStatus { get; set; }
        public string ErrorInfo { get; set; }
        public int IsIISConfigured { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
