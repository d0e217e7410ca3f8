using System;

namespace ZalroTor
{
    /// <summary>
    /// IMA (DVI) ADPCM codec, 4 bits a sample, against 8 kHz 16-bit mono little-endian PCM.
    /// The first sample of a byte is in its high nibble.
    /// </summary>
    internal class Adpcm_code
    {
        /// <summary>
        /// Indexed by the whole 4-bit code, sign bit included, so codes 8-15 repeat the step
        /// changes of 0-7.
        /// </summary>
        private static readonly int[] index_table = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        private static readonly int[] step_table = {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
            50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
            337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767 };

        /// <summary>
        /// true: ADPCM -> PCM; false: PCM -> ADPCM
        /// </summary>
        private bool IsDecode;

        /// <summary>
        /// predictor and step index, carried over from frame to frame
        /// </summary>
        private int predicted;
        private int step_index;

        public Adpcm_code(bool isdecode)
        {
            IsDecode = isdecode;
            // Encoder and decoder must start from the same predictor and index, or every later
            // sample drifts.
            Reset();
        }

        public void Reset()
        {
            predicted = 0;
            step_index = 0;
        }

        /// <summary>
        /// decode: length ADPCM bytes -> 4 * length PCM bytes;
        /// encode: length PCM bytes -> length / 4 ADPCM bytes.
        /// </summary>
        public byte[] Code(byte[] frame, int length)
        {
            if (IsDecode)
            {
                byte[] pcm = new byte[length * 4];
                for (int i = 0; i < length; i++)
                {
                    short high = Decode_sample(frame[i] >> 4);
                    short low = Decode_sample(frame[i] & 0x0F);

                    pcm[4 * i] = (byte)high;
                    pcm[4 * i + 1] = (byte)(high >> 8);
                    pcm[4 * i + 2] = (byte)low;
                    pcm[4 * i + 3] = (byte)(low >> 8);
                }
                return pcm;
            }
            else
            {
                // Each ADPCM byte carries two 16-bit samples (4 PCM bytes); 1 to 3 trailing PCM
                // bytes are dropped.
                byte[] adpcm = new byte[length / 4];
                for (int i = 0; i < adpcm.Length; i++)
                {
                    int high = Encode_sample((short)(frame[4 * i] | (frame[4 * i + 1] << 8)));
                    int low = Encode_sample((short)(frame[4 * i + 2] | (frame[4 * i + 3] << 8)));

                    adpcm[i] = (byte)((high << 4) | low);
                }
                return adpcm;
            }
        }

        private short Decode_sample(int code)
        {
            int step = step_table[step_index];

            // The decoded difference is step/8 plus step, step/2 and step/4 for each set magnitude
            // bit. With step 16 and code 7: 2 + 16 + 8 + 4 = 30.
            int diff = step >> 3;
            if ((code & 4) != 0) diff += step;
            if ((code & 2) != 0) diff += step >> 1;
            if ((code & 1) != 0) diff += step >> 2;

            predicted += ((code & 8) != 0) ? -diff : diff;
            // Clamps to 16 bits so the short cast on return never wraps.
            predicted = Math.Max(short.MinValue, Math.Min(short.MaxValue, predicted));

            // 88 is the last index of step_table's 89 entries, so the next lookup stays in range.
            step_index = Math.Max(0, Math.Min(88, step_index + index_table[code]));

            return (short)predicted;
        }

        private int Encode_sample(short sample)
        {
            int step = step_table[step_index];

            int diff = sample - predicted;
            int code = 0;
            if (diff < 0)
            {
                code = 8;
                diff = -diff;
            }
            // Greedy split of |diff| into step, step/2 and step/4. With step 16 and diff 27: 27 >=
            // 16 sets 4 (11 left), 11 >= 8 sets 2 (3 left), 3 < 4 leaves bit 1 clear, so code 6.
            if (diff >= step) { code |= 4; diff -= step; }
            if (diff >= step >> 1) { code |= 2; diff -= step >> 1; }
            if (diff >= step >> 2) { code |= 1; }

            //the encoder follows the decoder's predictor and step index
            Decode_sample(code);

            return code;
        }
    }
}
