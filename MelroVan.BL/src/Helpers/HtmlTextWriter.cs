/*
 * Writes HTML through a few tag, attribute and style names held in enums. Attributes and styles
 * queue up until RenderBeginTag writes them into the start tag and clears them. Each begin tag is
 * pushed on a stack, so every RenderBeginTag needs exactly one RenderEndTag, in nested order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace MelroVan.BL.Helpers
{
    /// <summary>
    /// Tag names come from these members in lower case, so Tbody becomes "tbody"; adding a member
    /// adds a tag.
    /// </summary>
    public enum HtmlTextWriterTag
    {
        A, Div, Input, Label, Option, Select, Span, Table, Tbody, Td, Textarea, Th, Thead, Tr
    }

    public enum HtmlTextWriterAttribute
    {
        /// <summary>
        /// Attribute names also come from the lower-cased member name, as with tags.
        /// </summary>
        Class, Href, Style, Title
    }

    public enum HtmlTextWriterStyle
    {
        Display
    }

    /// <summary>
    /// Writes HTML markup to a <see cref="TextWriter"/>: attributes and styles are collected and
    /// written with the next begin tag, and each end tag closes the latest open tag.
    /// </summary>
    public class HtmlTextWriter : IDisposable
    {
        private readonly TextWriter writer;
        private readonly List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();
        private readonly StringBuilder styles = new StringBuilder();
        private readonly Stack<HtmlTextWriterTag> openTags = new Stack<HtmlTextWriterTag>();

        public HtmlTextWriter(TextWriter writer)
        {
            this.writer = writer;
        }

        public void AddAttribute(HtmlTextWriterAttribute key, string value)
        {
            this.AddAttribute(key.ToString().ToLowerInvariant(), value);
        }

        public void AddAttribute(string name, string value)
        {
            this.attributes.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddStyleAttribute(string name, string value)
        {
            // Styles build up as "name:value;" pairs; for example, AddStyleAttribute("display",
            // "none") adds "display:none;".
            this.styles.Append(name).Append(':').Append(value).Append(';');
        }

        /// <summary>
        /// Writes the start tag with the pending attributes; an input is written self-closed.
        /// </summary>
        public void RenderBeginTag(HtmlTextWriterTag tag)
        {
            this.writer.Write("<" + tag.ToString().ToLowerInvariant());
            foreach (var attribute in this.attributes)
            {
                // Values are HTML-encoded, but names are written exactly as given.
                // AddAttribute(Class, "x") followed by RenderBeginTag(Div) gives <div class="x">.
                this.writer.Write(" " + attribute.Key + "=\"" + WebUtility.HtmlEncode(attribute.Value) + "\"");
            }
            if (this.styles.Length > 0)
            {
                this.writer.Write(" style=\"" + WebUtility.HtmlEncode(this.styles.ToString()) + "\"");
            }
            this.writer.Write(tag == HtmlTextWriterTag.Input ? " />" : ">");
            this.attributes.Clear();
            this.styles.Clear();
            // An input is pushed even though it is already closed, so its RenderEndTag still has
            // to be called to keep the stack matched.
            this.openTags.Push(tag);
        }

        public void RenderEndTag()
        {
            // Pop throws InvalidOperationException when no tag is open.
            var tag = this.openTags.Pop();
            if (tag != HtmlTextWriterTag.Input)
            {
                this.writer.Write("</" + tag.ToString().ToLowerInvariant() + ">");
            }
        }

        /// <summary>
        /// Text is written without encoding.
        /// </summary>
        public void Write(string text)
        {
            this.writer.Write(text);
        }

        public void Dispose()
        {
            // Only flushes; the TextWriter is not disposed.
            this.writer.Flush();
        }
    }
}
