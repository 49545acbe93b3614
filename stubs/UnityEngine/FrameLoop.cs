// NOT part of Unity's API: written for this project as the stand-in engine's main loop. A host
// (the example, the tests) calls FrameLoop.Step once a frame and feeds input through the setters
// here; everything Unity would do between frames happens inside Step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private enum InputKind
        {
            Press,
            Release,
            Move,
            Wheel,
        }

        private struct QueuedInput
        {
            public InputKind Kind;
            public KeyCode Key;
            public float X, Y;
        }

        // One IMGUI event to deliver this frame, recorded as input is applied.
        private struct GuiInput
        {
            public EventType Type;
            public Vector2 MousePosition;
            public int Button;
        }

        // The host may queue input from another thread than the one stepping frames.
        private static readonly Queue<QueuedInput> s_Queue = new Queue<QueuedInput>();

        internal static bool InFrame { get; private set; }

        // Set once the frame has reached its end-of-frame point.
        internal static bool PastEndOfFrame { get; private set; }

        /// <summary>
        /// Runs one frame: advances Time by deltaSeconds (scaled by Time.timeScale for the scaled
        /// clock); applies the input queued since the last step; runs Start for new scripts,
        /// Update, the coroutines waiting on null, WaitForSeconds or a CustomYieldInstruction,
        /// OnGUI once per IMGUI event (Layout, each mouse event, Repaint), the
        /// WaitForEndOfFrame coroutines, and last the destroys asked for during the frame.
        /// </summary>
        public static void Step(float deltaSeconds)
        {
            if (InFrame) throw new InvalidOperationException("FrameLoop.Step was called from inside a frame.");
            InFrame = true;
            PastEndOfFrame = false;
            try
            {
                Time.Advance(deltaSeconds);
                var gui = ApplyInput();
                MonoBehaviour.RunStarts();
                MonoBehaviour.RunUpdates();
                Coroutine.RunAfterUpdate();
                RunGui(gui);
                PastEndOfFrame = true;
                Coroutine.RunEndOfFrame();
                Object.ProcessPendingDestroys();
            }
            finally
            {
                Input.EndFrame();
                InFrame = false;
            }
        }

        // ---- Input for the host; it takes effect at the next Step ----

        public static void KeyDown(KeyCode key)
        {
            Enqueue(new QueuedInput { Kind = InputKind.Press, Key = key });
        }

        public static void KeyUp(KeyCode key)
        {
            Enqueue(new QueuedInput { Kind = InputKind.Release, Key = key });
        }

        // x, y in screen pixels, origin at the bottom left, as Input.mousePosition.
        public static void MouseMove(float x, float y)
        {
            Enqueue(new QueuedInput { Kind = InputKind.Move, X = x, Y = y });
        }

        // 0 left, 1 right, 2 middle.
        public static void MouseDown(int button)
        {
            KeyDown(KeyCode.Mouse0 + button);
        }

        public static void MouseUp(int button)
        {
            KeyUp(KeyCode.Mouse0 + button);
        }

        // Positive amounts scroll up, as Input.mouseScrollDelta.y.
        public static void Wheel(float amount)
        {
            Enqueue(new QueuedInput { Kind = InputKind.Wheel, Y = amount });
        }

        /// <summary>Sends OnApplicationQuit to every script on an active object, then destroys every
        /// object (OnDestroy), as Unity does when the application quits.</summary>
        public static void Quit()
        {
            if (InFrame) throw new InvalidOperationException("FrameLoop.Quit was called from inside a frame.");
            MonoBehaviour.RunApplicationQuit();
            Object.DestroyAll();
        }

        private static void Enqueue(QueuedInput input)
        {
            lock (s_Queue) s_Queue.Enqueue(input);
        }

        // Applies the queued input in order. A key or button that already changed this frame stops
        // the queue there: its second change (a release right after the press) and everything after
        // it wait for the next frame, so every change is seen for one whole frame.
        private static List<GuiInput> ApplyInput()
        {
            var gui = new List<GuiInput>();
            var changed = new HashSet<KeyCode>();
            lock (s_Queue)
            {
                while (s_Queue.Count > 0)
                {
                    var input = s_Queue.Peek();
                    if ((input.Kind == InputKind.Press || input.Kind == InputKind.Release) && changed.Contains(input.Key)) break;
                    s_Queue.Dequeue();
                    var mouse = GuiMouse();
                    switch (input.Kind)
                    {
                        case InputKind.Press:
                            if (!Input.Press(input.Key)) break;
                            changed.Add(input.Key);
                            if (Input.IsMouseKey(input.Key))
                                gui.Add(new GuiInput { Type = EventType.MouseDown, MousePosition = mouse, Button = input.Key - KeyCode.Mouse0 });
                            break;
                        case InputKind.Release:
                            if (!Input.Release(input.Key)) break;
                            changed.Add(input.Key);
                            if (Input.IsMouseKey(input.Key))
                                gui.Add(new GuiInput { Type = EventType.MouseUp, MousePosition = mouse, Button = input.Key - KeyCode.Mouse0 });
                            break;
                        case InputKind.Move:
                            Input.MoveMouse(input.X, input.Y);
                            // IMGUI in a player reports movement only while a button is held (a drag).
                            if (Input.AnyMouseButtonHeld())
                                gui.Add(new GuiInput { Type = EventType.MouseDrag, MousePosition = GuiMouse() });
                            break;
                        case InputKind.Wheel:
                            Input.Scroll(input.Y);
                            break;
                    }
                }
            }
            return gui;
        }

        // IMGUI coordinates: origin at the top left, y down.
        private static Vector2 GuiMouse()
        {
            var p = Input.mousePosition;
            return new Vector2(p.x, Screen.height - p.y);
        }

        private static void RunGui(List<GuiInput> inputs)
        {
            var mouse = GuiMouse();
            var events = new List<GuiInput>();
            events.Add(new GuiInput { Type = EventType.Layout, MousePosition = mouse });
            events.AddRange(inputs);
            events.Add(new GuiInput { Type = EventType.Repaint, MousePosition = mouse });
            try
            {
                foreach (var input in events)
                {
                    // One Event object per event, shared by every handler, so that Use() in one
                    // handler shows as EventType.Used to the handlers after it.
                    // The position is given in screen GUI space, which it is under the reset matrix.
                    GUI.BeginOnGUI();
                    var e = new Event
                    {
                        type = input.Type,
                        mousePosition = input.MousePosition,
                        button = input.Button,
                    };
                    MonoBehaviour.RunOnGUI(e);
                }
            }
            finally
            {
                Event.current = null;
            }
        }
    }
}
