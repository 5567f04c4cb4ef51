/*
 * Command-line tool that loads an XNB text dictionary from the first argument, prints its key type
 * and then each entry as key, tab, value, and, when a second path is given, saves the loaded
 * dictionary there through XNA.Compress.
 */
using System;
using System.IO;
using XnbDecoder;

namespace XnbText
{
    class Program
    {
        // XnbText <in.xnb> [<out.xnb>]: prints the text dictionary of in.xnb, and writes it back, compressed, to out.xnb.
        static int Main(string[] args)
        {
            // Exit codes: 2 for a missing argument, 1 when the input cannot be opened or parsed, 0
            // otherwise.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: XnbText <in.xnb> [<out.xnb>]");
                return 2;
            }

            XNA.ReadXNB_TEXT xnb;
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(args[0])))
                    xnb = new XNA.ReadXNB_TEXT(reader);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            Console.WriteLine(xnb.isType);
            foreach (var text in xnb.texts)
                Console.WriteLine(text.Key + "\t" + text.Value);

            if (args.Length > 1)
                XNA.Compress(new BinaryWriter(File.Create(args[1])), xnb);
            return 0;
        }
    }
}
