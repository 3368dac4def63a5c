// A caller of the library: lists the programming adapters, connects the encoder class named on the
// command line (for example ELREVAN2123), prints what it read and its position, and zeroes it.
using System;
using PriveTix;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // If the adapters cannot be listed, the program prints the reason and exits with 1
            // before any encoder is created.
            if (!ProgrammingModule.ListSerialNumbers(out string error, out string[] serialNumbers))
            {
                Console.WriteLine(error);
                return 1;
            }
            Console.WriteLine("Adapters: " + string.Join(", ", serialNumbers));

            // With no argument, ELREVAN1131 is used.
            string name = args.Length > 0 ? args[0] : "ELREVAN1131";
            // The class is found by name in the library's assembly. GetType with true throws if no
            // such type exists, and the cast throws if the type is not an IAMTEncoder. The using
            // block disposes the encoder on every exit, including the early return below.
            using (var encoder = (IAMTEncoder)Activator.CreateInstance(typeof(IAMTEncoder).Assembly.GetType("PriveTix." + name, true)))
            {
                // A false result means no encoder answered. A missing identity does not stop the
                // run: it is only flagged on the adapter line.
                if (!encoder.Initialize(out error, out bool identityPresent))
                {
                    Console.WriteLine(name + ": no encoder found. " + error);
                    return 1;
                }
                Console.WriteLine(name + " on adapter " + encoder.FTDISerialNumber + (identityPresent ? "" : " (identity incomplete)"));
                Console.WriteLine("  Model " + encoder.Model + ", resolution " + encoder.Resolution + ", date code " + encoder.DateCode + ", factory " + encoder.Factory);
                Console.WriteLine("  Firmware " + encoder.ProgrammedRevision + ", GUI " + encoder.GUIVersion + ", programmed " + encoder.ProgramDate.ToString("yyyy-MM-dd"));
                PrintPosition(encoder);
                // Zeroing comes after PrintPosition, so the position shown is the one from before
                // the new zero.
                bool zeroed = encoder.SetZero(out error);
                Console.WriteLine("  Zero set: " + zeroed + (error == "" ? "" : " (" + error + ")"));
            }
            return 0;
        }

        private static void PrintPosition(IAMTEncoder encoder)
        {
            string error;
            int position;
            // GetPosition is called through each family's own class. An encoder that matches none
            // of these cases prints no position line at all.
            switch (encoder)
            {
                case ELREVAN20 spi: position = spi.GetPosition(out error); break;
                case ELREVAN2123 absolute: position = absolute.GetPosition(out error); break;
                case ELREVAN22 absolute: position = absolute.GetPosition(out error); break;
                case ELREVAN2425 absolute: position = absolute.GetPosition(out error); break;
                default: return;
            }
            // An empty error string means the read succeeded, so nothing is added after the
            // number.
            Console.WriteLine("  Position " + position + (error == "" ? "" : " (" + error + ")"));
        }
    }
}
