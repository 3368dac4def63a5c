// Simulated hardware behind the FTD2XX_NET stand-in (FTDI.cs): USB adapters and what is plugged into
// them. FTD2XX_DEVICES lists the attached adapters, separated by spaces, each as SERIAL:KIND[:OPTION...]:
//   loopback                     programming adapter with its loopback plug (echoes what is written)
//   adapter                      programming adapter with nothing plugged in
//   1131, 1333, 2123, 22, 2425   serial encoder of that family
//   20                           SPI encoder behind an MPSSE adapter
// Encoder options: blank (identity never written), flat (no signal on the wave tracks), pos=N (raw
// 14-bit state position), turns=N, nozero (restarts on the zero command but keeps its old zero),
// busy (SPI: answers NOP but never its EEPROM reads). An adapter keeps its state for the life of the
// process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FTD2XX_NET
{
    internal static class Hardware
    {
        private static readonly Dictionary<string, Adapter> known = new Dictionary<string, Adapter>();

        public static List<Adapter> Attached()
        {
            var attached = new List<Adapter>();
            foreach (string entry in (Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = entry.Split(':');
                if (!known.TryGetValue(fields[0], out Adapter adapter))
                    known[fields[0]] = adapter = new Adapter(fields[0], fields[1], fields.Skip(2).ToArray(), known.Count + 3);
                attached.Add(adapter);
            }
            return attached;
        }
    }

    internal class Adapter
    {
        public string SerialNumber { get; private set; }
        public FTDI.FT_DEVICE Type { get; private set; }
        public string ComPort { get; private set; }
        public string Description { get; set; }
        public byte[] UserArea { get; set; }
        public List<byte> Received { get; private set; }

        private readonly bool loopback;
        private readonly SerialEncoder serialEncoder;
        private readonly SpiEncoder spiEncoder;
        private bool mpsse;
        private readonly List<byte> mpsseCommand = new List<byte>();
        private int bytesToClock;
        private bool chipSelected;

        public Adapter(string serialNumber, string kind, string[] options, int comNumber)
        {
            SerialNumber = serialNumber;
            ComPort = "COM" + comNumber;
            Description = "USB Serial Adapter";
            UserArea = new byte[0];
            Received = new List<byte>();
            Type = FTDI.FT_DEVICE.FT_DEVICE_232R;
            if (kind == "loopback" || kind == "adapter")
            {
                Type = FTDI.FT_DEVICE.FT_DEVICE_X_SERIES;
                loopback = kind == "loopback";
            }
            else if (kind == "20")
            {
                Type = FTDI.FT_DEVICE.FT_DEVICE_232H;
                spiEncoder = new SpiEncoder(new EncoderState(options));
            }
            else
                serialEncoder = new SerialEncoder(kind, new EncoderState(options));
        }

        public void Open()
        {
            Received.Clear();
            mpsse = false;
            mpsseCommand.Clear();
            bytesToClock = 0;
        }

        public void SetBitMode(byte bitMode)
        {
            // Mode 0x02 is the MPSSE engine; anything else leaves the UART.
            mpsse = bitMode == 0x02;
        }

        public void Receive(byte[] data)
        {
            if (mpsse)
                foreach (byte b in data)
                    RunMpsse(b);
            else if (loopback)
                Received.AddRange(data);
            else if (serialEncoder != null)
            {
                // Each write is one whole command, answered at once with its reply and "\r".
                string reply = serialEncoder.Answer(Encoding.ASCII.GetString(data));
                Received.AddRange(Encoding.ASCII.GetBytes(reply + "\r"));
            }
        }

        // The MPSSE commands the SPI link uses: 0x80 sets the low pins (chip select is pin 3, active
        // low), 0x86 sets the clock divisor, 0x8A turns off divide-by-5, and 0x31 clocks length+1
        // bytes out and in. Every byte clocked while the chip is selected is one encoder exchange.
        private void RunMpsse(byte b)
        {
            if (bytesToClock > 0)
            {
                bytesToClock--;
                Received.Add(chipSelected && spiEncoder != null ? spiEncoder.Exchange(b) : (byte)0xFF);
                return;
            }
            mpsseCommand.Add(b);
            byte opcode = mpsseCommand[0];
            if (mpsseCommand.Count < (opcode == 0x80 || opcode == 0x86 || opcode == 0x31 ? 3 : 1))
                return;
            if (opcode == 0x80)
                chipSelected = (mpsseCommand[1] & 0x08) == 0;
            else if (opcode == 0x31)
                bytesToClock = mpsseCommand[1] + (mpsseCommand[2] << 8) + 1;
            else if (opcode != 0x86 && opcode != 0x8A)
                Received.AddRange(new byte[] { 0xFA, opcode });
            mpsseCommand.Clear();
        }
    }

    // What every encoder has: its shaft (a raw 14-bit position and the turn count), the zero set on it,
    // and the options it was attached with.
    internal class EncoderState
    {
        public int Raw = 0x0800;
        public int Turns = 5;
        public int Zero;
        public bool Blank;
        public bool Flat;
        public bool NoZero;
        public bool Busy;

        public EncoderState(string[] options)
        {
            foreach (string option in options)
            {
                string[] pair = option.Split('=');
                if (pair[0] == "pos") Raw = int.Parse(pair[1]) & 0x3FFF;
                if (pair[0] == "turns") Turns = int.Parse(pair[1]);
                Blank |= option == "blank";
                Flat |= option == "flat";
                NoZero |= option == "nozero";
                Busy |= option == "busy";
            }
        }

        public int Relative { get { return (Raw - Zero + 0x4000) & 0x3FFF; } }

        // 128 samples of a track: the coarse track has one period per turn, the fine track eight.
        public int Sample(int periods, int index)
        {
            return Flat ? 2048 : 2048 + (int)Math.Round(1500 * Math.Sin(2 * Math.PI * periods * index / 128.0));
        }
    }

    // A serial encoder's firmware. EEPROM fields are written with "u"+address+hex bytes and read with
    // "e"+address+byte count; wave memory is read with "j"+bank+address+byte count; the rest are
    // one-letter commands. Every reply is hex text.
    internal class SerialEncoder
    {
        private const int Model = 0x01, DateCode = 0x03, Factory = 0x05, ProgramDate = 0x06, Gui = 0x08, Poles = 0x0B, Zero = 0x15;

        // What each family holds when it leaves the factory, from address 0x00: revision, model, type,
        // date code (2), factory, program date (2), GUI, resolution (2), poles, resolution flags,
        // enabled checks, stored errors, blocking errors, protocol, old protocol, device variation,
        // RS485 address, data rate, zero offset (2).
        private static readonly Dictionary<string, string> factoryImages = new Dictionary<string, string>
        {
            { "1131", "05 31 11 1234 01 306F 10 0400 08 00 13 00 A0 00 00 00 00 00 0000" },
            { "1333", "07 33 13 1234 01 306F 10 1000 04 00 13 00 A0 00 00 00 00 00 0000" },
            { "2123", "12 21 A0 1234 01 306F 10 0000 00 00 00 00 00 01 01 01 54 0A 0000" },
            { "2425", "12 24 A0 1234 01 306F 10 0000 00 00 00 00 00 03 03 01 54 0A 0000" },
            { "22", "0C 2C A0 1234 01 306F 10 0000 00 00 00 00 00 05 05 02 00 00 0000" },
        };

        private readonly string deviceID;
        private readonly byte[] eeprom;
        private readonly EncoderState state;
        private bool calibration;
        private bool acquired;
        private bool coarsePending;

        public SerialEncoder(string family, EncoderState state)
        {
            if (!factoryImages.ContainsKey(family))
                throw new ArgumentException("Unknown device kind " + family);
            deviceID = family;
            this.state = state;
            eeprom = Hex(factoryImages[family].Replace(" ", ""));
            if (state.Blank)
                foreach (int address in new[] { Model, Model + 1, DateCode, DateCode + 1, Factory, ProgramDate, ProgramDate + 1, Gui })
                    eeprom[address] = 0xFF;
        }

        private static byte[] Hex(string text)
        {
            return Enumerable.Range(0, text.Length / 2).Select(i => byte.Parse(text.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
        }

        public string Answer(string command)
        {
            switch (command)
            {
                case "x": return "";
                case "c": calibration = true; return "";
                case "i": return deviceID;
                case "r": calibration = acquired = false; return "";
                case "z":
                    // The zero is stored and the encoder restarts.
                    if (!state.NoZero)
                    {
                        state.Zero = state.Raw;
                        eeprom[Zero] = (byte)(state.Raw >> 8);
                        eeprom[Zero + 1] = (byte)state.Raw;
                    }
                    calibration = false;
                    return "";
                case "a": return HallSensors().ToString("X2");
                // The 22 family reports the position from its own zero; the others report it raw.
                case "p": return (deviceID == "22" ? state.Relative : state.Raw).ToString("X4");
                case "n": return (state.Turns & 0x3FFF).ToString("X4");
                case "q": acquired = calibration; return "";
                case "v": return "";
                case "y": return acquired ? "01" : "00";
                case "s": coarsePending = true; return Math.Abs(FineAtShaft - CoarseAtShaft).ToString("X4");
                case "k":
                    // The first coarse reading after a residual request is not ready yet.
                    string coarse = coarsePending ? "FFAF" : CoarseAtShaft.ToString("X4");
                    coarsePending = false;
                    return coarse;
                case "f": return FineAtShaft.ToString("X4");
            }
            try
            {
                if (command.StartsWith("e"))
                {
                    int address = Convert.ToInt32(command.Substring(1, 2), 16), count = Convert.ToInt32(command.Substring(3, 2), 16);
                    return string.Concat(Enumerable.Range(address, count).Select(a => (a < eeprom.Length ? eeprom[a] : 0xFF).ToString("X2")));
                }
                if (command.StartsWith("u"))
                {
                    byte[] values = Hex(command.Substring(3));
                    int address = Convert.ToInt32(command.Substring(1, 2), 16);
                    if (calibration)
                        for (int i = 0; i < values.Length && address + i < eeprom.Length; i++)
                            eeprom[address + i] = values[i];
                    return "";
                }
                if (command.StartsWith("j"))
                    return state.Sample(command.Substring(1, 2) == "03" ? 1 : 8, Convert.ToInt32(command.Substring(3, 2), 16) / 2).ToString("X4");
            }
            catch (FormatException)
            {
            }
            return "?";
        }

        private int CoarseAtShaft { get { return state.Sample(1, state.Relative * 128 / 0x4000); } }
        private int FineAtShaft { get { return state.Sample(8, state.Relative * 128 / 0x4000); } }

        // Port A carries the commutation sensors: U on bit 0, V on bit 7, W on bit 6. They step through
        // six sectors per pole pair; sector 0 (U=1, V=0, W=1) starts at the zero.
        private int HallSensors()
        {
            int[] sectors = { 0x41, 0x01, 0x81, 0x80, 0xC0, 0x40 };
            int polePairs = Math.Max(1, eeprom[Poles] / 2);
            return sectors[state.Relative * polePairs * 6 / 0x4000 % 6];
        }
    }

    // An SPI encoder: each byte clocked in is answered with the byte it had queued before (NOP reply
    // 0x5A when nothing is queued). 0xA5 is NOP, 0x3C enters calibration mode, 0x52 loc x reads and
    // 0x57 loc value writes an EEPROM byte, 0x50 reads the position and 0x5F sets the zero.
    internal class SpiEncoder
    {
        // Revision, model, date code (2), GUI, program date (2), resolution code, control data.
        private readonly byte[] eeprom = { 0x03, 0x03, 0x12, 0x34, 0x10, 0x30, 0x6F, 0xA2, 0x0B };
        private readonly Queue<byte> replies = new Queue<byte>();
        private readonly List<byte> frame = new List<byte>();
        private readonly EncoderState state;
        private bool calibration;

        public SpiEncoder(EncoderState state)
        {
            this.state = state;
            if (state.Blank)
                foreach (int address in new[] { 1, 2, 3, 4, 5, 6 })
                    eeprom[address] = 0xFF;
        }

        public byte Exchange(byte received)
        {
            byte reply = replies.Count > 0 ? replies.Dequeue() : (byte)0x5A;
            if (frame.Count > 0 || received == 0x52 || received == 0x57)
                frame.Add(received);
            else if (received == 0x3C)
                calibration = true;
            else if (received == 0x50)
                Queue(0x50, (byte)(state.Relative >> 8), (byte)state.Relative);
            else if (received == 0x5F)
            {
                state.Zero = state.Raw;
                Queue(0x57);
            }
            if (frame.Count == 3)
            {
                if (frame[0] == 0x52)
                {
                    if (!state.Busy)
                        Queue(0x52, frame[1] < eeprom.Length ? eeprom[frame[1]] : (byte)0xFF);
                }
                else
                {
                    if (calibration && frame[1] < eeprom.Length)
                        eeprom[frame[1]] = frame[2];
                    Queue(0x57);
                }
                frame.Clear();
            }
            return reply;
        }

        private void Queue(params byte[] bytes)
        {
            foreach (byte b in bytes)
                replies.Enqueue(b);
        }
    }
}
