/*
 * Holds one WPF color for each syntax category, such as keywords, strings, comments and XML doc
 * comments, so a whole highlighting palette travels as one object. Every property is independently
 * settable, and nothing here checks or fills them.
 */
using System;
using System.Windows.Media;

namespace AIStudio.Converters
{
    public class ThemeColors
    {
        public Color Keyword { get; set; }
        public Color Type { get; set; }
        public Color String { get; set; }
        public Color Comment { get; set; }
        public Color Number { get; set; }
        public Color Method { get; set; }
        public Color Operator { get; set; }
        public Color Variable { get; set; }
        public Color DefaultText { get; set; }
        public Color Preprocessor { get; set; }
        public Color Char { get; set; }
        public Color XmlDoc { get; set; }
        public Color ContextKeyword { get; set; }
    }
}
