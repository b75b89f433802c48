/*
 * Times nested pieces of work and writes each one's duration to the trace output when it ends. The
 * current scope lives in an AsyncLocal, so nesting follows the async call flow: a Task opened
 * inside another becomes its child and is indented one level deeper. Info attaches notes to
 * whichever scope is current, and those notes are printed on its line. Scopes must be disposed in
 * reverse order of opening, because disposing makes the parent current again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Oblatix.ManicTime.Shared.Profiling
{
    public static class Profiler
    {
        private static readonly AsyncLocal<Scope> CurrentScope = new AsyncLocal<Scope>();

        public static IDisposable Task([CallerMemberName] string name = null, string details = null)
        {
            var scope = new Scope(name, details, CurrentScope.Value);
            CurrentScope.Value = scope;
            return new Disposable(() =>
            {
                scope.Stopwatch.Stop();
                CurrentScope.Value = scope.Parent;
                // Two spaces per level, so a scope at depth 2 prints with four leading spaces.
                var indent = new string(' ', scope.Depth * 2);
                string notes;
                // Notes are locked because Info may be called from other threads that see the same
                // scope.
                lock (scope.Notes)
                {
                    notes = string.Join(", ", scope.Notes);
                }

                Trace.WriteLine($"{indent}{scope.Name} {scope.Details} {scope.Stopwatch.ElapsedMilliseconds} ms {notes}");
            });
        }

        public static IDisposable NewTask(string name)
        {
            var outerScope = CurrentScope.Value;
            // Clearing the current scope makes the new task a root at depth 0, unrelated to the
            // scope around it; disposing puts the outer scope back.
            CurrentScope.Value = null;
            var task = Task(name);
            return new Disposable(() =>
            {
                task.Dispose();
                CurrentScope.Value = outerScope;
            });
        }

        public static void Info(string name, string value = null)
        {
            var scope = CurrentScope.Value;
            if (scope == null)
            {
                // Outside any scope, the note is dropped.
                return;
            }

            lock (scope.Notes)
            {
                // Stored as name=value, or as the bare name when value is null.
                scope.Notes.Add(value == null ? name : name + "=" + value);
            }
        }

        private class Scope
        {
            public Scope(string name, string details, Scope parent)
            {
                Name = name;
                Details = details;
                Parent = parent;
                Depth = parent == null ? 0 : parent.Depth + 1;
            }

            public string Name { get; }

            public string Details { get; }

            public Scope Parent { get; }

            public int Depth { get; }

            public List<string> Notes { get; } = new List<string>();

            public Stopwatch Stopwatch { get; } = Stopwatch.StartNew();
        }
    }
}
