namespace ZenriVel.DotNetShared;

/// <summary>
/// A serial port. <see cref="UnqualifiedName"/> is what <c>SerialPort</c> opens (COM3, /dev/ttyUSB0,
/// /dev/pts/4); <see cref="PortNumber"/> is the number in its name, which clients use to ask for a port.
/// </summary>
public class ComPortId(string unqualifiedName)
{
    public string UnqualifiedName { get; } = unqualifiedName;

    public int PortNumber => int.TryParse(new string(UnqualifiedName.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()), out var n) ? n : -1;

    public override string ToString() => UnqualifiedName;
}
