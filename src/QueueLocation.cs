/*
 * Where items are inserted in the play queue: Top (0) or Bottom (1).
 */
namespace ZenriVel.PlayerLib;

public enum QueueLocation
{
    Top = 0,
    Bottom = 1
}
