// Stand-in for the cinema projectors (devices that cannot be had here). Each loopback address
// given on the command line is served as one projector on TCP port 5000, answering the text
// protocol as Alignment.DuoAlign sends and reads it. A projector reports itself as a
// series-three model (060) with its lamp on, knows the default test pattern names of
// Alignment.DuoAlign's Settings and refuses any other, and moves its lens on LHO/LVO commands.
// While it shows the dot pattern, its dot is published to the scene file that the camera
// stand-in draws: a start position per projector plus its lens steps times a small number of
// pixels per step.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LorbeLio;

namespace StandIn
{
    internal class Projector
    {
        public const string DotPattern = "DC4K DuoAlign";
        private const int LensRange = 1650;
        private static readonly string[] Patterns = { "DC4K Framing Green", "DC4K Framing Red", DotPattern, "RGB-12bit-Full Screen Black" };
        private static readonly PointF[] StartOffsets = { new PointF(0, 0), new PointF(30, -18), new PointF(-26, 21), new PointF(22, 25) };
        private static readonly PointF HorizontalPixelsPerStep = new PointF(0.4f, 0.03f);
        private static readonly PointF VerticalPixelsPerStep = new PointF(-0.03f, 0.4f);

        private readonly PointF start;
        private readonly int[] position = new int[2];
        private readonly int[] direction = { 1, 1 };
        private string pattern;

        public Projector(string address, int index)
        {
            Address = address;
            PointF offset = StartOffsets[index % StartOffsets.Length];
            start = new PointF(320 + offset.X, 240 + offset.Y);
        }

        public string Address { get; private set; }

        public bool ShowsDot
        {
            get { return pattern == DotPattern; }
        }

        public PointF Dot
        {
            get
            {
                return new PointF(
                    start.X + position[0] * HorizontalPixelsPerStep.X + position[1] * VerticalPixelsPerStep.X,
                    start.Y + position[0] * HorizontalPixelsPerStep.Y + position[1] * VerticalPixelsPerStep.Y);
            }
        }

        /// <summary>Answers one message; null when the message gets no answer.</summary>
        public string Answer(SerialMsg message)
        {
            string code = message.Code.ToString(), subCode = message.SubCode.ToString();
            int axis = (code == "LHO" || code == "#LHO") ? 0 : (code == "LVO" || code == "#LVO") ? 1 : -1;
            if (message.IsRequest)
            {
                string name = "(" + code + (subCode.Length > 0 ? "+" + subCode : "") + "!";
                if (code == "PNG")
                {
                    // The identity answer here is one fixed string for every projector, whereas a
                    // real projector answers with its own identity.
                    return name + "060 001 000 000)";
                }
                if (code == "IMI" && subCode == "DEVT")
                {
                    return name + "\"Projector stand-in\")";
                }
                if (code == "PWR" && subCode == "STAT")
                {
                    // The power status is a constant, so this projector never reports a power
                    // state other than the one it starts in, unlike a real projector whose state
                    // can change.
                    return name + "0000001)";
                }
                if (axis >= 0 && subCode.Length == 0)
                {
                    return name + position[axis] + " " + direction[axis] + ")";
                }
                if (axis >= 0 && (subCode == "RNGN" || subCode == "RNGP"))
                {
                    return name + (subCode == "RNGN" ? -LensRange : LensRange) + ")";
                }
                return "(ERR!\"Unknown sub-code\")";
            }
            if (code == "ITP" && subCode.Length == 0 && message.NumberParms == 1)
            {
                string wanted = message.GetString(0);
                if (message.Acknowledge)
                {
                    if (!Patterns.Contains(wanted))
                    {
                        return "%";
                    }
                    pattern = wanted;
                    return "$";
                }
                // "(ITP 0)" and "(ITP \"\")" turn the test pattern off.
                pattern = null;
            }
            else if (axis >= 0 && subCode == "MOVR" && message.NumberParms == 1)
            {
                int steps = message.GetValue(0);
                // A relative move lands at once, clamped to ±LensRange steps; for example, at 1600
                // a move of +100 stops at 1650. A real lens takes time to travel.
                position[axis] = Math.Max(-LensRange, Math.Min(LensRange, position[axis] + steps));
                direction[axis] = steps < 0 ? -1 : steps > 0 ? 1 : direction[axis];
            }
            else if (axis >= 0 && subCode.Length == 0 && message.NumberParms == 2)
            {
                position[axis] = message.GetValue(0);
                direction[axis] = message.GetValue(1);
            }
            return null;
        }
    }

    internal static class Program
    {
        private static readonly List<Projector> projectors = new List<Projector>();
        private static readonly object sceneMutex = new object();

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: ProjectorStandIn.exe address [address ...]   (loopback addresses such as 127.0.0.1 127.0.0.2)");
                return 2;
            }
            Start(args);
            Console.WriteLine("Projector stand-in serving " + string.Join(", ", args) + " on port 5000; scene file " + Scene.FilePath);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Serves each address as one projector, the first as the fixed one.</summary>
        public static void Start(IList<string> addresses)
        {
            lock (sceneMutex)
            {
                projectors.Clear();
                Scene.Write(new PointF[0]);
            }
            for (int index = 0; index < addresses.Count; ++index)
            {
                Projector projector = new Projector(addresses[index], index);
                projectors.Add(projector);
                TcpListener listener = new TcpListener(IPAddress.Parse(addresses[index]), 5000);
                listener.Start();
                new Thread(() => Accept(listener, projector)) { IsBackground = true }.Start();
            }
        }

        private static void Accept(TcpListener listener, Projector projector)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, projector)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, Projector projector)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SerialMsgFormatter formatter = new SerialMsgFormatter())
            {
                try
                {
                    object received;
                    while ((received = formatter.Deserialize(stream)) != null)
                    {
                        SerialMsg message = received as SerialMsg;
                        if (message == null)
                        {
                            continue;
                        }
                        string answer;
                        lock (sceneMutex)
                        {
                            answer = projector.Answer(message);
                            // Only a set command changes a pattern or a lens.
                            if (!message.IsRequest)
                            {
                                Scene.Write(projectors.Where(p => p.ShowsDot).Select(p => p.Dot));
                            }
                        }
                        Console.WriteLine(projector.Address + ": " + message.EncodedMessage + (answer != null ? " -> " + answer : ""));
                        if (answer != null)
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(answer);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (System.IO.IOException)
                {
                }
            }
        }
    }
}
