/*
 * Stand-in for the Unity engine's immediate-mode GUI (GUI, GUISkin, GUILayout). No renderer can be
 * had, so each control is written to the console as text as it is drawn: a window's title, labels,
 * toggles with their state, buttons and slider values, with the controls of one horizontal group
 * on one line. The player's input comes from the host: GUI.Click names a button or toggle by its
 * label, GUI.Slide gives a value to the slider on a row whose first label is named. Each input is
 * used once, by the first control of the next window that matches it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public class GUISkin
    {
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin;

        static readonly List<string> clicks = new List<string>();
        static readonly List<KeyValuePair<string, float>> slides = new List<KeyValuePair<string, float>>();

        public static void Click(string label) { clicks.Add(label.Trim()); }

        public static void Slide(string rowLabel, float value)
        {
            slides.Add(new KeyValuePair<string, float>(rowLabel.Trim(), value));
        }

        internal static bool TakeClick(string label) => clicks.Remove(label.Trim());

        internal static void TakeSlide(string rowLabel, ref float value)
        {
            int i = slides.FindIndex(s => rowLabel != null && s.Key == rowLabel.Trim());
            if (i < 0) return;
            value = slides[i].Value;
            slides.RemoveAt(i);
        }

        /// <summary>Input that no control of this frame used is dropped.</summary>
        internal static void ClearInput()
        {
            clicks.Clear();
            slides.Clear();
        }

        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        static StringBuilder row;
        static string rowLabel;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            Write("=== " + text + " ===");
            func(id);
            Write("===");
            GUI.ClearInput();
            return screenRect;
        }

        public static void BeginVertical() { }
        public static void EndVertical() { }

        public static void BeginHorizontal()
        {
            row = new StringBuilder();
            rowLabel = null;
        }

        public static void EndHorizontal()
        {
            string line = row.ToString();
            row = null;
            Console.WriteLine(line);
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            if (row != null && rowLabel == null) rowLabel = text;
            Write(text);
        }

        public static bool Toggle(bool value, string text)
        {
            if (GUI.TakeClick(text)) value = !value;
            Write((value ? "[x]" : "[ ]") + text);
            return value;
        }

        public static bool Button(string text)
        {
            Write("[" + text + "]");
            return GUI.TakeClick(text);
        }

        public static void Space(float pixels) { Write(""); }

        /// <summary>The value is kept within [leftValue, rightValue], as a slider handle is.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            GUI.TakeSlide(rowLabel, ref value);
            value = Mathf.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            Write(string.Format(CultureInfo.InvariantCulture, "<{0:0.###} of {1}..{2}>", value, leftValue, rightValue));
            return value;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        static void Write(string text)
        {
            if (row == null) Console.WriteLine(text);
            else row.Append(row.Length > 0 ? "  " : "").Append(text);
        }
    }
}
