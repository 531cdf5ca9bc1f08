/*
 * Runs a scene headless as a loop driven by text. Main checks the scene name, loads the scene,
 * then interleaves fixed 1/30 s frames with commands read from standard input. A background thread
 * only queues lines; the main thread alone runs them and steps the engine, so EngineHost is never
 * called from two threads. Execute handles one line and returns the clock time before which no
 * further line is taken; this is how wait holds input back while frames keep running. Click and
 * Drag move the pointer and advance frames themselves through Frames, which blocks the main loop
 * in the meantime.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Opencoding.CommandHandlerSystem;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part of Unity: loads one scene, runs about 30 frames a second in real time and
    /// feeds typed lines to it until standard input ends.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The simulated time per frame is also the real-time pacing step, so simulated time and
        /// wall-clock time move together while frames keep up.
        /// </summary>
        const float FrameTime = 1f / 30f;

        public static int Main(string[] args)
        {
            // Uses the game scene when no argument is given.
            string scene = args.Length > 0 ? args[0] : "game";
            Scenes.Register();
            // Names is checked after Register, so a scene that is registered but not listed in
            // Names cannot be chosen here.
            if (!Scenes.Names.Contains(scene))
            {
                Console.Error.WriteLine("Unknown scene " + scene + "; use one of: " + string.Join(", ", Scenes.Names));
                // Exit code 2 means an unknown scene; Main returns 0 when input ends normally.
                return 2;
            }
            EngineHost.LoadScene(scene);

            // An unbounded queue between the reader thread and the main loop. The CompleteAdding
            // call at end of input is what lets the loop stop.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            });
            // Marked as a background thread, so a reader still blocked in ReadLine does not keep
            // the process alive after Main returns.
            reader.IsBackground = true;
            reader.Start();

            var clock = Stopwatch.StartNew();
            // nextFrame is the clock time at which the next frame is due. waitUntil holds input
            // back until a wait has passed, while frames keep running.
            double nextFrame = 0, waitUntil = 0;
            while (true)
            {
                // Lines are only taken once any wait has passed. During a wait the loop goes
                // straight to frame pacing, so about 30 frames a second still run.
                if (clock.Elapsed.TotalSeconds >= waitUntil)
                {
                    string line;
                    if (lines.TryTake(out line))
                    {
                        waitUntil = Execute(line.Trim(), clock.Elapsed.TotalSeconds);
                        // Commands such as click and drag run their own frames and take real time.
                        // Moving the schedule up to now avoids a burst of catch-up frames
                        // afterwards.
                        nextFrame = Math.Max(nextFrame, clock.Elapsed.TotalSeconds);
                        // Returns for the next queued line before stepping a frame, so a run of
                        // lines without waits all executes between the same two frames.
                        continue;
                    }
                    // The loop exits only when input has ended and the queue is empty, so every
                    // queued line runs first. A pending wait also skips this check, so a trailing
                    // wait still plays out.
                    if (lines.IsCompleted)
                    {
                        break;
                    }
                }
                // A negative value means the loop is late, and the frame runs at once without
                // sleeping.
                double sleep = nextFrame - clock.Elapsed.TotalSeconds;
                if (sleep > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(sleep));
                }
                EngineHost.Frame(FrameTime);
                nextFrame += FrameTime;
                // Example: a frame that stalled for 3 s leaves nextFrame more than a second
                // behind, so it resets to now instead of running about 90 frames back to back.
                if (nextFrame < clock.Elapsed.TotalSeconds - 1)
                {
                    // Too far behind (a slow frame): don't try to catch up.
                    nextFrame = clock.Elapsed.TotalSeconds;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs one typed line and returns until when (in seconds of the clock) the next line waits.
        /// </summary>
        static double Execute(string line, double now)
        {
            // Blank lines and lines starting with # are skipped without delaying input, so a
            // script can carry comments.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return now;
            }
            // Runs of spaces collapse. The caller has trimmed the line, so a non-empty line always
            // has words[0].
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Extra arguments beyond the ones a command reads are ignored. A missing argument
                // throws IndexOutOfRangeException, which is reported below.
                switch (words[0])
                {
                    case "wait":
                        // Only wait returns a time later than now: "wait 2" at clock 5 holds input
                        // until 7.
                        return now + Number(words[1]);
                    case "tap":
                        // The path is everything after the command word, so unlike the split words
                        // it may contain spaces.
                        string path = line.Substring(4).Trim();
                        if (!EngineHost.Tap(path))
                        {
                            Console.WriteLine("Nothing to tap at " + path);
                        }
                        return now;
                    case "click":
                        Click(Number(words[1]), Number(words[2]));
                        return now;
                    case "drag":
                        Drag(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]), Number(words[5]));
                        return now;
                    case "pause":
                        EngineHost.Pause(true);
                        return now;
                    case "resume":
                        EngineHost.Pause(false);
                        return now;
                    case "screen":
                        EngineHost.SetScreen((int)Number(words[1]), (int)Number(words[2]));
                        return now;
                    case "look":
                        // Look gets null when there is no argument, and otherwise the rest of the
                        // line after the command word.
                        Console.Write(EngineHost.Look(words.Length > 1 ? line.Substring(5).Trim() : null));
                        return now;
                    default:
                        // Any other first word passes the whole line, unsplit, to the command
                        // handler system.
                        CommandHandlers.RunCommand(line);
                        return now;
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Example: "click 10" has no words[2], so it prints this message and the script
                // continues with the next line.
                Console.WriteLine("Missing argument in: " + line);
                return now;
            }
            catch (FormatException)
            {
                // Reached by any number that cannot be parsed, as in "click ten 5".
                Console.WriteLine("Bad number in: " + line);
                return now;
            }
        }

        static float Number(string text)
        {
            // Uses the invariant culture, so "0.5" parses the same whatever the machine's locale.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        static void Frames(float seconds)
        {
            var clock = Stopwatch.StartNew();
            // Runs frames until their simulated time reaches seconds: Frames(FrameTime) runs one
            // frame, Frames(0.05f) runs two, and Frames(0) runs none.
            for (int i = 0; i * FrameTime < seconds; i++)
            {
                EngineHost.Frame(FrameTime);
                // Paces against its own stopwatch, so frame i+1 does not start until (i+1)/30 s
                // after the call.
                double sleep = (i + 1) * FrameTime - clock.Elapsed.TotalSeconds;
                if (sleep > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(sleep));
                }
            }
        }

        /// <summary>
        /// A press and a release at one screen point (pixels, origin bottom-left).
        /// </summary>
        public static void Click(float x, float y, Action<float> frames = null)
        {
            // frames lets a caller advance time some other way. By default each step runs in real
            // time through Frames.
            frames = frames ?? Frames;
            EngineHost.Pointer(x, y, true);
            // Runs a frame between press and release, so the engine sees the pointer held for one
            // frame before it lifts.
            frames(FrameTime);
            EngineHost.Pointer(x, y, false);
            frames(FrameTime);
        }

        /// <summary>
        /// Moves the pressed pointer from (x1, y1) to (x2, y2) in the given seconds, then lifts it.
        /// </summary>
        public static void Drag(float x1, float y1, float x2, float y2, float seconds, Action<float> frames = null)
        {
            frames = frames ?? Frames;
            // There is always at least one step. With seconds 0, steps is 1, so the pointer is
            // pressed at the start, pressed at the end, then released.
            int steps = Math.Max(1, (int)(seconds / FrameTime));
            // i runs up to steps inclusive, so both end points are sent while pressed, and t moves
            // from 0 to 1 in equal parts.
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                EngineHost.Pointer(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t, true);
                frames(FrameTime);
            }
            EngineHost.Pointer(x2, y2, false);
            frames(FrameTime);
        }
    }
}
