/*
 * Tests the page script that LoginWindow injects, without opening the window. The script text is
 * read as a compile-time constant from the built assembly's metadata and piped into a Node
 * program, fake-page.js. The JSON that program prints is then checked. Node must be on the PATH,
 * and fake-page.js must sit beside the test assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using Xunit;

namespace PDPSToolkit.Tests
{
    public class WebChromeScriptTests
    {
        /// <summary>从编好的 PDPSToolkit.dll 元数据里读出 LoginWindow.WebChromeScript 常量。</summary>
        private static string ReadScript()
        {
            using var pe = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "PDPSToolkit.dll")));
            var md = pe.GetMetadataReader();
            foreach (var th in md.TypeDefinitions)
            {
                var type = md.GetTypeDefinition(th);
                if (md.GetString(type.Name) != "LoginWindow") continue;
                foreach (var fh in type.GetFields())
                {
                    var field = md.GetFieldDefinition(fh);
                    if (md.GetString(field.Name) != "WebChromeScript") continue;
                    // A const string's default value is stored in the metadata Constant table as a
                    // UTF-16 blob, so the blob's whole length in bytes is passed to ReadUTF16.
                    var blob = md.GetBlobReader(md.GetConstant(field.GetDefaultValue()).Value);
                    return blob.ReadUTF16(blob.Length);
                }
            }
            throw new InvalidOperationException("WebChromeScript not found");
        }

        [Fact]
        public void PageScriptAddsOneCloseButtonAndPostsCloseAndDrag()
        {
            var psi = new ProcessStartInfo("node", Path.Combine(AppContext.BaseDirectory, "fake-page.js"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var node = Process.Start(psi)!;
            node.StandardInput.Write(ReadScript());
            // Closing stdin marks the end of the script for Node. All of stdout is then read
            // before the test waits for the process to exit.
            node.StandardInput.Close();
            string output = node.StandardOutput.ReadToEnd();
            string error = node.StandardError.ReadToEnd();
            node.WaitForExit();
            // A nonzero exit code fails the test and shows Node's stderr as the message.
            Assert.True(node.ExitCode == 0, error);

            var r = JsonDocument.Parse(output).RootElement;
            // The keys are defined by fake-page.js. Going by the test name, inCard and
            // afterSecondRun count close buttons, which must stay at one even after the script
            // runs twice. Each array lists the messages posted for one simulated event.
            Assert.Equal(1, r.GetProperty("inCard").GetInt32());
            Assert.Equal("[\"host-close\"]", r.GetProperty("click").GetRawText());
            Assert.Equal("[\"host-close\"]", r.GetProperty("esc").GetRawText());
            Assert.Equal("[\"host-drag\"]", r.GetProperty("blank").GetRawText());
            Assert.Equal("[]", r.GetProperty("button").GetRawText());
            Assert.Equal(1, r.GetProperty("afterSecondRun").GetInt32());
        }
    }
}
