/*
 * Tests the parts the jobs rest on directly: the NXML tokenizer and parser, NoitaXmlParser's
 * reading of RectAnimation elements into AnimRegion values, and Program.FindModFolder's choice of
 * mod folder.
 */
using NXML;
using Xunit;

namespace NoitaUVGen.Tests;

/// <summary>The rules the jobs rest on: NXML, RectAnimation reading and the mod folder.</summary>
public class RuleTests
{
    [Fact]
    public void TokenizerSkipsCommentsAndReadsQuotedAndBareValues()
    {
        // The < and > inside the comment are skipped along with it. The quoted value keeps its
        // space, and the bare 2 stops at '/'.
        var tokenizer = new Tokenizer("<!-- a <comment> --> <A b=\"x y\" c=2/>");
        var tokens = new List<Token>();
        for (Token t = tokenizer.Next(); t.Type != TokenType.EOF; t = tokenizer.Next())
            tokens.Add(t);

        Assert.Equal([
            new(TokenType.OpenLess, "<"), new(TokenType.String, "A"),
            new(TokenType.String, "b"), new(TokenType.Equal, "="), new(TokenType.String, "x y"),
            new(TokenType.String, "c"), new(TokenType.Equal, "="), new(TokenType.String, "2"),
            new(TokenType.Slash, "/"), new(TokenType.CloseGreater, ">")], tokens);
    }

    [Fact]
    public void ParserReadsNestedAndSelfClosingElementsAndPassesOverText()
    {
        // The text between tags yields no child, and B needs no closing tag. x is set only on C,
        // so A has no x.
        var root = new Parser(new Tokenizer("<A n=\"1\"> some text <B/> <C x=2><D></D></C> </A>")).ParseElement();

        Assert.Equal("A", root.Name);
        Assert.Equal("1", root.GetAttributeString("n"));
        Assert.Null(root.GetAttributeString("x"));
        Assert.Equal(["B", "C"], root.Children.Select(c => c.Name));
        Assert.Equal("2", root.Children[1].GetAttributeString("x"));
        Assert.Equal("D", Assert.Single(root.Children[1].Children).Name);
    }

    [Theory]
    [InlineData("<A><B></A>", "Expected </B>, found </A>")]
    [InlineData("<A><B/>", "Expected </A>, found EOF")]
    [InlineData("<A b></A>", "Expected Equal, found CloseGreater")]
    public void MalformedXmlSaysWhatWasExpectedAndFound(string xml, string message)
    {
        // In <A b></A>, b is read as an attribute name, so the next Expect wants Equal but meets
        // >.
        var error = Assert.Throws<FormatException>(() => new Parser(new Tokenizer(xml)).ParseElement());
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void RectAnimationsAreReadOnceWithTheirDefaults()
    {
        // GetTempFileName creates an empty file, which the finally deletes.
        string xml = Path.GetTempFileName();
        File.WriteAllText(xml, """
            <Sprite>
              <AnimationSprite>
                <RectAnimation pos_x="0" pos_y="0" frame_count="4" frame_width="12" frame_height="12"></RectAnimation>
                <RectAnimation pos_x="0" pos_y="12" frame_count="6" frames_per_row="3" frame_width="12" frame_height="12" shrink_by_one_pixel="1" />
                <RectAnimation pos_x="0" pos_y="40" frame_width="0" frame_height="12" />
              </AnimationSprite>
              <AnimationSprite>
                <RectAnimation pos_x="0" pos_y="0" frame_count="9" frame_width="12" frame_height="12" />
                <RectAnimation pos_x="2.7" pos_y="50" frame_width="8" frame_height="8" />
              </AnimationSprite>
            </Sprite>
            """);
        try
        {
            // Several rules are expected here. A missing frames_per_row takes frame_count (4), and
            // a missing frame_count is 1. pos_x 2.7 becomes 2. A zero frame_width gives no region.
            // A second (0,0) 12x12 rectangle with frame_count 9 is not added again.
            // shrink_by_one_pixel makes 12 into 11.
            Assert.Equal([
                new AnimRegion(0, 0, 12, 12, 4, 4, 12, 12),
                new AnimRegion(0, 12, 12, 12, 6, 3, 11, 11),
                new AnimRegion(2, 50, 8, 8, 1, 1, 8, 8)], NoitaXmlParser.Parse(xml));
        }
        finally
        {
            File.Delete(xml);
        }
    }

    [Fact]
    public void ModFolderIsTheParentOfTheNearestDataOrMods()
    {
        // The nearest data or mods folder going up decides: mods at /g/mods gives /g, while a
        // deeper data gives /g/mods/mymod. Data also matches, and a path with neither gives null.
        Assert.Equal("/g", Program.FindModFolder("/g/mods/mymod/x.png"));
        Assert.Equal("/m/mymod", Program.FindModFolder("/m/mymod/data/enemies/rat.png"));
        Assert.Equal("/g/mods/mymod", Program.FindModFolder("/g/mods/mymod/data/x.png"));
        Assert.Equal("/m/mymod", Program.FindModFolder("/m/mymod/Data"));
        Assert.Null(Program.FindModFolder("/m/mymod/sprites/rat.png"));
    }
}
