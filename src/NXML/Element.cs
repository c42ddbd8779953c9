using System;
using System.Collections.Generic;

namespace NXML
{
    /// <summary>
    /// An XML element: its name, its attributes and its child elements, in order.
    /// </summary>
    public class Element
    {
        public string Name { get; }
        public List<Element> Children { get; } = new List<Element>();
        internal Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public Element(string name)
        {
            Name = name;
        }

        /// <summary>The attribute's value, or null when the element has no such attribute.</summary>
        public string? GetAttributeString(string name) =>
            Attributes.TryGetValue(name, out var value) ? value : null;
    }
}
