/*
 * Numbers nine internal sequence commands: start, stop, download phases, boot, comm-loss and
 * restart.
 */
using System.Buffers.Binary;
namespace ZenriVel.PlayerLib.Comm
{
    internal enum SEQUENCE_COMMANDS
    {
      /// <summary>
      /// Numbering starts at 1, so the default value 0 matches no command.
      /// </summary>
      cSeqStart = 1,
      cSeqStop = 2,
      cSeqDownloadStart = 3,
      cSeqDownLoadData = 4,
      cSeqDownloadEnd = 5,
      cSeqOnBoot = 6,
      cSeqTestDownLoad = 7,
      cSeqOnCommLoss = 8,
      cSeqRestart = 9
    }
}
