/*
 * Shows a full-screen prompt that collects a host secret key. Run switches to the alternate screen
 * buffer with the cursor hidden, and restores the terminal in a finally block even when the loop
 * throws. RunLoop polls the keyboard every 50 ms, redraws only after a resize or a key, and ends
 * with the trimmed key on Enter or null on Esc. Draw paints a fixed-size box centered in the
 * window.
 */
namespace Elvitia.Host.Console.Tui
{
    public static class SetupWizard
    {
        /// <summary>
        /// Shows the setup wizard. Returns the secret key, or null if the user pressed Esc.
        /// </summary>
        public static string? Run()
        {
            AnsiConsole.EnableWindowsVt100();
            AnsiConsole.EnableAlternateBuffer();
            AnsiConsole.HideCursor();
            AnsiConsole.Flush();

            try
            {
                return RunLoop();
            }
            finally
            {
                AnsiConsole.ShowCursor();
                AnsiConsole.DisableAlternateBuffer();
                AnsiConsole.ResetStyle();
                AnsiConsole.Flush();
            }
        }

        private static string? RunLoop()
        {
            var input = string.Empty;
            var status = string.Empty;

            // Starting at 0 makes the first pass count as a resize, so the screen is cleared and
            // drawn once before any key arrives.
            int prevW = 0, prevH = 0;

            while (true)
            {
                int screenWidth = System.Console.WindowWidth;
                int screenHeight = System.Console.WindowHeight;

                bool firstDraw = screenWidth != prevW || screenHeight != prevH;
                // A size change clears the whole screen, because the centered box moves and its
                // old copy would otherwise remain.
                if (firstDraw)
                {
                    prevW = screenWidth;
                    prevH = screenHeight;
                    AnsiConsole.ClearScreen();
                }

                // Only draw when something changed — no floating rows
                if (firstDraw)
                {
                    Draw(screenWidth, screenHeight, input, status);
                }

                // Handle keyboard input
                while (System.Console.KeyAvailable)
                {
                    var key = System.Console.ReadKey(intercept: true);

                    if (key.Key == ConsoleKey.Escape)
                        return null;

                    if (key.Key == ConsoleKey.Enter)
                    {
                        // A blank key is refused: the error is shown and the inner loop ends,
                        // leaving any remaining buffered keys for the next pass. The next accepted
                        // key clears the message.
                        if (string.IsNullOrWhiteSpace(input))
                        {
                            status = "Secret key cannot be empty.";
                            Draw(screenWidth, screenHeight, input, status);
                            break;
                        }
                        // Only the returned value is trimmed; the text on screen keeps its spaces.
                        return input.Trim();
                    }

                    if (key.Key == ConsoleKey.Backspace)
                    {
                        if (input.Length > 0)
                            input = input[..^1];
                    }
                    else if (!char.IsControl(key.KeyChar))
                    {
                        input += key.KeyChar;
                    }

                    status = string.Empty;
                    Draw(screenWidth, screenHeight, input, status);
                }

                Thread.Sleep(50);
            }
        }

        private static void Draw(int screenWidth, int screenHeight, string input, string status)
        {
            // innerW is the box width less a border and one blank column on each side; text and
            // input are cut to this width.
            const int boxW = 68, boxH = 12, innerW = boxW - 4;
            // For an 80x24 window the box starts at column 6, row 6, with text at column 8.
            // Smaller windows clamp to 0 instead of going negative.
            int left = Math.Max(0, (screenWidth - boxW) / 2);
            int topBase = Math.Max(0, (screenHeight - boxH) / 2);
            int textX = left + 2;

            AnsiConsole.ClearRegion(topBase, left, boxH, boxW);
            AnsiConsole.DrawBox(topBase, left, boxH, boxW);

            var title = " Host Setup ";
            int titleX = left + (boxW - title.Length) / 2;
            AnsiConsole.SetBold();
            AnsiConsole.WriteAt(topBase, titleX, title);
            AnsiConsole.ResetStyle();

            AnsiConsole.WriteAt(topBase + 2, textX,
                "Set up your host at https://manager.nodehub.example", innerW);
            AnsiConsole.WriteAt(topBase + 3, textX,
                "and enter your host's secret key below.", innerW);

            AnsiConsole.WriteAt(topBase + 5, textX, "Secret Key:");
            int inputRow = topBase + 6;
            // Longer input shows only its last innerW characters, so the end being typed stays
            // visible; a 70-character key shows characters 7 to 70.
            var displayInput = input.Length > innerW
                ? input[^innerW..]
                : input;
            AnsiConsole.WriteAtReverse(inputRow, textX, displayInput, innerW);

            int statusRow = topBase + 8;
            // The status row is blanked first so a shorter or empty message fully replaces the
            // previous one.
            AnsiConsole.WriteAt(statusRow, textX, new string(' ', innerW));
            if (!string.IsNullOrEmpty(status))
                AnsiConsole.WriteAtColored(statusRow, textX, status, ConsoleColor.Red);

            // The last inner row, just above the bottom border.
            int hintRow = topBase + boxH - 2;
            AnsiConsole.SetDim();
            AnsiConsole.WriteAt(hintRow, textX, "Enter:Continue  Esc:Quit");
            AnsiConsole.ResetStyle();

            AnsiConsole.Flush();
        }
    }
}
