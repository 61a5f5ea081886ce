/*
 * Computes the standard CRC-32 checksum of a stream, table-driven with the reflected polynomial,
 * and can copy every byte it reads to a second stream. The constructor builds the 256-entry lookup
 * table once. Each GetCrc32AndCopy call then reads the input in 8 KiB blocks, folds each byte into
 * a running value and records the total byte count in TotalBytesRead.
 */
namespace AutoUpdate 
{
    using System.IO;
    using System.Security.Cryptography;

    public class CRC32
    {
        private uint[] crc32Table;
        private const int BUFFER_SIZE = 0x2000; //8192 bytes
        /// <summary>
        /// Reset at the start of every GetCrc32AndCopy call, so it only counts the stream of the
        /// latest call.
        /// </summary>
        private int _TotalBytesRead = 0;
        public int TotalBytesRead
        {
            get { return _TotalBytesRead; }
        }
        public uint GetCrc32(Stream input)
        {            
            return GetCrc32AndCopy(input, null);
        }

        public uint GetCrc32AndCopy(Stream input, Stream output)
        {
            unchecked
            {
                uint crc32Result = 0xFFFFFFFF;
                byte[] buffer = new byte[BUFFER_SIZE];
                int readSize = BUFFER_SIZE;

                _TotalBytesRead = 0;

                int count = input.Read(buffer, 0, readSize);
                if (output != null) output.Write(buffer, 0, count);
                _TotalBytesRead += count;
                while (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // The low byte of the running value, XORed with the input byte, picks a
                        // table entry. The 0xFFFFFFFF start and the final inversion are the usual
                        // CRC-32 conditioning.
                        crc32Result = ((crc32Result) >> 8) ^ crc32Table[(buffer[i]) ^ ((crc32Result) & 0x000000FF)];				
                    }
                    count = input.Read(buffer, 0, readSize);
                    if (output != null) output.Write(buffer, 0, count);
                    _TotalBytesRead += count;
                }

                return ~crc32Result;
            }
        }

        
        public CRC32()
        {
            uint dwPolynomial = 0xEDB88320;

            crc32Table = new uint[256];

            unchecked
            {
                // Entry i is the remainder of the single byte i after eight shift-and-XOR steps,
                // so the main loop handles one byte per lookup instead of eight bit steps.
                for (uint i = 0; i < 256; i++)
                {
                    uint dwCrc = i;
                    for (uint j = 8; j > 0; j--)
                    {
                        if ((dwCrc & 1) == 1)
                        {
                            dwCrc = (dwCrc >> 1) ^ dwPolynomial;
                        }
                        else
                        {
                            dwCrc >>= 1;
                        }
                    }
                    crc32Table[i] = dwCrc;
                }
            }

        }
    }
}
