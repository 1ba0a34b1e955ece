/*
 * Holds one immutable reading of CPU, memory, GPU, network and system-drive figures, where the
 * nullable values can be absent.
 */
namespace StreamBoost
{
    public sealed record SystemSnapshot(
        System.DateTimeOffset Timestamp,
        double CpuPercent,
        double MemoryPercent,
        double UsedMemoryGb,
        double TotalMemoryGb,
        double AvailableMemoryGb,
        System.Nullable<double> GpuPercent,
        System.Nullable<double> VramUsedGb,
        System.Nullable<double> VramTotalGb,
        double UploadMbps,
        double DownloadMbps,
        System.Nullable<long> PingMs,
        System.Nullable<double> PacketLossPercent,
        long SystemDriveFreeBytes)
    {
        /// <summary>
        /// Temperatures are set only through an object initializer; otherwise they stay null.
        /// </summary>
        public System.Nullable<double> CpuTemperatureC { get; init; }
        public System.Nullable<double> GpuTemperatureC { get; init; }
        /// <summary>
        /// Built anew on each access and stamped with the current time, with zeros or nulls in
        /// every other value.
        /// </summary>
        public static StreamBoost.SystemSnapshot Empty => new StreamBoost.SystemSnapshot(System.DateTimeOffset.Now, 0d, 0d, 0d, 0d, 0d, null, null, null, 0d, 0d, null, null, 0L);
    }
}
