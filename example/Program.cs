/*
 * Console program that connects one card reader and one controller and opens the door for a key
 * from either source. Each key is printed with its source, and then the controller is told to let
 * the person pass. Both devices run until Enter is pressed.
 */
using System;
using System.Net;
using LormeDor.iiko.Front.HT;

namespace Example
{
    public static class Program
    {
        // Usage: Example.exe <reader port> <controller IP>
        public static void Main(string[] args)
        {
            var controller = new Z5RController(IPAddress.Parse(args[1]));
            // LetPass builds one handler per source label, and both handlers share the same
            // controller. So a key from the reader and a key from the controller each print a
            // labelled line and then call Pass.
            KeyFoundHandler LetPass(string source) => code =>
            {
                Console.WriteLine(source + ": " + code);
                controller.Pass();
            };
            var reader = new MFReader(args[0], LetPass("reader"));
            controller.SubscribeOnKeyFound(LetPass("controller"));
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            // The reader is disposed before the controller, so no reader key can call Pass on a
            // controller that is already disposed.
            reader.Dispose();
            controller.Dispose();
        }
    }
}
