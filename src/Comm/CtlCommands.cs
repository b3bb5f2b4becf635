namespace ZenriVel.PlayerLib.Comm;

// Enumeration of the Control Panel command byte..
internal enum CtlCommands : byte
{              // ASCII           Description
    /// <summary>
    /// The high bit separates these commands, 0x81..0x8F, from the node command set at 0x01..0x0F.
    /// </summary>
    cCmdHeartBeat = 0x81,						//'A' Heartbeat for Controller, data explained below
    cCmdAllOn = 0x82,						//'B'
    cCmdAllOff = 0x83,						//'C'
    cCmdHold = 0x84,						//'D'
    cCmdExecute = 0x85,						//'E'
    cCmdCheckOff = 0x86,						//'F'
    cCmdCheckOn = 0x87,						//'G'
    cCmdPoll = 0x88,							//'H'
    cCmdbootLoad = 0x89,						//'I'
    cCmdUnlock = 0x8a,						//'J'
    // Planned future commands..
    cCmdFuture2 = 0x8b,						//'K'
    cCmdFuture3 = 0x8c,						//'L'
    cCmdFuture4 = 0x8d,						//'M'
    cCmdFuture5 = 0x8e,						//'N'
    cCmdNoOp = 0x8f,						//'O'
    // Command set used in 3200 nodes..
    cCmdSetLights = 0x01,				//'a'
    cCmdSetIntensityOff = 0x02,				//'b'
    cCmdSetIntensity = 0x03,				//'c'
    cCmdSetSlide = 0x04,				//'d'
    cCmdSetFade = 0x05,				//'e'
    cCmdSetTwinkle = 0x06,				//'f'
    cCmdSetShimmer = 0x07,				//'g'
    cCmdSetDMXIntensity = 0x08,				//'h'
    cCmdSetMode = 0x09,				//'i'
    cCmdSetOption = 0x0a,				//'j'

    // These commands are only used in version 1.6 and greater...
    cCmdSetOptionMulti = 0x0b,				//'k'
    cCmdSetFuture3 = 0x0c,				//'l'
    cCmdSetFuture4 = 0x0d,				//'m'
    cCmdSeq = 0x0e,				//'n'
    cCmdSetAddress = 0x0f				//'o'
}
