using System.Text;

namespace LorbeLio
{
    /// <summary>
    /// The one-character answers to a message that asked for an acknowledgement: "$" when it was
    /// taken, "%" when it was refused.
    /// </summary>
    public sealed class SerialResponse
    {
        public static readonly SerialResponse Ack = new SerialResponse("$");
        public static readonly SerialResponse Nak = new SerialResponse("%");

        private readonly string text;

        private SerialResponse(string text)
        {
            this.text = text;
        }

        public byte[] FormatMessage()
        {
            return Encoding.ASCII.GetBytes(text);
        }
    }
}
