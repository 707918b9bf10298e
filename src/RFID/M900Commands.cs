/*
 * Holds the reader's command frames as space-separated hex strings; M900Device.Send strips the
 * spaces and turns each pair of digits into one byte before writing the frame to the serial port.
 */
using System;

namespace IDTEST500.RFID
{
    class M900Commands
    {
        public const string GET_FIRMWARE_VERSION = "50 00 00 04 54";
        /// <summary>
        /// The trailing space here does no harm, because Send removes all spaces before converting.
        /// </summary>
        public const string GET_SERIALNUMBER = "50 00 00 05 55 ";
        public const String READ_UID = "50 00 02 22 40 52 62";
        public const String RATS = "50 00 00 2A 7A";
        /// <summary>
        /// Each constant is a complete fixed frame, and HexToByte reads two digits per byte, so any
        /// edit must keep an even digit count once spaces are removed.
        /// </summary>
        public const String AUTHENTICATE = "50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0";
        public const String ADD_APPLICATION = "50 00 05 86 12 34 56 0E 01 AC";
        public const String SELECT_APPLICATION = "50 00 03 89 12 34 56 AA";
        public const String SELECT_BASE_LEVEL_APPLICATION = "50 00 03 89 00 00 00 DA";
        public const String DELETE_APPLICATION = "50 00 03 87 12 34 56 A4";

        public const String ADD_FILE = "50 00 06 8F 00 00 EE EE 40 00 99";
        public const String WRITE_FILE = "50 00 0A 96 00 00 00 00 04 00 12 34 56 78 C0";
        public const String READ_FILE = "50 00 06 95 00 00 00 00 04 00 C7";
        public const String DELETE_FILE = "50 00 02 94 00 00 C6";
        public const String FORMAT = "50 00 00 8A DA";
    }
}
