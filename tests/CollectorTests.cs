/*
 * Drives ReplacementCollector directly, without a batch run. Each test queues inserts,
 * replacements, moves and removals at line/column positions, then ApplyOn renders them onto a
 * RoslynCSharpDocument built from plain text. The Batch serves only as the listener, whose
 * Messages collect the collector's warnings.
 */
using System.Linq;
using APIUpdater.Framework.Core.Replacements;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class CollectorTests
    {
        private readonly Batch listener = new Batch();
        private readonly ReplacementCollector collector;

        public CollectorTests()
        {
            collector = new ReplacementCollector(listener);
        }

        private string Apply(string text) => collector.ApplyOn(new RoslynCSharpDocument(text), null);

        [Fact]
        public void UpdatesAtOnePositionApplyInTheOrderCollected()
        {
            // The range (2,2,2,2) covers the single '=' at column 2, so a, b and c appear in the
            // order collected where '=' stood, and the \r\n is kept.
            collector.Insert(new SourcePosition(2, 2), "a");
            collector.Replace(new SourceRange(2, 2, 2, 2), "b");
            collector.Insert(new SourcePosition(2, 2), "c");

            Assert.Equal("x\r\nyabc;", Apply("x\r\ny=;"));
        }

        [Fact]
        public void MoveLeavesBoundaryInsertsUnlessItsRangeIsNotInclusive()
        {
            // go.Add(name): the prefix at "go" stays, the moved "go" goes before the insert at "name".
            collector.Insert(new SourcePosition(1, 1), "H");
            collector.Move(new SourceRange(1, 1, 1, 2), new SourcePosition(1, 8));
            collector.Insert(new SourcePosition(1, 8), ", ");
            // f(1, g()): "g()" with its boundary inserts goes in front, as MethodSignatureChanger hoists it.
            collector.Move(new SourceRange(2, 6, 2, 9), new SourcePosition(2, 1)).InclusiveRange = false;
            collector.Insert(new SourcePosition(2, 6), "var v = ");
            collector.Insert(new SourcePosition(2, 9), "; ");
            collector.Remove(new SourceRange(2, 4, 2, 5));

            Assert.Equal("H.Add(go, name)\nvar v = g(); f(1);", Apply("go.Add(name)\nf(1, g());"));
        }

        [Fact]
        public void OuterUpdateWinsOverTheOneItHolds()
        {
            // "N.Sword" spans columns 1 to 7. The inner replace at 3..7 and the insert at 4 lie
            // inside the outer replace and are dropped; the insert at column 8 lies past it and is
            // kept.
            collector.Replace(new SourceRange(1, 3, 1, 7), "Weapon");
            collector.Insert(new SourcePosition(1, 4), "x");
            collector.Replace(new SourceRange(1, 1, 1, 7), "N.Weapon");
            collector.Insert(new SourcePosition(1, 8), "!");

            Assert.Equal("N.Weapon! s;", Apply("N.Sword s;"));
        }

        [Fact]
        public void UpdateAtAPositionNotInTheTextIsLeftOutAndLogged()
        {
            collector.Insert(new SourcePosition(5, 1), "lost");
            collector.Insert(new SourcePosition(1, 1), "kept ");

            Assert.Equal("kept a", Apply("a"));
            Assert.Contains(listener.Messages, m => m.StartsWith("Warning:") && m.Contains("left out"));
        }
    }
}
