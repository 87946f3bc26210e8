using System;
using System.Text;

namespace ATADevices.Information
{
    /// <summary>
    /// What a drive tells of itself in its IDENTIFY DEVICE block.
    /// </summary>
    public class ATADeviceInfo
    {
        private IdSector __IdBlock;

        public ATADeviceInfo(IdSector IdBlock)
        {
            __IdBlock = IdBlock;
        }

        /// <summary>
        /// Words 100-103 when the 48-bit address feature set is supported (word 83 bit 10),
        /// otherwise words 60-61.
        /// </summary>
        public ulong SectorCount
        {
            get
            {
                ushort[] w = __IdBlock.Words;
                if ((w[83] & 0x400) != 0)
                    return w[100] | (ulong)w[101] << 16 | (ulong)w[102] << 32 | (ulong)w[103] << 48;
                return w[60] | (ulong)w[61] << 16;
            }
        }

        /// <summary>
        /// 512 bytes unless word 106 is valid and says the logical sector is longer than 256
        /// words; then twice the word count of words 117-118.
        /// </summary>
        public uint SectorSize
        {
            get
            {
                ushort[] w = __IdBlock.Words;
                if ((w[106] & 0xC000) == 0x4000 && (w[106] & 0x1000) != 0)
                    return 2 * (w[117] | (uint)w[118] << 16);
                return 512;
            }
        }

        public string Model
        {
            get { return __String(27, 20); }
        }

        public string Serial
        {
            get { return __String(10, 10); }
        }

        /// <summary>
        /// ATA strings hold two characters a word, the first in the high byte.
        /// </summary>
        private string __String(int FirstWord, int WordCount)
        {
            StringBuilder Result = new StringBuilder();
            for (int i = FirstWord; i < FirstWord + WordCount; i++)
            {
                Result.Append((char)(__IdBlock.Words[i] >> 8));
                Result.Append((char)(__IdBlock.Words[i] & 0xFF));
            }
            return Result.ToString().Trim(' ', '\0');
        }
    }
}
