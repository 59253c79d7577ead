/*
 * Request record naming the candidate player to receive a succession vote.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances;

public record CastSuccessionVoteRequest(
    Guid RequestId,
    int CandidatePlayerId);
