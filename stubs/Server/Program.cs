// The stand-in server: one program in place of the service's backend and its TeamTalk voice
// server, which cannot be had here. Started by `dotnet run --project stubs/Server`, it answers the
// backend's HTTP paths on http://localhost:<http port>/ and the voice server's on the loopback
// <voice port>, all in memory, until Enter is pressed or the process ends.
//   arguments: [--http-port N] [--voice-port N]   (defaults 18080 and 10333)
using System;
using System.IO;
using System.Threading;

namespace StandInServer
{
    public static class Program
    {
        /// <summary>Starts the voice server and the backend on the given ports (0: free ones).</summary>
        public static Backend Start(int httpPort, int voicePort, out VoiceServer voice)
        {
            voice = new VoiceServer(ChannelRecord.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "channels.json")));
            voice.Start(voicePort);
            var backend = new Backend(voice, httpPort);
            backend.Start();
            return backend;
        }

        public static void Main(string[] args)
        {
            int httpPort = 18080, voicePort = 10333;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--http-port") httpPort = int.Parse(args[i + 1]);
                if (args[i] == "--voice-port") voicePort = int.Parse(args[i + 1]);
            }
            VoiceServer voice;
            using (Backend backend = Start(httpPort, voicePort, out voice))
            using (voice)
            {
                Console.WriteLine("Backend: " + backend.BaseUrl);
                Console.WriteLine("Voice server: 127.0.0.1:" + voice.Port);
                Console.WriteLine("Enter stops the server.");
                if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
                Console.ReadLine();
            }
        }
    }
}
