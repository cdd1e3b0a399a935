/*
 * Stand-in of the game and of UnityEngine, not them: the immediate-mode controls that the settings
 * window draws, with no renderer. Each control prints one line with its label and value when
 * drawn, and takes the line typed for it (its label's start, then the value) on the next draw.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Verse
{
    public enum GameFont
    {
        Tiny,
        Small,
        Medium
    }

    public class Listing_Standard
    {
        /// <summary>
        /// The typed line waiting for its control; a control that takes it sets it back to null.
        /// </summary>
        public static string input;

        public Listing_Standard(GameFont font)
        {
        }

        public void Begin(Rect rect)
        {
        }

        public void End()
        {
        }

        public void Gap(float gapHeight = 12f)
        {
        }

        public void GapLine(float gapHeight = 12f)
        {
            Console.WriteLine("  ----");
        }

        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f)
        {
            if (Takes(label, out string value))
            {
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float typed))
                {
                    val = Math.Max(min, Math.Min(max, typed));
                }
                else
                {
                    Log.Error("Not a number: " + value);
                }
            }
            Console.WriteLine("  " + label + " [slider " + min + " to " + max + ": " + val + "]");
            return val;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (Takes(label, out string value))
            {
                if (value == "on" || value == "off")
                {
                    checkOn = value == "on";
                }
                else
                {
                    Log.Error("A checkbox takes on or off, not " + value);
                }
            }
            Console.WriteLine("  " + label + " [" + (checkOn ? "on" : "off") + "]");
        }

        public bool ButtonText(string label)
        {
            Console.WriteLine("  (" + label + ")");
            return Takes(label, out string _);
        }

        private static bool Takes(string label, out string value)
        {
            value = null;
            if (input == null)
            {
                return false;
            }
            int space = input.LastIndexOf(' ');
            if (!label.StartsWith(space < 0 ? input : input.Substring(0, space), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            value = input.Substring(space + 1);
            input = null;
            return true;
        }
    }

    public static class Widgets
    {
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
        }

        public static void EndScrollView()
        {
        }
    }
}

namespace UnityEngine
{
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Moving the left edge keeps the right edge where it is.
        /// </summary>
        public float xMin
        {
            get { return x; }
            set { width += x - value; x = value; }
        }

        public float yMax
        {
            get { return y + height; }
            set { height = value - y; }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public static Vector2 zero
        {
            get { return new Vector2(); }
        }
    }

    public static class Mathf
    {
        public static float Round(float f)
        {
            return (float)Math.Round(f);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }
    }
}
