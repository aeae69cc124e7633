/*
 * Tests CheckUninstallSurvey and callGA by sending their HTTP through StandInServer instances set
 * as WebRequest.DefaultWebProxy, and by swapping the htmlfile open command under HKEY_CLASSES_ROOT
 * for a script that records its arguments. The proxy is process-wide, so UseStandIn must run right
 * before each export call. Tests in this assembly run one at a time because of that shared proxy
 * and the shared registry keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using InstallerHost;
using WebStandIn;
using Xunit;

namespace MSICustomActions.Tests
{
    public class WebTests
    {
        private const string BrowserCommandPath = @"htmlfile\shell\open\command";

        // One collector for every hit, so that all of them go through the same proxy connection limit.
        private static readonly StandInServer Collector = new StandInServer(0, "");

        private static StandInServer UseStandIn(StandInServer server)
        {
            // Servers are created on port 0, so Port reads the port the system actually assigned.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
            return server;
        }

        // Points the default-browser key at `command` (none when null) for the test, then puts back what was there.
        private static void WithBrowserCommand(string command, Action test)
        {
            // If htmlfile existed, cleanup deletes only the command subkey. Otherwise it deletes
            // the whole htmlfile key that the test created.
            bool hadHtmlfile = Registry.ClassesRoot.OpenSubKey("htmlfile") != null;
            RegistryKey old = Registry.ClassesRoot.OpenSubKey(BrowserCommandPath);
            // GetValue(null) reads the key's default value, which holds the command line.
            object oldCommand = old == null ? null : old.GetValue(null);
            try
            {
                // The old command is cleared first, so a null command leaves no browser
                // registered.
                Registry.ClassesRoot.DeleteSubKeyTree(BrowserCommandPath, false);
                if (command != null)
                    using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(BrowserCommandPath))
                    {
                        key.SetValue(null, command);
                        key.Flush();
                    }
                test();
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(hadHtmlfile ? BrowserCommandPath : "htmlfile", false);
                // The command key is recreated only if it existed before, and its default value
                // only if it had one.
                if (old != null)
                    using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(BrowserCommandPath))
                        if (oldCommand != null)
                            key.SetValue(null, oldCommand);
            }
        }

        // Calls CheckUninstallSurvey with the stand-in answering `reply` and, when `hasBrowser`, a browser
        // script in the htmlfile key that records its arguments; browserArgs is null when it never ran.
        private static object CheckUninstallSurvey(string reply, bool hasBrowser, out string[] browserArgs)
        {
            string script = Path.GetTempFileName(), log = script + ".args";
            StandInServer server = UseStandIn(new StandInServer(0, reply));
            try
            {
                // The script writes one argument per line to a .part file and then renames it. The
                // log therefore appears only when complete, and the polling below never reads it
                // half-written.
                File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + log + ".part' && mv '" + log + ".part' '" + log + "'\n");
                Process.Start("chmod", "+x " + script).WaitForExit();
                object result = null;
                // The %1 placeholder is quoted and preceded by "--", so the script should record
                // the URL as a single argument.
                WithBrowserCommand(hasBrowser ? "\"" + script + "\" -- \"%1\"" : null,
                    () => result = Program.CallExport("CheckUninstallSurvey"));

                // The browser runs apart from the export, so this waits up to 100 × 100 ms = 10 s
                // for the log. It waits only when the export returned true.
                for (int i = 0; i < 100 && true.Equals(result) && !File.Exists(log); i++)
                    Thread.Sleep(100);
                // browserArgs is null when the script never ran.
                browserArgs = File.Exists(log) ? File.ReadAllLines(log) : null;
                return result;
            }
            finally
            {
                // File.Delete does not throw for a missing file, so cleanup is safe when no log
                // was written.
                server.Stop();
                File.Delete(script);
                File.Delete(log);
            }
        }

        [Fact]
        public void CheckUninstallSurveyOpensTheSurveyInTheDefaultBrowser()
        {
            string[] browserArgs;
            // The reply has a leading space and a trailing newline, and the browser is expected to
            // receive the URL without them.
            Assert.Equal(true, CheckUninstallSurvey(" https://survey.example/form?id=7\n", true, out browserArgs));
            Assert.Equal(new[] { "https://survey.example/form?id=7" }, browserArgs);
        }

        /// <summary>
        /// An ftp URL and the word "none" are not taken as a survey, and a valid https survey with
        /// no browser registered also starts nothing.
        /// </summary>
        [Theory]
        [InlineData("ftp://survey.example/form", true)]
        [InlineData("none", true)]
        [InlineData("https://survey.example/form", false)]
        public void CheckUninstallSurveyStartsNothingWithoutASurveyOrABrowser(string reply, bool hasBrowser)
        {
            string[] browserArgs;
            Assert.Equal(false, CheckUninstallSurvey(reply, hasBrowser, out browserArgs));
            Assert.Null(browserArgs);
        }

        /// <summary>
        /// "asktoolbar" maps to bundle-channel and an unknown page falls back to welcome. "install"
        /// sends an event hit with no utmp.
        /// </summary>
        [Theory]
        [InlineData("welcome", "&utmp=%2Finstall%2Fwelcome&")]
        [InlineData("EULA", "&utmp=%2Finstall%2Feula&")]
        [InlineData("asktoolbar", "&utmp=%2Finstall%2Fbundle-channel&")]
        [InlineData("customize", "&utmp=%2Finstall%2Fcustomize&")]
        [InlineData("complete", "&utmp=%2Finstall%2Fcomplete&")]
        [InlineData("somewhere", "&utmp=%2Finstall%2Fwelcome&")]
        [InlineData("install", "&utmt=event&")]
        public void CallGASendsOneHitForThePage(string pageName, string expected)
        {
            // Collector keeps URLs from earlier tests, so the count is taken before the call and
            // the new hit is the one at that index.
            int hits = UseStandIn(Collector).Urls.Length;

            // The three numbers are passed as strings. The returned string must appear in the hit
            // as utmn.
            string cacheBuster = (string)Program.CallExport("callGA", pageName, "111", "222", "333");

            Assert.Equal(hits + 1, Collector.Urls.Length);
            string hit = Collector.Urls[hits];
            Assert.Contains(expected, hit);
            Assert.Equal(pageName != "install", hit.Contains("utmp="));
            Assert.Contains("&utmn=" + cacheBuster + "&", hit);
            Assert.Contains("&utmhid=222&", hit);
            // %3D is an encoded "=", and the cookie holds 111 once followed by 333 three times.
            Assert.Contains("__utma%3D1.111.333.333.333.1", hit);
        }

        [Fact]
        public void CallGAReturnsNAWhenTheHitFails()
        {
            // The server is stopped before the call, so the proxy connection fails and callGA must
            // return "NA" instead of throwing.
            StandInServer closed = UseStandIn(new StandInServer(0, ""));
            closed.Stop();

            Assert.Equal("NA", Program.CallExport("callGA", "welcome", "111", "222", "333"));
        }
    }
}
