using System.Text;

namespace PosManager
{
    /// <summary>
    /// Tag fields for the terminal: the two-character tag, the value's length as three digits and
    /// the value, in the order added; the format that BankParsian.BuildResponse reads.
    /// </summary>
    internal class TlvMessage
    {
        private readonly StringBuilder fields = new StringBuilder();

        public void AddTag(string tag, string value)
        {
            fields.Append(tag).Append(value.Length.ToString("000")).Append(value);
        }

        public override string ToString()
        {
            return fields.ToString();
        }
    }
}
