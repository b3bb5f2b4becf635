/*
 * Event arguments wrapping a single show, fixed when they are constructed.
 */
using System;

namespace ZenriVel.PlayerLib;

public sealed class ShowEventArgs(IPlayerShow show) : EventArgs
{
    public IPlayerShow Show { get; } = show;
}
