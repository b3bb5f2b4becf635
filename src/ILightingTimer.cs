/*
 * Try-pattern contract that returns a bool and supplies an elapsed TimeSpan through its out
 * parameter.
 */
namespace ZenriVel.PlayerLib;

public interface ILightingTimer
{
    bool TryGetTimer(out TimeSpan elapsed);
}
