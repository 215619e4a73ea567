/*
 * Converts zero-based Roslyn line positions to one-based source positions. The offset variant
 * shifts only the line and keeps the character, so an exclusive end column reads as a one-based
 * inclusive one.
 */
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Extensions
{
    static class LinePositionExtensions
    {
        public static SourcePosition AsSourcePositionOffsetedByOne(this LinePosition linePosition)
        {
            return new SourcePosition(linePosition.Line + 1, linePosition.Character);
        }

        public static SourcePosition AsSourcePosition(this LinePosition linePosition)
        {
            return new SourcePosition(linePosition.Line + 1, linePosition.Character + 1);
        }
    }
}
