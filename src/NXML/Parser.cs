using System;

namespace NXML
{
    /// <summary>
    /// Builds an <see cref="Element"/> tree from a <see cref="Tokenizer"/>'s tokens. Text between
    /// tags is passed over. A malformed file throws a FormatException that says what was expected
    /// and what was found.
    /// </summary>
    public class Parser
    {
        private readonly Tokenizer tokenizer;
        private Token current;

        public Parser(Tokenizer tokenizer)
        {
            this.tokenizer = tokenizer;
            current = tokenizer.Next();
        }

        /// <summary>
        /// Reads one element, <c>&lt;Name a="1" b=2&gt;</c> with its children up to
        /// <c>&lt;/Name&gt;</c>, or <c>&lt;Name ... /&gt;</c>.
        /// </summary>
        public Element ParseElement()
        {
            Expect(TokenType.OpenLess);
            return ParseTag();
        }

        // Reads the rest of an element whose '<' has been read.
        private Element ParseTag()
        {
            var el = new Element(Expect(TokenType.String).Value);

            while (current.Type == TokenType.String)
            {
                string attr = Expect(TokenType.String).Value;
                Expect(TokenType.Equal);
                el.Attributes[attr] = Expect(TokenType.String).Value;
            }

            if (current.Type == TokenType.Slash)
            {
                Expect(TokenType.Slash);
                Expect(TokenType.CloseGreater);
                return el;
            }
            Expect(TokenType.CloseGreater);

            while (true)
            {
                if (current.Type == TokenType.EOF)
                    throw new FormatException($"Expected </{el.Name}>, found {Describe(current)}");

                if (current.Type != TokenType.OpenLess)
                {
                    current = tokenizer.Next();
                    continue;
                }

                Expect(TokenType.OpenLess);
                if (current.Type != TokenType.Slash)
                {
                    el.Children.Add(ParseTag());
                    continue;
                }

                Expect(TokenType.Slash);
                Token close = Expect(TokenType.String);
                if (close.Value != el.Name)
                    throw new FormatException($"Expected </{el.Name}>, found </{close.Value}>");
                Expect(TokenType.CloseGreater);
                return el;
            }
        }

        private Token Expect(TokenType type)
        {
            if (current.Type != type)
                throw new FormatException($"Expected {type}, found {Describe(current)}");
            Token token = current;
            current = tokenizer.Next();
            return token;
        }

        private static string Describe(Token token) =>
            token.Type == TokenType.String || token.Type == TokenType.Unknown
                ? $"{token.Type} \"{token.Value}\""
                : token.Type.ToString();
    }
}
