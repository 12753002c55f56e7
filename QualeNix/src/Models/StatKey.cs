/*
 * Record-struct key with value equality over player, team and game phase.
 */
using QualeNix.Sim;

namespace QualeNix.Models;

public readonly record struct StatKey(int PlayerId, int TeamId, GamePhase Phase);
