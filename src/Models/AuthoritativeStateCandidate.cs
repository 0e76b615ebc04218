/*
 * Immutable record holding a candidate's index, canonical flag, freshness, activity and stable
 * key.
 */
using System;

namespace CommercializationOfStardewValley.Models;

public sealed record AuthoritativeStateCandidate(
    int Index,
    bool IsCanonical,
    long Freshness,
    long Activity,
    string StableKey);
