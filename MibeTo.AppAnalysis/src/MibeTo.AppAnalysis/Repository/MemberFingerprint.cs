using System;

namespace MibeTo.AppAnalysis.Repository;

/// <summary>
/// The value the distribution import compares against an installed member so it can tell which members
/// have changed. <see cref="ChangedAt"/> is the member's preferred timestamp - the manifest <c>placed-at</c>
/// captured at install time when present, otherwise the extract time the build service stamped into the
/// manifest. <see cref="ContentHash"/> is the member's SHA-256; it is populated by the first import after
/// the distribution carries it, and read while the metadata it was taken from is still unchanged.
/// </summary>
public readonly record struct MemberFingerprint(DateTime? ChangedAt, string ContentHash);
