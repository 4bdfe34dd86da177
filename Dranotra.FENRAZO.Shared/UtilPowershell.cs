/*
 * Finds and runs PowerShell scripts as child pwsh processes. ExtractPowerShellScript copies a
 * named script to a uniquely named temp file, taking it from a scripts folder beside the
 * application or else from an embedded resource; the runners can take that path as their file
 * name. RunScriptAsync streams lines to callbacks, and RunScriptAndCaptureOutputAsync collects
 * them. Both build the same command line, turn the Exited event into the returned task, and kill
 * the process tree on cancellation. IsPowerShell7Installed checks the pwsh found on the PATH.
 */
using System.Diagnostics;

namespace Dranotra.FENRAZO.Shared
{
    public static class UtilPowershell
    {

        /// <summary>
        /// On success it returns the temp path and an empty message; when the script is in neither
        /// place it returns an empty path and a message. The copy is not deleted here. "setup.ps1"
        /// becomes "&lt;temp&gt;/setup_&lt;guid&gt;.ps1", always with a .ps1 extension.
        /// </summary>
        public static async Task<(string Path, string errorMessage)> ExtractPowerShellScript(string fileName)
        {
            string errorMessage = string.Empty;

            string tempDir = Path.GetTempPath();
            string scriptPath = Path.Combine(tempDir, $"{Path.GetFileNameWithoutExtension(fileName)}_{Guid.NewGuid()}.ps1");

            string localScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", fileName);
            if (File.Exists(localScriptPath))
            {
                File.Copy(localScriptPath, scriptPath, overwrite: true);
                return (scriptPath, errorMessage);
            }

            // GetExecutingAssembly is the assembly that contains this class, and the resource name
            // is a fixed prefix plus the file name.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = $"Dranotra.FENRAZO.GatewayConfigurator.scripts.{fileName}";

            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    errorMessage = "Script di installazione NON trovato nelle risorse embedded: " + resourceName;
                    return (string.Empty, errorMessage);
                }

                using var fileStream = File.Create(scriptPath);
                await stream.CopyToAsync(fileStream);

            }

            return (scriptPath, errorMessage);
        }


        /// <summary>
        /// Runs the script with no arguments, passing output and error lines to their handlers.
        /// </summary>
        public static Task<bool> RunScriptAsync(string fileName, CancellationToken token, Action<string>? errorLineHandler = null, Action<string>? outputLineHandler = null)
            => RunScriptAsync(fileName, string.Empty, outputLineHandler, token, errorLineHandler);

        /// <summary>
        /// Starts pwsh without waiting; the returned task completes when the process exits, with
        /// true on exit code 0 and false when the token cancelled the run (the process tree is
        /// killed), and faults on any other non-zero exit code. Error lines go to
        /// errorLineHandler, or else to appendLine with an "[ERROR] " prefix.
        /// </summary>
        public static Task<bool> RunScriptAsync(string fileName, string arguments = "", Action<string>? appendLine = null, CancellationToken token = default, Action<string>? errorLineHandler = null)
        {
            // Continuations run asynchronously, so awaiting code does not run inside the Exited
            // callback ahead of its proc.Dispose call.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Arguments are appended verbatim after the quoted path, and pwsh passes everything
            // after -File to the script, so callers quote values themselves: "-Name x" gives -File
            // "a.ps1" -Name x.
            var psArgs = $"-ExecutionPolicy Bypass -NoProfile -File \"{fileName}\"";
            if (!string.IsNullOrEmpty(arguments))
            {
                psArgs += $" {arguments}";
            }

            // UseShellExecute must be false for redirection; "pwsh" is then found through the
            // PATH, and both streams are decoded as UTF-8.
            var psi = new ProcessStartInfo
            {
                FileName = "pwsh",
                Arguments = psArgs,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            // Without EnableRaisingEvents the Exited event never fires, and the returned task
            // would never complete.
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

            DataReceivedEventHandler outHandler = (s, e) =>
            {
                // A null line marks the end of the stream and is not passed on.
                if (e.Data == null) return;
                appendLine?.Invoke(e.Data);
            };

            DataReceivedEventHandler errHandler = (s, e) =>
            {
                if (e.Data == null) return;
                if (errorLineHandler != null) errorLineHandler(e.Data);
                else appendLine?.Invoke("[ERROR] " + e.Data);
            };

            proc.OutputDataReceived += outHandler;
            proc.ErrorDataReceived += errHandler;

            proc.Exited += (s, e) =>
            {
                // Exited can come before the readers reach the end of the streams; WaitForExit()
                // without a timeout waits for them, so no trailing line is lost.
                proc.WaitForExit();
                // The handlers are detached after WaitForExit, once no more lines can arrive.
                proc.OutputDataReceived -= outHandler;
                proc.ErrorDataReceived -= errHandler;

                // Cancellation is checked first. A process killed by the token has a non-zero exit
                // code but reports false, and a run that ended with 0 after the token was
                // cancelled also reports false.
                if (token.IsCancellationRequested)
                    tcs.TrySetResult(false);
                else if (proc.ExitCode == 0)
                    tcs.TrySetResult(true);
                else
                    tcs.TrySetException(new Exception($"Processo terminato con ExitCode {proc.ExitCode}."));

                proc.Dispose();
            };

            // Start and its failures, such as pwsh missing from the PATH, throw from this call
            // itself and not through the returned task, because the method is not async.
            if (!proc.Start())
                throw new InvalidOperationException("Impossibile avviare il processo PowerShell.");

            // Reading can begin only after Start; from then on, output and error callbacks may run
            // concurrently on pool threads.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // If the token is already cancelled, Register runs the kill at once. Exceptions are
            // swallowed because the process can exit between HasExited and Kill.
            token.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } });

            return tcs.Task;
        }


        /// <summary>
        /// Unlike RunScriptAsync, this never faults on a non-zero exit code and does not flag
        /// cancellation: a killed run completes with whatever exit code the process got. Null or
        /// empty arguments add nothing.
        /// </summary>
        public static Task<(IReadOnlyList<string> Outputs, IReadOnlyList<string> Errors, int ExitCode)> RunScriptAndCaptureOutputAsync(string fileName, CancellationToken token = default, string? arguments = null)
        {
            var tcs = new TaskCompletionSource<(IReadOnlyList<string>, IReadOnlyList<string>, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var outputLines = new List<string>();
            var errorLines = new List<string>();

            var psArgs = $"-ExecutionPolicy Bypass -NoProfile -File \"{fileName}\"";
            if (!string.IsNullOrEmpty(arguments))
            {
                psArgs += $" {arguments}";
            }

            var psi = new ProcessStartInfo
            {
                FileName = "pwsh",
                Arguments = psArgs,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

            DataReceivedEventHandler outHandler = (s, e) =>
            {
                if (e.Data != null) { lock (outputLines) outputLines.Add(e.Data); }
            };

            DataReceivedEventHandler errHandler = (s, e) =>
            {
                if (e.Data != null) { lock (errorLines) errorLines.Add(e.Data); }
            };

            proc.OutputDataReceived += outHandler;
            proc.ErrorDataReceived  += errHandler;

            proc.Exited += (s, e) =>
            {
                // As above: the lists are complete once both streams reached their end.
                proc.WaitForExit();
                proc.OutputDataReceived -= outHandler;
                proc.ErrorDataReceived  -= errHandler;
                // AsReadOnly wraps the lists without copying them; they are complete here because
                // WaitForExit drained both streams.
                tcs.TrySetResult((outputLines.AsReadOnly(), errorLines.AsReadOnly(), proc.ExitCode));
                proc.Dispose();
            };

            if (!proc.Start())
                throw new InvalidOperationException("Impossibile avviare il processo PowerShell.");

            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            token.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } });

            return tcs.Task;
        }

        /// <summary>
        /// Looks for pwsh on the PATH and reads its version from $PSVersionTable; true only for
        /// version 7 or later. Both outs stay null when pwsh is not found or does not answer.
        /// </summary>
        public static bool IsPowerShell7Installed(out Version? version, out string? exePath)
        {
            version = null;
            string exeName = OperatingSystem.IsWindows() ? "pwsh.exe" : "pwsh";
            // PATH entries are tried in order, and the first directory holding the executable
            // wins: with C:\a;C:\b both holding pwsh.exe, C:\a\pwsh.exe is used.
            exePath = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, exeName))
                .FirstOrDefault(File.Exists);

            if (exePath == null)
                return false;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "-NoProfile -Command $PSVersionTable.PSVersion.ToString()",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi)!;
                // All output is read before WaitForExit, so the child cannot block on a full pipe
                // buffer while the parent waits.
                string text = proc.StandardOutput.ReadToEnd().Trim();
                proc.WaitForExit();
                // A pre-release label such as "7.6.0-preview.2" is dropped before parsing.
                Version.TryParse(text.Split('-')[0], out version);
            }
            catch
            {
                // Any failure to start or run the process counts as no version, while exePath
                // keeps the path it found.
                version = null;
            }

            // A null or older version gives false: "6.2.7" fails, and "7.4.1" passes.
            return version is { Major: >= 7 };
        }

        /// <summary>
        /// Returns the value in lower case after a colon: true gives ":true", and false gives
        /// ":false".
        /// </summary>
        public static string GetBooleanAsString(bool value)
        {
            if (value)
                return ":true";

            return ":false";
        }
    }
}
