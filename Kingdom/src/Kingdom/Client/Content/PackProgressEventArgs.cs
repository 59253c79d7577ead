using System;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content
{
    /// <summary>
    /// Progress of one content pack through download, verification and install, raised by the
    /// installer for the update screen.
    /// </summary>
    public sealed class PackProgressEventArgs : EventArgs
    {
        public PackProgressEventArgs(
            string packId,
            string displayName,
            int version,
            ContentPackPriority priority,
            ContentStage stage,
            long bytesTransferred,
            long totalBytes,
            double speedBytesPerSec,
            ContentSecurityCode? securityCode,
            string? playerErrorMessage)
        {
            PackId = packId;
            DisplayName = displayName;
            Version = version;
            Priority = priority;
            Stage = stage;
            BytesTransferred = bytesTransferred;
            TotalBytes = totalBytes;
            SpeedBytesPerSec = speedBytesPerSec;
            SecurityCode = securityCode;
            PlayerErrorMessage = playerErrorMessage;
        }

        public string PackId { get; }
        public string DisplayName { get; }
        public int Version { get; }
        public ContentPackPriority Priority { get; }
        public ContentStage Stage { get; }
        public long BytesTransferred { get; }
        /// <summary>Zero when the size is not known yet.</summary>
        public long TotalBytes { get; }
        public double SpeedBytesPerSec { get; }
        /// <summary>Set only for a failed stage.</summary>
        public ContentSecurityCode? SecurityCode { get; }
        public string? PlayerErrorMessage { get; }
    }
}
