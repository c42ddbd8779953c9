using System;

namespace NXML
{
    /// <summary>
    /// One token read by the <see cref="Tokenizer"/>. Value holds the text of a String token.
    /// </summary>
    public readonly record struct Token(TokenType Type, string Value);
}
