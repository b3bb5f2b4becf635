/*
 * Boot-loader transfer states listed in order, with the grab states fixed at 99 and 100.
 */
namespace ZenriVel.PlayerLib.Comm;

internal enum BootLoaderState
{
    cBlsIdle, cBlsSendStart, cBlsSendData, cBlsFlushData, cBlsDataWriteDelay,
    cBlsDataWriteComplete, cBlsSendPoll, cBlsDataSent, cBlsFinalSent, cBlsGrabUnit = 99, cBlsGrabbed = 100
}
