/*
 * Tests the serial message layer from end to end. Text frames are parsed into SerialMsg and
 * replies are formatted back. SerialMsgFormatter splits a byte stream into messages and leftover
 * bytes and writes acknowledgement bytes. A live SerialServer answers requests over loopback TCP.
 * Parse is the shared helper the other tests use to get a message that parsed with no error, and
 * RecordingPort collects what a handler sends. Parallel test runs are disabled for the whole
 * assembly, so the fixed-port server test never overlaps another test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using EvroVik;
using LorbeLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SerialMessageTests
    {
        /// <summary>
        /// Parses from offset 0 and fails the test unless ParseError is kErrNone, so callers can
        /// read the message without checking for errors themselves.
        /// </summary>
        internal static SerialMsg Parse(string text)
        {
            SerialMsg message = new SerialMsg();
            message.ParseMessage(Encoding.ASCII.GetBytes(text), 0);
            Assert.Equal(ErrSerialCodes.kErrNone, message.ParseError);
            return message;
        }

        [Fact]
        public void MessagesParseAndRepliesFormatBack()
        {
            SerialMsg request = Parse("(DUO+STAT?)");
            Assert.Equal("DUO", request.Code.ToString());
            Assert.Equal(new KCode("STAT"), request.SubCode);
            Assert.True(request.IsRequest);
            Assert.Equal(0, request.NumberParms);

            SerialMsg set = Parse("(DUO+AUTO 1)");
            Assert.False(set.IsRequest);
            Assert.True(set.IsNumberParm(0));
            Assert.Equal(1, set.GetValue(0));

            // The leading "$" sets Acknowledge, and a code with no "+" part leaves SubCode at 0.
            // GetString removes the backslash escapes inside a quoted parameter.
            SerialMsg text = Parse("($UID \"service\" \"a \\\"b\\\" c\")");
            Assert.Equal(0u, text.SubCode.Code);
            Assert.True(text.Acknowledge);
            Assert.False(text.IsNumberParm(1));
            Assert.Equal("a \"b\" c", text.GetString(1));

            // The reply keeps the request's code and subcode but prints "!" where the request had
            // "?".
            SerialMsg reply = request.NewReply();
            reply.SetParm(0, 42);
            reply.SetParm(1, "x\"y");
            // A ushort with a prefix character is written as that character followed by the
            // number, which gives "P40000".
            reply.SetParm(2, (ushort)40000, (sbyte)'P');
            Assert.Equal("(DUO+STAT!42 \"x\\\"y\" P40000)", reply.ToString());
            // Parsing the formatted reply again shows that number and quote escaping survive a
            // round trip.
            SerialMsg back = Parse(reply.ToString());
            Assert.Equal(42, back.GetValue(0));
            Assert.Equal("x\"y", back.GetString(1));
        }

        [Fact]
        public void MalformedMessagesReportAParseError()
        {
            // Each input breaks a different rule: an over-long code, a number with trailing
            // letters, and a subcode with no code. All three report kErrBitError.
            foreach (string text in new[] { "(TOOLONG?)", "(DUO+AUTO 1x)", "(+AUTO?)" })
            {
                SerialMsg message = new SerialMsg();
                message.ParseMessage(Encoding.ASCII.GetBytes(text), 0);
                Assert.Equal(ErrSerialCodes.kErrBitError, message.ParseError);
            }
        }

        [Fact]
        public void DeserializeReturnsEachMessageThenTheStrayBytes()
        {
            // The input holds two complete messages followed by stray bytes that include a
            // backspace. Deserialize returns each SerialMsg in order, then the stray bytes as a
            // byte[], then null once the stream is exhausted.
            byte[] bytes = Encoding.ASCII.GetBytes("(DUO+STAT?)(DUO+AUTO 1)xy\bz");
            using (SerialMsgFormatter formatter = new SerialMsgFormatter())
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                Assert.Equal("(DUO+STAT?)", ((SerialMsg)formatter.Deserialize(stream)).EncodedMessage);
                Assert.Equal(1, ((SerialMsg)formatter.Deserialize(stream)).GetValue(0));
                // "xy\bz" comes back as "xz", so the backspace removes the byte before it.
                Assert.Equal("xz", Encoding.ASCII.GetString((byte[])formatter.Deserialize(stream)));
                Assert.Null(formatter.Deserialize(stream));
            }

            // A message start that never closes and fills the buffer is handed on as stray bytes.
            using (SerialMsgFormatter formatter = new SerialMsgFormatter())
            using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes("(" + new string('a', 1100))))
            {
                // The input is "(" plus 1100 bytes, 1101 in all. The first call returns a full
                // 1024-byte buffer, and the second returns the remaining 1101 - 1024 = 77 bytes.
                Assert.Equal(1024, ((byte[])formatter.Deserialize(stream)).Length);
                Assert.Equal(new string('a', 77), Encoding.ASCII.GetString((byte[])formatter.Deserialize(stream)));
            }
        }

        [Fact]
        public void AckForARequestThatAskedAndNakForAnError()
        {
            SerialMsg asked = Parse("($ITP \"DC4K DuoAlign\")");
            using (SerialMsgFormatter formatter = new SerialMsgFormatter())
            using (MemoryStream stream = new MemoryStream())
            {
                // The plain "(ITP 0)" writes nothing, the "$" request writes "$", and the error
                // built from that request writes "%". Together they give "$%".
                formatter.SerializeAck(stream, Parse("(ITP 0)"));
                formatter.SerializeAck(stream, asked);
                formatter.SerializeAck(stream, new SerialErrorMsg(asked, EErrors.kErrInvalidParameter));
                Assert.Equal("$%", Encoding.ASCII.GetString(stream.ToArray()));
            }
        }

        [Fact]
        public void ErrorMessageCarriesItsCodeAndText()
        {
            // An error formats as "ERR!" plus the numeric code and a quoted "code+subcode: text".
            // Without explicit text, a default text for that error is used.
            Assert.Equal("(ERR!3 \"DUO+AUTO: out of range\")", new SerialErrorMsg(Parse("(DUO+AUTO 7)"), EErrors.kErrInvalidParameter, "out of range").ToString());
            Assert.Equal("(ERR!5 \"DUO: Too few parameters\")", new SerialErrorMsg(Parse("(DUO)"), EErrors.kErrTooFewParameters).ToString());
        }
    }

    public class SerialServerTests
    {
        private class RecordingPort : ISendZenrolioSerial
        {
            /// <summary>
            /// Stores each message's ToString so tests compare the exact frames a handler produced,
            /// in send order.
            /// </summary>
            public readonly List<string> Sent = new List<string>();

            public void Send(SerialMsg message)
            {
                Sent.Add(message.ToString());
            }
        }

        /// <summary>
        /// Writes the request and then reads one byte at a time until the reply ends with ")". A
        /// closed connection yields -1, which fails the test instead of looping forever.
        /// </summary>
        private static string Exchange(NetworkStream stream, string request)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            StringBuilder reply = new StringBuilder();
            while (!reply.ToString().EndsWith(")", StringComparison.Ordinal))
            {
                int next = stream.ReadByte();
                Assert.NotEqual(-1, next);
                reply.Append((char)next);
            }
            return reply.ToString();
        }

        [Fact]
        public void DuoRequestsBadInputAndUnknownCodesAreAnswered()
        {
            Assert.NotNull(typeof(Alignment.DuoAlign.Service.DUOHandler));
            SerialServer server = new SerialServer(null, 15050, "TestServer");
            Assert.True(server.StartListening());
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 15050))
                {
                    NetworkStream stream = client.GetStream();
                    // Bounds each blocking read, so a missing reply fails after five seconds
                    // instead of hanging the run.
                    stream.ReadTimeout = 5000;
                    // All six requests share one connection and are answered strictly in turn.
                    // This covers two queries, too many parameters, an out-of-range value, a
                    // subcode with no handler, and an unknown code.
                    Assert.Equal("(DUO+AUTO!0)", Exchange(stream, "(DUO+AUTO?)"));
                    Assert.Equal("(DUO+VEST!\"Idle\")", Exchange(stream, "(DUO+VEST?)"));
                    Assert.Equal("(ERR!4 \"DUO+AUTO: Too many parameters\")", Exchange(stream, "(DUO+AUTO 1 2)"));
                    Assert.Equal("(ERR!3 \"DUO+AUTO: Invalid parameter\")", Exchange(stream, "(DUO+AUTO 7)"));
                    Assert.Equal("(ERR!102 \"DUO+STAT: Unknown sub-code\")", Exchange(stream, "(DUO+STAT 1)"));
                    Assert.Equal("(ERR!9 \"XYZ: Unknown request\")", Exchange(stream, "(XYZ?)"));
                }
            }
            finally
            {
                // Runs in finally so the listener on port 15050 is shut down even when an
                // assertion fails.
                server.Shutdown();
            }
        }

        [Fact]
        public void ListItemsSendsEachItemOrTheRangeTextThenTheEnd()
        {
            RecordingPort port = new RecordingPort();
            // Each item gets its own reply carrying its zero-based index, and the list ends with a
            // 111 end-of-list frame.
            SerialHandlerLib.ListItems(new[] { "a", "b" }, SerialMessageTests.Parse("(CHN+LIST?)"), port);
            Assert.Equal(new[] { "(CHN+LIST!1 1 0 \"a\")", "(CHN+LIST!1 1 1 \"b\")", "(CHN+LIST!111 \"End of list\")" }, port.Sent);

            port.Sent.Clear();
            // A start index of 3 is past a one-item list, so only the range text is sent before
            // the end frame.
            SerialHandlerLib.ListItems(new[] { "a" }, SerialMessageTests.Parse("(CHN+LIST? 3)"), port);
            Assert.Equal(new[] { "(CHN+LIST!\"Index Item exceeded the list range\")", "(CHN+LIST!111 \"End of list\")" }, port.Sent);
        }

        [Fact]
        public void ConvertFloatToLongParamRounds()
        {
            // 1.235 × 1000 gives 1235, and -1.6 gives -2. The result rounds to the nearest value;
            // truncation toward zero would give -1.
            Assert.Equal(1235L, SerialHandlerLib.ConvertFloatToLongParam(1.235f, 1000));
            Assert.Equal(-2L, SerialHandlerLib.ConvertFloatToLongParam(-1.6f, 1));
        }
    }
}
