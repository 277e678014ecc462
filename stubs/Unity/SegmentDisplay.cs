// Stands in for the Leguar segment display asset: holds the characters set for display.
using System.Text;
using UnityEngine;

namespace Leguar.SegmentDisplay
{
    public class SegmentDisplay : MonoBehaviour
    {
        readonly StringBuilder chars = new StringBuilder();

        // The characters shown, left to right.
        public string Text { get { return chars.ToString(); } }

        public SingleSegment this[int index] { get { return new SingleSegment(this, index); } }

        public void SetText(string text)
        {
            chars.Clear().Append(text);
        }

        internal void SetChar(int index, char c)
        {
            while (chars.Length <= index) chars.Append(' ');
            chars[index] = c;
        }
    }

    // One digit of a display.
    public class SingleSegment
    {
        readonly SegmentDisplay display;
        readonly int index;

        internal SingleSegment(SegmentDisplay display, int index)
        {
            this.display = display;
            this.index = index;
        }

        public void SetChar(char c) { display.SetChar(index, c); }
    }
}
