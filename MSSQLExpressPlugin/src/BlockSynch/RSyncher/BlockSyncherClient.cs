using System;
using System.IO;
using System.Security.Cryptography;


using Welmelio.Common.Communication;
using System.Xml;


namespace MSSQLExpressPlugin.BlockSynch.RSyncher
{
    /// <summary>
    /// Statistics for the complete block sync operation. Used when measuring performance.
    /// </summary>
    class Statistics
    {
        public long bytesread;        // How many bytes were read during the synchronization.
        public long bytessent;        // How many bytes were sent.
        public long bytessaved;       // How many bytes were spared.
        public long blockssent;       // How many blocks were sent.
        public long blockssaved;      // How many blocks were saved.
        public long milliseconds;     // How long the operation took.

        public Statistics() { }

        // Copy constructor.
        public Statistics(Statistics s)
        {
            this.bytesread = s.bytesread;
            this.bytessent = s.bytessent;
            this.bytessaved = s.bytessaved;
            this.blockssent = s.blockssent;
            this.blockssaved = s.blockssaved;
            this.milliseconds = s.milliseconds;
        }

    }

    class BlockSyncher
    {
        /// <summary>
        /// The blocksize for the block syncher.
        /// </summary>
        public const int BLOCKSIZE = 32768;
        
        public void go( RSyncherCallback delegates, Stream ifs, out Statistics statistics )
        {
            // Counter used to calculate the elapsed time.
            long clockstart = System.Environment.TickCount;

            // This is the data buffer, we use it as a ring buffer.
            // The buffer size is really the <buffer size in bytes>*2 so that
            // we can extract byte arrays directly from it.
            byte[] data = new byte[65536];

            // This is the amount of bytes in the data window. Window size <= BLOCKSIZE.
            int datalen = 0;

            // This is the offset for the data window.
            int offset = 0;

            // This buffer is used to feed the Callback with blocks. It is sent when it is
            // either filled, or when it no longer is needed.
            // The buffer will (almost) always have a data. It will be empty only in the rare
            // situations when the infile was so small we didn't get any unmatched bytes.
            // This happens when the infile is smaller in size than the smallest possible block.
            byte[] blockbuf = new byte[BLOCKSIZE];
            int blockbufdata = 0;

            // No more data.
            bool eof = false;

            // Statistics.
            Statistics S = new Statistics();
            SmallSum shortchecksum = new SmallSum();

            // For each byte we read, place them in the holding buffer. This buffer
            // will hold as many bytes as we need to maintain our full window.
            while ( !eof || datalen > 0 || blockbufdata > 0 )
            {
                // First read what bytes we need to maintain our full window.
                bool datafound = false;
                // Refills the window up to BLOCKSIZE bytes, one byte per pass; after a match or at
                // the start this reads a whole block.
                while ( datalen < BLOCKSIZE )
                {
                    int nextbyte = ifs.ReadByte();
                    if ( nextbyte == -1 )
                    {
                        // Once eof is set the outer loop keeps running until both the window and
                        // blockbuf are drained.
                        eof = true;
                        datafound = true;
                        break;
                    }

                    // Positions wrap modulo BLOCKSIZE, so offset must stay below BLOCKSIZE plus
                    // the window length for index to land in the first half of data.
                    int index = (datalen + offset) % BLOCKSIZE;
                    // Each byte is also stored BLOCKSIZE further on, so a window starting at any
                    // offset up to BLOCKSIZE can be read as one contiguous run of data without
                    // wrapping.
                    int mirrorIndex = index + BLOCKSIZE;

                    // First roll the checksums.
                    shortchecksum.move( data[index], (byte)nextbyte );
                    
                    // Roll the data as well.
                    data[index] = (byte)nextbyte;
                    data[mirrorIndex] = (byte)nextbyte;
                    datalen++;

                    // Add the statistics.
                    S.bytesread++;
                }

                // Reset the offset for our window if it has grown larger than what we
                // normally should.
                if ( offset > BLOCKSIZE )
                {
                    offset = offset - BLOCKSIZE;
                }

                // If we got a last small block we need to recalculate the submitted checksums.
                // If we didn't get a last size block, we still need to recalculate the checksums
                // when our block size isn't 100 %.
                // This happens when we've not got a full block, and after a match, whose refill
                // (offset back at 0) rolled the old bytes out in buffer, not window, order.
                if ( datafound || offset == 0 || datalen != shortchecksum.blocksize || datalen != BLOCKSIZE )
                {
                    shortchecksum.calculateSmallChecksum( data, offset, datalen );
                }

                // 3. Check small checksum and large checksum.
                bool large = false;
                IBlock block = null;
                IBlock bufferedBlock = null;
                // The cheap small sum filters candidates first; the MD5 sum is only computed when
                // the small sum is already known.
                if ( delegates.checkSmallSum( shortchecksum.checksum ) )
                {
                    if ( (block = delegates.findBlock(shortchecksum.checksum, calculateLargeChecksum( data, offset, datalen ))) != null )
                    {
                        large = true;
                    }

                }
                
                // 4. If there is unmatched data send it to the callbacks and place the the last
                // byte in the write buffer. Add the bytes to the statistics.
                if ( large || datalen == 0 || blockbufdata >= BLOCKSIZE )
                {
                    if ( blockbufdata > 0 )
                    {
                        // There seems to be a need to re-evaluate the checksum/largchecksum at this point
                        long a_smallsum = SmallSum.onlyCalculateSmallChecksum( blockbuf, 0, blockbufdata );
                        string a_largesum = calculateLargeChecksum( blockbuf, 0, blockbufdata);

                        // An unmatched run may still equal a stored block, and in that case it is
                        // reused instead of being written again.
                        bufferedBlock = delegates.findBlock(a_smallsum, a_largesum);

                        // We didn't find the block, so we create it.
                        if ( bufferedBlock == null )
                        { 
                            bufferedBlock = delegates.createBlock( blockbuf, blockbufdata, a_smallsum, a_largesum );
                            S.bytessent += blockbufdata;
                            S.blockssent++;
                        }
                        else
                        {
                            // We found a matching block.
                            S.bytessaved += blockbufdata;
                            S.blockssaved++;
                        }

                        delegates.addBlock(bufferedBlock);
                        blockbufdata = 0;
                    }
                }

                // 5. If the resulting checksums matched we put the Called block in the delegate. Then update the statistics.
                // Finally empty out the bytes in the window.
                if ( large )
                {
                    delegates.addBlock(block);
                    S.bytessaved += datalen;
                    S.blockssaved++;

                    // Zero out data so we don't get matches on the empty data.
                    datalen = 0;
                    offset = 0;
                }
                // 6. Else copy the bytes to the write buffer, add to the statistics.
                else if ( datalen > 0 ) 
                {
                    // With no match the window slides one byte: its first byte goes to blockbuf
                    // and the next refill reads one more byte.
                    blockbuf[blockbufdata] = data[offset];
                    blockbufdata++;
                    datalen--;
                    offset += 1;
                }

                // 7. Adjust statistics.
                S.milliseconds = System.Environment.TickCount - clockstart;
            }
            statistics = S;
        }


        /// <summary>
        /// This method calculates a large checksum for the given bytes. 
        /// The given byte array is not the same as in buff above, since instead we send in an 
        /// offset and the current buffer size.
        /// </summary>
        /// <param name="nextbuf">The next buffer</param>
        /// <returns>The large checksum.</returns>
        private string calculateLargeChecksum( byte[] nextbuf, int offset, int count )
        {
            // If we're lacking large crypto algorithms for your platform, you can change this class to use
            // another one here, but it has to have a 128-bit digest mode.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(nextbuf, offset, count);

            // The digest is formatted as two decimal numbers separated by a hyphen.

            string result = null;
            ulong present = 0;
            int packedBytes = 0;
            foreach ( byte b in hash )
            {
                // Bytes are packed big-endian into a ulong, 8 bytes per number, so a 16-byte
                // digest gives two decimal numbers joined by "-".
                present = (present * 0x100) + b;
                if ( (packedBytes = packedBytes + 1) == 8 )
                {
                    result = string.Concat(present);
                    present = 0;
                }
                else if ( (packedBytes % 8) == 0 )
                {
                    result = string.Concat(result, "-", present);
                    present = 0;
                }
            }
            return result;
        }


        /// <summary>
        /// This will restore the given blocks to the given file.
        /// </summary>
        /// <param name="del">The retriever of block data</param>
        /// <param name="blocks">A list of blocks.</param>
        /// <param name="fs">The output stream where blocks are restored.</param>
        /// <param name="pcb">A progresscallback to communicate the restore progress with</param>
        internal void restoreBlocks( RSyncherCallback del, XmlNodeList blocks, Stream fs, ProgressCallback pcb )
        {
            int count = 0;
            // Progress is reported about 1000 times and the stream flushed about 20 times per
            // restore; both step sizes are at least 1 so the modulo never divides by zero.
            int blocksize = blocks.Count/1000;
            int flushsize = blocks.Count/20;
            if (blocksize < 1)
            {
                blocksize = 1;
            }

            if (flushsize < 1)
            {
                flushsize = 1;
            }

            foreach (XmlNode e in blocks)
            {
                count++;
                del.restoreBlock(fs, e);

                // Must not call it too often the cost is high.
                if (pcb != null && count % blocksize == 0)
                {
                    if ( pcb((float)count/blocks.Count) == false )
                    {
                        return;
                    }
                }

                // Flush now and then.
                if (count % flushsize == 0)
                {
                    fs.Flush();
                }
            }
            if (pcb != null)
            {
                // Full progress is reported only when the loop ran to the end without being
                // cancelled.
                pcb(1f);
            }
        }
    }



    /// <summary>
    /// THis class calculates the small checksum of input bytes (or just creates it directly).
    /// The (size + byte number) are appended on the front of each byte.
    /// This class are stateful, with the sum currently calculated.
    /// Usage: Calculate <checksum> with <size> amount of bytes 
    ///        Move with one byte at a time (byte out + byte in) and the
    /// </summary>
    class SmallSum
    {
        public uint checksum
        {
            get { return this.s; }
        }

        public int blocksize
        {
            get { return this.size; }
        }

        public SmallSum() { }

        uint a, b;
        uint s;
        int size;
        void updateS()
        {
            // Packs both halves into one value; for example a = 2 and b = 3 gives 2 + 3 * 65535 =
            // 196607.
            this.s = ((this.a % 65535) + ((this.b % 65535) * 65535));
        }

        /// <summary>
        /// Calculates the small checksum for full block. Does not calculate it for a part of one.
        /// </summary>
        /// <param name="ubuf">The data to calculate the small sum for.</param>
        /// <returns>THe small sum.</returns>
        public static uint onlyCalculateSmallChecksum( byte[] ubuf, int offset, int len )
        {
            uint _a = 0;
            uint _b = 0;
            uint _s = 0;

            _a = _b = 0;

            for ( int i = 0; i < len; i++ )
            {
                // Bytes are read as signed values, and move must do the same or rolled and fresh
                // sums will differ.
                _a = (uint)(_a + (sbyte)(ubuf[i + offset]));
                _b += _a;
            }
            // Both halves are cut to 16 bits so the result is the same as after a series of move
            // calls.
            _a = _a & 0xffff;
            _b = _b & 0xffff;

            _s = ((_a % 65535) + ((_b % 65535) * 65535));
            return _s;
        }
        
        /// <summary>
        /// Calculates the small checksum.
        /// </summary>
        /// <param name="ubuf">THe data to calculate the small checksum of</param>
        public void calculateSmallChecksum(byte[] ubuf, int offset, int len)
        {
            a = b = 0;

            int i;
            for ( i = 0; i < len; i++ )
            {
                a = (uint)(a + (sbyte)(ubuf[i+offset]));
                b += a;
            }
            a = a & 0xffff;
            b = b & 0xffff;

            // The window length is stored because move subtracts size times the byte that leaves.
            size = len;
            updateS();
        }

        /// <summary>
        /// Rolls the checksum one byte forward.
        /// cout becomes cin and the checksum recalculated.
        /// </summary>
        /// <param name="cout">Byte to move out.</param>
        /// <param name="cin">Byte to move in.</param>
        public void move( byte cout, byte cin )
        {
            a = ((uint)(a - ((sbyte)cout) + ((sbyte)cin)));
            // Uses the new a, which already includes the incoming byte, as the rolling rule
            // requires.
            b = ((uint)(b - (size * (sbyte)cout) + a));

            a = (a & 0xffff);
            b = (b & 0xffff);

            updateS();
        }

        public override string ToString()
        {
            return "a:" + this.a + ", " + "b:" + this.b + ", checksum:" + this.checksum;
        }
    }
}
