/*
 * Records for one ZeroTier network listing row and for the success flag and message of a join
 * attempt.
 */
namespace MileNex.Drop;

public sealed record ZeroTierNetworkRow(
    string NetworkId,
    string Name,
    string Status,
    IReadOnlyList<string> Ips);

public sealed record ZeroTierJoinResult(bool Ok, string Message);
