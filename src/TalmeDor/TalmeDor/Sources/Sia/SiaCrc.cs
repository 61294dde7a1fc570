namespace TalmeDor.Sources.Sia
{
    /// <summary>
    /// CRC-16 calculators for SIA DC-09 protocol.
    /// Offers a CRC-16 with polynomial 0x1021 and the ARC CRC-16 (reversed polynomial 0xA001).
    /// </summary>
    public static class SiaCrc
    {
        /// <summary>
        /// Calculate CRC-16 (polynomial 0x1021, initial value 0) for the given data.
        /// </summary>
        public static ushort Calculate(string data)
        {
            // ASCII encoding turns non-ASCII characters into '?' before the CRC is taken.
            return Calculate(System.Text.Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// Calculate CRC-16 (polynomial 0x1021, initial value 0) for the given bytes.
        /// </summary>
        public static ushort Calculate(byte[] data)
        {
            // The register starts at zero, so empty input gives 0x0000.
            ushort crc = 0x0000;
            foreach (var b in data)
            {
                // Each byte enters the top 8 bits and is processed most significant bit first; the
                // casts drop bits shifted past bit 15.
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc <<= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Calculate ARC CRC-16 for the given data.
        /// </summary>
        public static ushort CalculateArc(string data)
        {
            return CalculateArc(System.Text.Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// Calculate ARC CRC-16 for the given bytes.
        /// Uses the reflected (inverted) CRC algorithm.
        /// </summary>
        public static ushort CalculateArc(byte[] data)
        {
            ushort crc = 0x0000;
            foreach (var b in data)
            {
                // The reflected form feeds each byte into the low 8 bits and shifts right, least
                // significant bit first.
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Format CRC pattern for DC-09 protocol (CCCC - generic pattern).
        /// </summary>
        public static string ToSiaFormat(ushort crc)
        {
            // Four uppercase hex digits, zero-padded: 0x1A becomes "001A".
            return crc.ToString("X4");
        }
    }
}
