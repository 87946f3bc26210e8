/*
 * Turns NTFS structures found by the scanner into parsed MFT entries for IMFTEntryEnumerator
 * consumers. EnumEntries keeps only structures validated as MFT records, reads one default-size
 * MFT entry at each one's byte offset, and yields each entry that parses, tagged with its sector
 * number.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    // NTFS MFT enumerator, implements IMFTEntryEnumerator interface for the Scanner
    public class ScannerMFTEnumerator : IMFTEntryEnumerator
    {
        private FSScannerContext __Context;
        private UInt32 __SectorSize;

        public ScannerMFTEnumerator(FSScannerContext Context, UInt32 SectorSize)
        {
            __SectorSize = SectorSize;
            __Context = Context;
        }

        public IEnumerable<NTFSFileEntry> EnumEntries()
        {
            Segment s = new Segment(CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
            foreach (FSStructure fsds in __Context.EnumStructures(EStructureClass.NTFS))
            {
                if (!(fsds.GetValidator(__Context) is MFTRecordValidator))
                    continue;

                UInt64
                    StructOffset = fsds.Sector;

                // Sector times sector size gives the byte offset; widening to UInt64 first keeps
                // the product from overflowing 32 bits.
                StructOffset *= __SectorSize;

                __Context.Space.ReadData(StructOffset, (uint)s.Size, s);

                NTFSFileEntry nfe = null;

                // Records whose parsing throws are skipped, not yielded.
                try
                {
                    nfe = new NTFSFileEntry(s, __SectorSize, true, CommonConstants.NTFS_MFT_REF_UNKNOWN);
                    nfe.Tag = fsds.Sector;
                }
                catch
                {
                }

                if (nfe != null)
                    yield return nfe;
            }
        }
    }
}
