// Starts the stand-in for the plant's web service server: PORT DATAFILE USER PASSWORD.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace WaWebServiceStub
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: PORT DATAFILE USER PASSWORD");
                return 1;
            }
            List<PlantProject> projects = JsonConvert.DeserializeObject<List<PlantProject>>(File.ReadAllText(args[1]));
            PlantServer server = new PlantServer(projects, args[2], args[3]);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("plant web service stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
