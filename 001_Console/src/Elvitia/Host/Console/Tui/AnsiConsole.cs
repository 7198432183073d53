using System.Runtime.InteropServices;
using System.Text;

namespace Elvitia.Host.Console.Tui
{
    /// <summary>
    /// ANSI/VT100 drawing on the terminal. Output is buffered and written by <see cref="Flush"/>
    /// to the stream set with <see cref="SetOutputStream"/> (the console's own output by default).
    /// Rows and columns are 0-based.
    /// </summary>
    public static class AnsiConsole
    {
        private const string Esc = "\u001b[";
        /// <summary>
        /// Each Append is atomic, but a sequence such as MoveTo followed by text is not. One screen
        /// should be drawn from one thread.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly StringBuilder Buffer = new();
        private static TextWriter? _output;

        public static void SetOutputStream(TextWriter output)
        {
            lock (Gate) _output = output;
        }

        public static void EnableWindowsVt100()
        {
            if (!OperatingSystem.IsWindows()) return;
            var handle = GetStdHandle(-11); // STD_OUTPUT_HANDLE
            // Keeps the existing mode bits and adds VT processing. A failure, e.g. when output is
            // not a console, is ignored.
            if (GetConsoleMode(handle, out var mode))
                SetConsoleMode(handle, mode | 0x0004); // ENABLE_VIRTUAL_TERMINAL_PROCESSING
        }

        /// <summary>
        /// 1049h switches to the alternate screen, and 1049l brings back the normal screen and its
        /// scrollback.
        /// </summary>
        public static void EnableAlternateBuffer() => Append(Esc + "?1049h");
        public static void DisableAlternateBuffer() => Append(Esc + "?1049l");
        public static void HideCursor() => Append(Esc + "?25l");
        public static void ShowCursor() => Append(Esc + "?25h");
        public static void ClearScreen() => Append(Esc + "2J" + Esc + "H");
        public static void ResetStyle() => Append(Esc + "0m");
        public static void SetBold() => Append(Esc + "1m");
        public static void SetDim() => Append(Esc + "2m");
        /// <summary>
        /// ANSI positions are 1-based, so MoveTo(0, 0) emits ESC[1;1H.
        /// </summary>
        public static void MoveTo(int row, int col) => Append($"{Esc}{row + 1};{col + 1}H");

        public static void SetForeground(ConsoleColor color) => Append($"{Esc}{ForegroundCode(color)}m");

        public static void WriteRaw(char c) => Append(c.ToString());
        public static void WriteRaw(string text) => Append(text);

        /// <summary>Writes at the position; with a width the text is cut or padded to it.</summary>
        public static void WriteAt(int row, int col, string text, int width = -1)
        {
            MoveTo(row, col);
            Append(Fit(text, width));
        }

        public static void WriteAtColored(int row, int col, string text, ConsoleColor color, int width = -1)
        {
            MoveTo(row, col);
            SetForeground(color);
            Append(Fit(text, width));
            ResetStyle();
        }

        public static void WriteAtReverse(int row, int col, string text, int width = -1)
        {
            MoveTo(row, col);
            // 7m is reverse video; ResetStyle after the text turns it off again.
            Append(Esc + "7m");
            Append(Fit(text, width));
            ResetStyle();
        }

        public static void ClearRegion(int top, int left, int height, int width)
        {
            // A negative width gives blank rows of no length, which write nothing.
            var blank = new string(' ', Math.Max(0, width));
            for (int r = 0; r < height; r++)
                WriteAt(top + r, left, blank);
        }

        public static void DrawBox(int top, int left, int height, int width)
        {
            // A box needs at least 2×2. A width of 5 gives three '─' between the corners.
            if (height < 2 || width < 2) return;
            var horizontal = new string('─', width - 2);
            WriteAt(top, left, "┌" + horizontal + "┐");
            for (int r = 1; r < height - 1; r++)
            {
                WriteAt(top + r, left, "│");
                WriteAt(top + r, left + width - 1, "│");
            }
            WriteAt(top + height - 1, left, "└" + horizontal + "┘");
        }

        public static void Flush()
        {
            lock (Gate)
            {
                if (Buffer.Length == 0) return;
                // Without SetOutputStream, this is Console.Out as it is at flush time.
                var output = _output ?? System.Console.Out;
                output.Write(Buffer.ToString());
                output.Flush();
                Buffer.Clear();
            }
        }

        private static void Append(string text)
        {
            lock (Gate) Buffer.Append(text);
        }

        private static string Fit(string text, int width)
        {
            if (width < 0) return text;
            // Cuts by char count, not display width: Fit("abcdef", 4) is "abcd", Fit("ab", 4) is
            // "ab  ". A width of 0 gives "", and a negative width means no fitting.
            return text.Length > width ? text[..width] : text.PadRight(width);
        }

        /// <summary>
        /// 30–37 are the normal colours and 90–97 the bright ones. White and any other value fall
        /// to 97.
        /// </summary>
        private static int ForegroundCode(ConsoleColor color) => color switch
        {
            ConsoleColor.Black => 30,
            ConsoleColor.DarkRed => 31,
            ConsoleColor.DarkGreen => 32,
            ConsoleColor.DarkYellow => 33,
            ConsoleColor.DarkBlue => 34,
            ConsoleColor.DarkMagenta => 35,
            ConsoleColor.DarkCyan => 36,
            ConsoleColor.Gray => 37,
            ConsoleColor.DarkGray => 90,
            ConsoleColor.Red => 91,
            ConsoleColor.Green => 92,
            ConsoleColor.Yellow => 93,
            ConsoleColor.Blue => 94,
            ConsoleColor.Magenta => 95,
            ConsoleColor.Cyan => 96,
            _ => 97,
        };

        /// <summary>
        /// These calls are made only after the OperatingSystem.IsWindows check in
        /// EnableWindowsVt100.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);
    }
}
