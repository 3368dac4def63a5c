using System;
using FTD2XX_NET;

namespace PriveTix
{
    public class FTDIResources
    {
        public class FT_DEVICE_TYPE
        {
            public FT_DEVICE_TYPE(string name, bool uart, bool mpsse)
            {
                FT_DEVICE_TYPE_NAME = name;
                UART = uart;
                MPSSE = mpsse;
            }
            /// <summary>
            /// The FTDI.FT_DEVICE name of the chip.
            /// </summary>
            public string FT_DEVICE_TYPE_NAME { get; private set; }
            public bool UART { get; private set; }
            public bool MPSSE { get; private set; }
        }

        /// <summary>
        /// The chips in the order of FTDI.FT_DEVICE. Serial encoders are probed on UART-only chips and
        /// SPI encoders on MPSSE chips; entry 4 is the default for a chip not listed.
        /// </summary>
        public static readonly FT_DEVICE_TYPE[] FT_DEVICE_TYPE_LIST =
        {
            new FT_DEVICE_TYPE("FT_DEVICE_UNKNOWN", false, false),
            new FT_DEVICE_TYPE("FT_DEVICE_BM", true, false),
            new FT_DEVICE_TYPE("FT_DEVICE_232H", true, true),
            new FT_DEVICE_TYPE("FT_DEVICE_2232H", true, true),
            new FT_DEVICE_TYPE("FT_DEVICE_232R", true, false),
            new FT_DEVICE_TYPE("FT_DEVICE_X_SERIES", true, false),
        };

        public class FTDIException : Exception
        {
            public FTDIException(FTDI.FT_STATUS status) : base(status.ToString()) { }
        }

        /// <summary>
        /// MPSSE commands and the SPI pins: SK on pin 0, DO on pin 1, DI on pin 2 and chip select,
        /// active low, on pin 3.
        /// </summary>
        public class FTDIDefines
        {
            public static byte MPSSE_CMD_SET_DATA_BITS_LOWBYTE { get { return 0x80; } }
            public static byte MPSSE_SET_CLOCK_FREQUENCY_CMD { get { return 0x86; } }
            public static byte SPI_CLK_DIV_DISABLE { get { return 0x8A; } }
            /// <summary>
            /// Bytes in and out, MSB first: out on the falling edge, in on the rising edge.
            /// </summary>
            public static byte MPSSE_CMD_DATA_BYTES_IN_POS_OUT_NEG_EDGE { get { return 0x31; } }
            public static byte SPI_PIN_MODES { get { return 0x0B; } }
            public static byte SPI_PIN_INITIAL_STATES { get { return 0x08; } }
            public static byte SPI_CS_LO { get { return 0x00; } }
            public static byte SPI_CS_HI { get { return 0x08; } }
        }
    }
}
