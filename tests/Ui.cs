// Helpers for driving the program's own windows from the tests (under Mono and Xvfb).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    static class Ui
    {
        /// Runs body on the tests' one STA thread, rethrowing its failure. One thread for all: Mono's
        /// WindowsFormsSynchronizationContext posts every await continuation to the thread that first
        /// made one, so windows on a later thread would never see their awaits finish. That thread
        /// makes the first one and keeps pumping messages between bodies.
        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                bodies.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new Exception(error.Message, error);
        }
        static readonly System.Collections.Concurrent.BlockingCollection<Action> bodies = Start();
        static System.Collections.Concurrent.BlockingCollection<Action> Start()
        {
            var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); ready.Set();
                while (true) { Action body; if (queue.TryTake(out body, 20)) body(); else Application.DoEvents(); }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
            return queue;
        }

        /// Pumps window messages until the condition holds (or the time runs out).
        public static void Pump(Func<bool> until, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(until(), "condition not reached in time");
        }

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);

        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        public static Button ButtonNamed(Control c, string text) => All(c).OfType<Button>().FirstOrDefault(b => b.Text == text);
    }
}
