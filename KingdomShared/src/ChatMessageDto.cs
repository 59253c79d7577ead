/*
 * Describes one chat message as a flat property bag: who sent it and their rank or title, which
 * channel it belongs to, the text, system and moderation flags, the send time, and an optional
 * summary of a battle report shared into chat.
 */
using System;

namespace Kingdom.Shared
{
    public class ChatMessageDto
    {
        public int Id { get; set; }
        public int SenderId { get; set; }
        public string SenderName { get; set; } = string.Empty;
        /// <summary>
        /// Channel defaults to "World" while ChannelType defaults to lowercase "world", so code
        /// comparing the two must allow for the different casing.
        /// </summary>
        public string Channel { get; set; } = "World";
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// These SharedReport fields and ShareToken are nullable and have no initializer, so they
        /// stay null unless a sender fills them in.
        /// </summary>
        public int? SharedReportId { get; set; }
        public string? ShareToken { get; set; }
        public bool? SharedReportVictory { get; set; }
        public string? SharedReportTargetName { get; set; }
        public int? SharedReportLevel { get; set; }
        public int? SharedReportPower { get; set; }
        public string? SharedReportRewardsSummary { get; set; }
        public int? ChannelId { get; set; }
        public string ChannelType { get; set; } = "world";
        public int? SenderRank { get; set; }
        public string? SenderRankName { get; set; }
        public string? SenderTitle { get; set; }
        public bool IsSystem { get; set; }
        public bool IsDeleted { get; set; }
        public string? DeletedByDisplayName { get; set; }
        public DateTime SentAt { get; set; }
    }
}
