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
            var reader = new MFReader(args[0], code =>
            {
                Console.WriteLine("reader: " + code);
                controller.Pass();
            });
            controller.SubscribeOnKeyFound(code =>
            {
                Console.WriteLine("controller: " + code);
                controller.Pass();
            });
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            reader.Dispose();
            controller.Dispose();
        }
    }
}
