using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core.Replacements
{
    /// <summary>
    /// A 1-based line and column.
    /// </summary>
    public readonly struct SourcePosition
    {
        public static readonly SourcePosition Invalid = new SourcePosition(0, 0);

        public SourcePosition(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }

        public int Column { get; }

        public static bool operator !(SourcePosition position) => position.Line < 1;

        public override string ToString() => $"({Line},{Column})";
    }

    /// <summary>
    /// From Start to End, both 1-based; End names the last character of the range.
    /// </summary>
    public readonly struct SourceRange
    {
        public static readonly SourceRange InvalidRange = new SourceRange(SourcePosition.Invalid, SourcePosition.Invalid);

        public SourceRange(SourcePosition start, SourcePosition end)
        {
            Start = start;
            End = end;
        }

        public SourceRange(int startLine, int startColumn, int endLine, int endColumn)
            : this(new SourcePosition(startLine, startColumn), new SourcePosition(endLine, endColumn))
        {
        }

        public SourcePosition Start { get; }

        public SourcePosition End { get; }

        public bool IsValid => !!Start && !!End;

        public override string ToString() => $"{Start}-{End}";
    }

    /// <summary>
    /// Cuts Range (an insert has none) and puts Text, or for a move the cut text, at Position (a
    /// removal puts nothing).
    /// </summary>
    public class SourceUpdate
    {
        internal SourceUpdate(SourceRange range, SourcePosition position, string text, string description)
        {
            Range = range;
            Position = position;
            Text = text;
            Description = description;
        }

        internal SourceRange Range { get; }

        internal SourcePosition Position { get; }

        internal string Text { get; }

        internal string Description { get; }

        internal bool IsMove => Range.IsValid && !!Position && Text == null;

        /// <summary>
        /// For a move: true, End is the range's last character and the inserts at its boundaries
        /// stay where they are; false, End is just past the range and those inserts travel with it.
        /// </summary>
        public bool InclusiveRange { get; set; } = true;

        public override string ToString() => Description ?? $"{Range} {Position} '{Text}'";
    }

    public interface IUpdateCollector<T>
    {
        SourceUpdate Replace(SourceRange range, string text, T updateId = default, string description = null);

        SourceUpdate Insert(SourcePosition position, string text, T updateId = default, string description = null);

        SourceUpdate Remove(SourceRange range, T updateId = default, string description = null);

        SourceUpdate Move(SourceRange range, SourcePosition position, T updateId = default, string description = null);
    }

    public abstract class Document
    {
        public abstract string Text { get; }

        /// <summary>
        /// The offset in Text of a 1-based line and column, or -1 when there is none.
        /// </summary>
        public abstract int GetOffset(int line, int column, bool mayFail);
    }

    /// <summary>
    /// Collects updates and applies them all at once on the original text. Updates put at one
    /// position apply in the order they were collected; where one update's range holds another's,
    /// the outer one wins; an update whose position the document can't find is left out.
    /// </summary>
    public abstract class UpdateCollectorBase<T> : IUpdateCollector<T>
    {
        private readonly IAPIUpdaterListener _listener;

        protected UpdateCollectorBase(IAPIUpdaterListener listener)
        {
            _listener = listener;
        }

        protected abstract IList<SourceUpdate> UpdatesFor(T updateId);

        public SourceUpdate Replace(SourceRange range, string text, T updateId = default, string description = null)
            => Add(updateId, new SourceUpdate(range, range.Start, text, description));

        public SourceUpdate Insert(SourcePosition position, string text, T updateId = default, string description = null)
            => Add(updateId, new SourceUpdate(SourceRange.InvalidRange, position, text, description));

        public SourceUpdate Remove(SourceRange range, T updateId = default, string description = null)
            => Add(updateId, new SourceUpdate(range, SourcePosition.Invalid, null, description));

        public SourceUpdate Move(SourceRange range, SourcePosition position, T updateId = default, string description = null)
            => Add(updateId, new SourceUpdate(range, position, null, description));

        private SourceUpdate Add(T updateId, SourceUpdate update)
        {
            UpdatesFor(updateId).Add(update);
            return update;
        }

        public string ApplyOn(Document document, T updateId)
        {
            var text = document.Text;
            var updates = new List<Placed>();
            foreach (var update in UpdatesFor(updateId))
            {
                var placed = Place(document, update);
                if (placed == null)
                    _listener.Log(LogLevel.Warning, "Update {0} left out: its position is not in the source.", update);
                else
                    updates.Add(placed);
            }

            // Cuts are taken outermost first; one that starts inside a kept cut loses.
            var cuts = new List<Placed>();
            var keptUpTo = -1;
            foreach (var cut in updates.Where(u => u.Start >= 0 && !u.Update.IsMove).OrderBy(u => u.Start).ThenByDescending(u => u.End))
            {
                if (cut.Start < keptUpTo)
                {
                    _listener.Log(LogLevel.Debug, "Update {0} left out: it lies within another one.", cut.Update);
                    continue;
                }
                cuts.Add(cut);
                keptUpTo = cut.End;
            }

            bool WithinCut(int offset) => cuts.Any(c => c.Start < offset && offset < c.End);
            var moves = updates.Where(u => u.Update.IsMove && !WithinCut(u.At) && !WithinCut(u.Start) && !WithinCut(u.End)).ToList();
            var puts = updates.Where(u => u.At >= 0 && (u.Update.IsMove ? moves.Contains(u) : !WithinCut(u.At) && (u.Start < 0 || cuts.Contains(u))))
                .ToLookup(u => (moves.FirstOrDefault(m => m != u && (m.Start < u.At && u.At < m.End || !m.Update.InclusiveRange && (u.At == m.Start || u.At == m.End))), u.At));

            cuts.AddRange(moves);
            var result = new System.Text.StringBuilder();
            Render(null, 0, text.Length);
            return result.ToString();

            void Render(Placed owner, int start, int end)
            {
                for (var offset = start; offset <= end; offset++)
                {
                    foreach (var put in puts[(owner, offset)])
                    {
                        if (put.Update.IsMove)
                            Render(put, put.Start, put.End);
                        else
                            result.Append(put.Update.Text);
                    }

                    if (offset < end && !cuts.Any(c => c != owner && c.Start <= offset && offset < c.End))
                        result.Append(text[offset]);
                }
            }
        }

        private static Placed Place(Document document, SourceUpdate update)
        {
            var placed = new Placed { Update = update, Start = -1, At = -1 };
            if (update.Range.IsValid)
            {
                placed.Start = document.GetOffset(update.Range.Start.Line, update.Range.Start.Column, true);
                var end = document.GetOffset(update.Range.End.Line, update.Range.End.Column, true);
                if (placed.Start < 0 || end < 0)
                    return null;
                placed.End = update.InclusiveRange ? end + 1 : end;
            }

            if (!!update.Position)
            {
                placed.At = document.GetOffset(update.Position.Line, update.Position.Column, true);
                if (placed.At < 0)
                    return null;
            }

            return placed;
        }

        /// <summary>
        /// An update with offsets in the text: it cuts [Start, End) and puts at At; -1 where it
        /// does not.
        /// </summary>
        private class Placed
        {
            public SourceUpdate Update;
            public int Start;
            public int End;
            public int At;
        }
    }

    /// <summary>
    /// Names for generated variables: a valid identifier made from a prefix and a position, so two
    /// positions never share a name.
    /// </summary>
    public class UniqueNameProvider
    {
        public static readonly UniqueNameProvider Instance = new UniqueNameProvider();

        public string MakeName(string prefix, int line, int column) => $"{prefix}_{line}_{column}";
    }
}
