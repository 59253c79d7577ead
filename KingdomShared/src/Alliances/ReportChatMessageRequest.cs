/*
 * Request body for reporting a chat message, with a Guid request id and a reason.
 */
using System;
namespace Kingdom.Shared.Alliances;
public record ReportChatMessageRequest (Guid RequestId, string Reason);
