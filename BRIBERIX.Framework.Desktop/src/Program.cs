/*
 * Runs a small Windows desktop helper that either serves one-line text commands over a named pipe
 * or runs a single command taken from its own arguments. Both paths go through one
 * case-insensitive table that maps command names to handlers taking string arguments and returning
 * a reply string. NOTIFY shows a borderless topmost overlay on a separate STA thread and returns
 * at once. CONFIRM shows a Yes/No dialog on its own STA thread and blocks until that dialog closes
 * or times out. InitializeCommandHandlers must fill the table before any dispatch.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace BRIBERIX.Framework.Desktop
{
    /// <summary>
    /// Holds the Win32 imports, the command table and every handler as static members, so all state
    /// is process-wide.
    /// </summary>
    class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        /// <summary>
        /// Passing -1 as the insert-after handle to SetWindowPos puts the window in the topmost
        /// z-order band, above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        
        // Flags for SetWindowPos
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        
        /// <summary>
        /// The field order Left, Top, Right, Bottom matches the Win32 RECT layout that
        /// GetWindowRect fills through its out parameter.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// The OrdinalIgnoreCase comparer makes lookups ignore case, so "ping" and "PING" reach the
        /// same handler. The table is written only during startup and read afterwards.
        /// </summary>
        private static readonly Dictionary<string, Func<string[], string>> CommandHandlers = new Dictionary<string, Func<string[], string>>(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// With no arguments, or with a first argument of "server" in any case, the process becomes
        /// the pipe server. Any other first argument is treated as a command name, and the
        /// remaining arguments become that command's arguments.
        /// </summary>
        static void Main(string[] args)
        {
            // Must run first, because both the server path and the direct path look commands up in
            // the table this fills.
            InitializeCommandHandlers();
            
            // Handle different modes
            string mode = args.Length > 0 ? args[0].ToLower() : "server";
            
            if (mode == "server")
            {
                RunServerMode();
            }
            else
            {
                // Direct command execution mode
                if (args.Length > 0)
                {
                    // The name is upper-cased only for messages, since the table's comparer
                    // already ignores case.
                    string commandName = args[0].ToUpper();
                    if (CommandHandlers.ContainsKey(commandName))
                    {
                        try
                        {
                            // Drops the command name. For "notify Saved 3", the handler receives
                            // ["Saved", "3"].
                            string[] commandArgs = new string[args.Length - 1];
                            Array.Copy(args, 1, commandArgs, 0, commandArgs.Length);
                            string result = CommandHandlers[commandName](commandArgs);
                            Console.WriteLine(result);
                            // The exit code is 1 for an empty reply or one starting with "ERROR",
                            // and 0 otherwise. DECLINED from CONFIRM therefore still exits with 0,
                            // and only stdout tells it apart from APPROVED.
                            Environment.Exit(string.IsNullOrEmpty(result) || result.StartsWith("ERROR") ? 1 : 0);
                        }
                        catch (Exception ex)
                        {
                            // Only exceptions that escape a handler land here. Handlers that catch
                            // their own failures return an "ERROR" string instead.
                            Console.WriteLine($"ERROR: {ex.Message}");
                            Environment.Exit(1);
                        }
                    }
                    else
                    {
                        // The unknown name is echoed upper-cased, followed by the list of valid
                        // names.
                        Console.WriteLine($"ERROR: Unknown command '{commandName}'");
                        ListAvailableCommands();
                        Environment.Exit(1);
                    }
                }
                else
                {
                    Console.WriteLine("BRIBERIX Framework Desktop Manager");
                    ListAvailableCommands();
                    Console.WriteLine("\nUse 'server' mode to run as a named pipe server for remote command execution.");
                }
            }
        }

        /// <summary>
        /// Registers the four command names. Adding a command means adding an entry here and a
        /// handler with the Func&lt;string[], string&gt; shape.
        /// </summary>
        private static void InitializeCommandHandlers()
        {
            CommandHandlers["PING"] = HandlePing;
            CommandHandlers["NOTIFY"] = HandleNotify;
            CommandHandlers["CONFIRM"] = HandleConfirm;
            CommandHandlers["HELP"] = HandleHelp;
        }

        private static void ListAvailableCommands()
        {
            Console.WriteLine("Available commands:");
            foreach (var command in CommandHandlers.Keys)
            {
                Console.WriteLine($"  {command}");
            }
        }

        /// <summary>
        /// Serves clients one at a time, forever. Each loop pass creates a pipe instance, accepts
        /// one client, reads one line, writes one reply line and disposes the pipe, so a client
        /// sends exactly one command per connection.
        /// </summary>
        private static void RunServerMode()
        {
            Console.WriteLine("[Desktop Manager] Server mode started. Listening on pipe: BRIBERIXDesktopManagerPipe");
            Console.WriteLine($"[Desktop Manager] Available commands: {string.Join(", ", CommandHandlers.Keys)}");

            while (true)
            {
                try
                {
                    // A maximum of one instance, together with this single-threaded loop, means a
                    // second client cannot connect while a command is being handled. During a
                    // CONFIRM that can last up to its whole timeout.
                    using (var pipe = new NamedPipeServerStream(
                        "BRIBERIXDesktopManagerPipe",
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous))
                    {
                        // Blocks this thread until a client connects. The Asynchronous option does
                        // not change this synchronous call.
                        pipe.WaitForConnection();
                        Console.WriteLine($"[Desktop Manager] Connection accepted at {DateTime.Now:O}");
                        using (var reader = new StreamReader(pipe))
                        using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                        {
                            string line = null;
                            try
                            {
                                // Returns null if the client disconnects without sending a line.
                                // The whitespace check below turns that into the empty-command
                                // error.
                                line = reader.ReadLine();
                                Console.WriteLine($"[Desktop Manager] Received command: '{line}'");

                                if (string.IsNullOrWhiteSpace(line))
                                {
                                    Console.WriteLine("[Desktop Manager] Writing response: ERROR: Empty command");
                                    writer.WriteLine("ERROR: Empty command");
                                }
                                else
                                {
                                    // ProcessCommand catches handler exceptions itself and returns
                                    // them as error text, so the inner catch here mainly sees read
                                    // and write failures on the pipe.
                                    string response = ProcessCommand(line);
                                    Console.WriteLine($"[Desktop Manager] Writing response: {response}");
                                    writer.WriteLine(response);
                                }
                                writer.Flush();
                                // Waits 20 ms after flushing, before the using blocks dispose the
                                // writer, reader and pipe and end the connection.
                                Thread.Sleep(20);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[Desktop Manager] Exception while processing command '{line}': {ex}");
                                writer.WriteLine($"ERROR: Exception in desktop manager: {ex.Message}");
                                writer.Flush();
                                Thread.Sleep(20);
                            }
                        }
                        Console.WriteLine($"[Desktop Manager] Connection closed at {DateTime.Now:O}");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in creating, accepting or disposing the pipe is logged. The 500
                    // ms pause keeps a repeating failure from spinning the loop at full speed
                    // before the next pipe is created.
                    Console.WriteLine($"[Desktop Manager] Pipe server error: {ex.Message}");
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Parses a pipe line into a name and arguments and dispatches it. Errors come back as
        /// strings starting with "ERROR" rather than as exceptions.
        /// </summary>
        private static string ProcessCommand(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
                return "ERROR: Empty command";

            // Only the space character separates tokens, and runs of spaces collapse. "NOTIFY
            // Build done 10" gives the parts [NOTIFY, Build, done, 10], while a tab stays inside a
            // token.
            var parts = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "ERROR: Empty command";

            // Upper-casing only affects the name shown in error text, because the lookup is
            // already case-insensitive.
            string commandName = parts[0].ToUpper();
            string[] args = new string[parts.Length - 1];
            Array.Copy(parts, 1, args, 0, args.Length);

            if (CommandHandlers.ContainsKey(commandName))
            {
                try
                {
                    return CommandHandlers[commandName](args);
                }
                catch (Exception ex)
                {
                    // Wraps any handler exception into a reply so the server loop keeps running.
                    return $"ERROR: Command execution failed: {ex.Message}";
                }
            }
            else
            {
                // Lists the valid names so a client can correct itself from the reply alone.
                return $"ERROR: Unknown command '{commandName}'. Available: {string.Join(", ", CommandHandlers.Keys)}";
            }
        }

        // Command Handlers
        private static string HandlePing(string[] args)
        {
            // The "O" format gives a round-trip ISO 8601 local timestamp, which lets a client see
            // that the reply is fresh.
            return $"PONG - Desktop Manager is running at {DateTime.Now:O}";
        }

        /// <summary>
        /// Builds the overlay text and lifetime from the arguments and starts the overlay without
        /// waiting for it.
        /// </summary>
        private static string HandleNotify(string[] args)
        {
            // With no arguments there is no text to show, so the overlay is never started.
            if (args.Length == 0)
                return "ERROR: NOTIFY requires a message";

            // Joins the words back with single spaces, so repeated spaces in the original line are
            // not kept.
            string message = string.Join(" ", args);
            int delaySeconds = 5; // Default delay

            // Check if last argument is a positive number for delay
            if (args.Length > 1 && int.TryParse(args[args.Length - 1], out int delay) && delay > 0)
            {
                // The trailing number counts as a delay only if at least two arguments exist and
                // it parses above zero. "hello 10" shows "hello" for 10 s, "10" alone shows "10"
                // for 5 s, and "hello 0" shows "hello 0" for 5 s.
                delaySeconds = delay;
                message = string.Join(" ", args, 0, args.Length - 1);
            }

            try
            {
                // Returns as soon as the UI thread starts, so "OK" means only that the thread was
                // launched. Errors raised inside that thread are written to the console and never
                // reach this reply.
                ShowNotificationOverlay(message, delaySeconds);
                return "OK: Notification displayed";
            }
            catch (Exception ex)
            {
                return $"ERROR: Failed to show notification: {ex.Message}";
            }
        }

        /// <summary>
        /// Same argument rule as NOTIFY, with a default of 30 s. Unlike NOTIFY, it blocks the
        /// caller until the dialog ends and maps the outcome to APPROVED or DECLINED.
        /// </summary>
        private static string HandleConfirm(string[] args)
        {
            if (args.Length == 0)
                return "ERROR: CONFIRM requires a message";

            string message = string.Join(" ", args);
            int timeoutSeconds = 30; // Default timeout

            // Check if last argument is a positive number for timeout
            if (args.Length > 1 && int.TryParse(args[args.Length - 1], out int timeout) && timeout > 0)
            {
                timeoutSeconds = timeout;
                message = string.Join(" ", args, 0, args.Length - 1);
            }

            try
            {
                // A timeout, a dialog closed without a button, or an error inside the dialog
                // thread all yield false and so DECLINED.
                bool result = ShowConfirmationDialog(message, timeoutSeconds);
                return result ? "APPROVED" : "DECLINED";
            }
            catch (Exception ex)
            {
                return $"ERROR: Failed to show confirmation: {ex.Message}";
            }
        }

        /// <summary>
        /// Static text kept by hand, so it must be updated when the command table changes.
        /// </summary>
        private static string HandleHelp(string[] args)
        {
            return "Available commands:\n" +
                "PING - Test connection\n" +
                "NOTIFY <message> [delay_seconds] - Show notification overlay\n" +
                "CONFIRM <message> [timeout_seconds] - Show confirmation dialog\n" +
                "HELP - Show this help";
        }

        // UI Methods
        private static void ShowNotificationOverlay(string message, int delaySeconds = 5)
        {
            // WinForms needs a thread with a message loop. This thread creates the form, pumps
            // messages in Application.Run and ends when the form closes.
            var notificationThread = new Thread(() =>
            {
                try
                {
                    // These calls configure the WinForms Application for rendering before this
                    // thread creates any window.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    var screenBounds = Screen.PrimaryScreen.Bounds;
                    var primaryColor = Color.FromArgb(255, 52, 152, 219);
                    var secondaryColor = Color.FromArgb(255, 41, 128, 185);

                    int boxWidth = 400;
                    int boxHeight = 250;
                    int buttonWidth = 100;

                    using (var font = new Font("Arial", 11, FontStyle.Regular))
                    using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        // Measures the message wrapped to 360 px (400 - 40) using a screen
                        // graphics context, to size the box to the text.
                        var measuredSize = graphics.MeasureString(message, font, boxWidth - 40);
                        // Clamps the width between 250 (the current boxHeight) and 400. A measured
                        // width of 200 gives max(250, min(400, 260)) = 260.
                        boxWidth = Math.Max(boxHeight, Math.Min(400, (int)measuredSize.Width + 60));
                        // The height is the measured text height plus 60, but at least 100 (the
                        // current buttonWidth). Text 18 px tall gives max(100, 78) = 100.
                        boxHeight = Math.Max(buttonWidth, (int)measuredSize.Height + 60);
                    }

                    var notificationForm = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar = false,
                        TopMost = true,
                        BackColor = primaryColor,
                        Opacity = 0.95,
                        Size = new Size(boxWidth, boxHeight),
                        StartPosition = FormStartPosition.Manual,
                        WindowState = FormWindowState.Normal
                    };

                    // Position at top-right corner of screen
                    notificationForm.Location = new Point(screenBounds.Width - boxWidth - 20, 20);

                    // The label fills the whole form. UseMnemonic = false shows "&" literally
                    // instead of treating it as an access-key marker.
                    var label = new Label
                    {
                        Text = message,
                        ForeColor = Color.White,
                        BackColor = primaryColor,
                        Font = new Font("Arial", 11, FontStyle.Regular),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Dock = DockStyle.Fill,
                        AutoSize = false,
                        UseMnemonic = false,
                        Padding = new Padding(15)
                    };

                    // A small close glyph pinned 30 px from the right edge and 5 px from the top
                    // of the computed box.
                    var closeButton = new Button
                    {
                        Text = "×",
                        Font = new Font("Arial", 14, FontStyle.Bold),
                        ForeColor = Color.White,
                        BackColor = Color.FromArgb(255, 231, 76, 60),
                        FlatStyle = FlatStyle.Flat,
                        Size = new Size(25, 25),
                        Location = new Point(boxWidth - 30, 5),
                        Cursor = Cursors.Hand
                    };

                    closeButton.FlatAppearance.BorderSize = 0;
                    // Closing the form ends Application.Run below, which lets this thread finish.
                    closeButton.Click += (sender, e) => notificationForm.Close();

                    notificationForm.Controls.Add(label);
                    notificationForm.Controls.Add(closeButton);
                    // Added after the full-size label, the button would sit behind it in z-order.
                    // Bringing it to the front keeps it visible and clickable.
                    closeButton.BringToFront();

                    // Auto-close timer with user-defined delay
                    var autoCloseTimer = new System.Windows.Forms.Timer
                    {
                        Interval = delaySeconds * 1000
                    };
                    // Stopping the timer before Close keeps it from ticking again. The interval is
                    // delaySeconds × 1000, so delays above 2147483 s overflow int arithmetic, and
                    // a wrapped value below 1 makes the Interval setter throw into this thread's
                    // catch.
                    autoCloseTimer.Tick += (sender, e) =>
                    {
                        autoCloseTimer.Stop();
                        notificationForm.Close();
                    };
                    autoCloseTimer.Start();

                    // Reading Handle creates the native window. The flags keep its size and
                    // position and do not activate it, so it floats above other windows without
                    // taking keyboard focus.
                    SetWindowPos(notificationForm.Handle, HWND_TOPMOST, 0, 0, 0, 0, 
                        SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                    notificationForm.Show();
                    // Runs the message loop on this thread until the form closes, either from the
                    // button or from the timer.
                    Application.Run(notificationForm);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error showing notification: {ex.Message}");
                }
            });

            // WinForms controls require a single-threaded apartment, which must be set before
            // Start. The thread is not joined, so the caller returns immediately.
            notificationThread.SetApartmentState(ApartmentState.STA);
            notificationThread.Start();
        }

        /// <summary>
        /// Shows a centered Yes/No dialog on its own STA thread and blocks until it ends. Returns
        /// true only when Yes was clicked.
        /// </summary>
        private static bool ShowConfirmationDialog(string message, int timeoutSeconds = 30)
        {
            // Written by the dialog thread's handlers and read after Join. It stays null if the
            // form closes by any other means, which the final ?? turns into false.
            bool? result = null;
            
            var dialogThread = new Thread(() =>
            {
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    var screenBounds = Screen.PrimaryScreen.Bounds;
                    var primaryColor = Color.FromArgb(255, 52, 152, 219);
                    
                    int boxWidth = 450;
                    int boxHeight = 300;
                    int buttonWidth = 80;
                    int buttonHeight = 30;
                    
                    using (var font = new Font("Arial", 11, FontStyle.Regular))
                    using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        // Wraps the text at 410 px (450 - 40) to size the dialog to it.
                        var measuredSize = graphics.MeasureString(message, font, boxWidth - 40);
                        // The width is clamped to 300–450 and the height is text plus 100, at
                        // least 150. The extra 100 px leaves room for the button row.
                        boxWidth = Math.Max(300, Math.Min(450, (int)measuredSize.Width + 60));
                        boxHeight = Math.Max(150, (int)measuredSize.Height + 100);
                    }

                    var confirmForm = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar = false,
                        TopMost = true,
                        BackColor = primaryColor,
                        Opacity = 0.95,
                        Size = new Size(boxWidth, boxHeight),
                        StartPosition = FormStartPosition.Manual
                    };

                    // Center on screen
                    confirmForm.Location = new Point(
                        (screenBounds.Width - boxWidth) / 2,
                        (screenBounds.Height - boxHeight) / 2);

                    // The label takes the box minus 20 px margins at the sides and 80 px at the
                    // bottom, reserving space for the buttons at boxHeight - 50.
                    var messageLabel = new Label
                    {
                        Text = message,
                        ForeColor = Color.White,
                        BackColor = primaryColor,
                        Font = new Font("Arial", 11, FontStyle.Regular),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Location = new Point(20, 20),
                        Size = new Size(boxWidth - 40, boxHeight - 80),
                        AutoSize = false,
                        UseMnemonic = false
                    };

                    // Yes spans from 90 px to 10 px left of center and No from 10 px to 90 px
                    // right of it, leaving a 20 px gap. For a 300 px box, Yes covers x 60–140 and
                    // No covers 160–240.
                    var yesButton = new Button
                    {
                        Text = "Yes",
                        Font = new Font("Arial", 10, FontStyle.Bold),
                        ForeColor = Color.White,
                        BackColor = Color.FromArgb(255, 39, 174, 96),
                        FlatStyle = FlatStyle.Flat,
                        Size = new Size(buttonWidth, buttonHeight),
                        Location = new Point(boxWidth / 2 - 90, boxHeight - 50),
                        Cursor = Cursors.Hand
                    };

                    var noButton = new Button
                    {
                        Text = "No",
                        Font = new Font("Arial", 10, FontStyle.Bold),
                        ForeColor = Color.White,
                        BackColor = Color.FromArgb(255, 231, 76, 60),
                        FlatStyle = FlatStyle.Flat,
                        Size = new Size(buttonWidth, buttonHeight),
                        Location = new Point(boxWidth / 2 + 10, boxHeight - 50),
                        Cursor = Cursors.Hand
                    };

                    yesButton.FlatAppearance.BorderSize = 0;
                    noButton.FlatAppearance.BorderSize = 0;

                    // Lets a late timer tick tell that a button already decided, so the timeout
                    // cannot overwrite the user's answer.
                    bool dialogClosed = false;

                    yesButton.Click += (sender, e) =>
                    {
                        result = true;
                        dialogClosed = true;
                        confirmForm.Close();
                    };

                    noButton.Click += (sender, e) =>
                    {
                        result = false;
                        dialogClosed = true;
                        confirmForm.Close();
                    };

                    // Auto-close timer with user-defined timeout
                    var timeoutTimer = new System.Windows.Forms.Timer
                    {
                        Interval = timeoutSeconds * 1000
                    };

                    // On timeout, records No and closes the form. The interval is timeoutSeconds ×
                    // 1000, so a very large timeout overflows and can make the Interval setter
                    // throw, which the catch turns into false.
                    timeoutTimer.Tick += (sender, e) =>
                    {
                        if (!dialogClosed)
                        {
                            result = false; // Default to "No" on timeout
                            timeoutTimer.Stop();
                            confirmForm.Close();
                        }
                    };
                    timeoutTimer.Start();

                    confirmForm.Controls.Add(messageLabel);
                    confirmForm.Controls.Add(yesButton);
                    confirmForm.Controls.Add(noButton);

                    SetWindowPos(confirmForm.Handle, HWND_TOPMOST, 0, 0, 0, 0, 
                        SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                    confirmForm.Show();
                    // Returns when the form closes, ending the thread so that Join in the caller
                    // can proceed.
                    Application.Run(confirmForm);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error showing confirmation: {ex.Message}");
                    // Any failure in building or showing the dialog counts as a refusal rather
                    // than leaving the outcome unset.
                    result = false;
                }
            });

            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            // Blocks the calling thread, which in server mode is the only pipe-serving thread,
            // until the dialog thread ends.
            dialogThread.Join();
            
            // Null means neither a button nor the timeout set a value, and that case is treated as
            // declined.
            return result ?? false;
        }
    }
}
