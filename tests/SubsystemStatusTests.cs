/*
 * Checks that SubsystemStatus counts a child's error in its parent until the child is given
 * another parent, that warnings are not errors, and how exception chains are turned into text.
 */
using System;
using TalmeZa.Model;
using Xunit;

namespace Tests
{
    public class SubsystemStatusTests
    {
        [Fact]
        public void ChildErrorsCountInTheParentUntilTheChildMoves()
        {
            var parent = new SubsystemStatus();
            var child = new SubsystemStatus { Parent = parent };
            child.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Child failed", "details");

            Assert.True(parent.HasErrors);
            Assert.Equal("Child failed > details", parent.ToString(" > "));

            parent.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Parent failed", "own");
            // The parent's own error is listed first, then the child's, separated by
            // Environment.NewLine.
            Assert.Equal("Parent failed > own" + Environment.NewLine + "Child failed > details", parent.ToString(" > "));
            parent.clear();

            // Giving the child another parent removes its error from this one, leaving no errors
            // and empty text.
            child.Parent = new SubsystemStatus();
            Assert.False(parent.HasErrors);
            Assert.Equal("", parent.ToString(" > "));
        }

        [Fact]
        public void WarningsAreNotErrors()
        {
            var status = new SubsystemStatus();
            status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.configFileLoading, "Careful", "details");

            Assert.False(status.HasErrors);
            status.clearWarning();
            Assert.Null(status.Warning);
        }

        [Fact]
        public void FormatExceptionJoinsInnerMessages()
        {
            var ex = new Exception("outer", new InvalidOperationException("middle", new Exception("inner")));

            // Each InnerException's message is appended in order, outermost first.
            Assert.Equal("outer > middle > inner", SubsystemStatus.formatException(ex, " > "));
            var ev = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Title", ex);
            // An Event built from an exception starts with its title, followed by every message in
            // the exception chain, all joined by the separator.
            Assert.Equal("Title | outer | middle | inner", ev.ToString(" | "));
        }
    }
}
