/*
 * Pairs a string with an ISocket as a value type whose equality and hashing cover both fields.
 */
namespace Alignment.DuoAlign
{
    // Immutable value that stores a text and a socket as a combined value
    public struct TextAndSocket
    {
        // Constructor for immutable value
        public TextAndSocket(string text, ISocket socket) : this()
        {
            Text = text;
            Socket = socket;
        }

        public string Text { get; private set; }
        public ISocket Socket { get; private set; }

        #region Comparison
        public override int GetHashCode()
        {
            // Combines the two field hashes with a 17/23 multiply-add scheme; Text and Socket must
            // both be non-null, and a default instance holds nulls.
            int hash = 17;
            hash = hash * 23 + Text.GetHashCode();
            hash = hash * 23 + Socket.GetHashCode();
            return hash;
        }
        public override bool Equals(object obj)
        {
            bool result = false;
            // A null argument, or an object of any other type, yields false.
            if (obj is TextAndSocket)
            {
                result = Equals((TextAndSocket)obj);
            }
            return result;
        }
        public bool Equals(TextAndSocket other)
        {
            // Text compares by string value, while Socket, typed as an interface, compares by
            // reference.
            return Text == other.Text
                && Socket == other.Socket;
        }
        public static bool operator ==(TextAndSocket left, TextAndSocket right)
        {
            return left.Equals(right);
        }
        public static bool operator !=(TextAndSocket left, TextAndSocket right)
        {
            return !(left == right);
        }
        #endregion
    }
}
