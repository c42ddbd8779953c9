using System;

namespace NXML
{
    /// <summary>
    /// Splits XML text into tokens. White space and &lt;!-- ... --&gt; comments are skipped.
    /// A double-quoted value (quotes dropped) and a bare word are both String tokens.
    /// </summary>
    public class Tokenizer
    {
        private readonly string text;
        private int pos;

        public Tokenizer(string text)
        {
            this.text = text;
        }

        /// <summary>Reads the next token; EOF at the end of the text, and from then on.</summary>
        public Token Next()
        {
            while (pos < text.Length)
            {
                if (char.IsWhiteSpace(text[pos]))
                    pos++;
                else if (string.CompareOrdinal(text, pos, "<!--", 0, 4) == 0)
                {
                    int end = text.IndexOf("-->", pos + 4, StringComparison.Ordinal);
                    pos = end < 0 ? text.Length : end + 3;
                }
                else
                    break;
            }

            if (pos >= text.Length)
                return new Token(TokenType.EOF, "");

            char c = text[pos];
            switch (c)
            {
                case '<': pos++; return new Token(TokenType.OpenLess, "<");
                case '>': pos++; return new Token(TokenType.CloseGreater, ">");
                case '/': pos++; return new Token(TokenType.Slash, "/");
                case '=': pos++; return new Token(TokenType.Equal, "=");
                case '"':
                {
                    int close = text.IndexOf('"', pos + 1);
                    if (close < 0)
                    {
                        // An unterminated value can't be read.
                        string rest = text.Substring(pos);
                        pos = text.Length;
                        return new Token(TokenType.Unknown, rest);
                    }
                    string value = text.Substring(pos + 1, close - pos - 1);
                    pos = close + 1;
                    return new Token(TokenType.String, value);
                }
            }

            // A bare word runs up to white space or the next character that is a token of its own.
            int start = pos;
            while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && "<>/=\"".IndexOf(text[pos]) < 0)
                pos++;
            return new Token(TokenType.String, text.Substring(start, pos - start));
        }
    }
}
