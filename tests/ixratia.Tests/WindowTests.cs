/*
 * Drives the main window by typing handler calls and selections into TheProgram, then reads the
 * window's printed output. Before each action a mark is taken, so waits and Contains checks see
 * only lines written after that point. Each test checks a visible effect, such as a caption, label
 * or message, together with the state behind it, such as the stored language ID, the stored access
 * data or the page the service serves.
 */
using System;
using System.IO;
using syroTra;
using Xunit;

namespace ixratia.Tests
{
    /// <summary>
    /// The window's actions, typed as a person does in the stand-in's main loop.
    /// </summary>
    public class WindowTests
    {
        public WindowTests()
        {
            TheProgram.Start();
        }

        [Fact]
        public void SwitchingTheLanguageChangesEveryCaptionAndKeepsTheChoice()
        {
            // Without the mark, output from an earlier test or action could satisfy the wait.
            int mark = TheProgram.Mark();
            TheProgram.Type("select comboLanguage English");
            TheProgram.Type("onComboLanguageChanged:");
            // The wait ends on one caption. The other captions are then checked in the same output
            // after the mark.
            TheProgram.WaitForOutput("buttonSystemInfo: title System information", mark);
            Assert.Contains("groupBoxConfig: title Settings", TheProgram.Output(mark));
            Assert.Contains("labelLanguage: Language:", TheProgram.Output(mark));
            // The language choice is kept as the ID "en".
            Assert.Equal("en", ParameterManager.GetLanguageID());

            mark = TheProgram.Mark();
            TheProgram.Type("select comboLanguage Deutsch");
            TheProgram.Type("onComboLanguageChanged:");
            TheProgram.WaitForOutput("labelLanguage: Sprache:", mark);
            Assert.Equal("de", ParameterManager.GetLanguageID());
        }

        [Fact]
        public void ClearButtonRemovesTheStoredAccessDataAndTellsHowMany()
        {
            // Starting from an empty store makes the count in the message exactly 1.
            StoredAuthDataManager.ClearAllAuthDataSets();
            StoredAuthDataManager.Store(new StoredAuthDataManager.StoredAuthDataObj() { ApplicationName = "StoredApp", AuthData = "00", Created = DateTime.Now, LastAuth = DateTime.Now });

            int mark = TheProgram.Mark();
            TheProgram.Type("onButtonClearAuthDataClicked:");
            // The expected message is the localized text with its placeholder filled by 1.
            TheProgram.WaitForOutput(string.Format(LanlalixLanguageManager.GetLangText("main", "msg.ClearAuthData.ok.Text"), 1), mark);
            Assert.Empty(StoredAuthDataManager.ListAuthData());
        }

        [Fact]
        public async System.Threading.Tasks.Task SystemInfoButtonOpensThePageOfTheRunningService()
        {
            // A script named xdg-open in a new temporary directory is put first on PATH. It writes
            // the URL it receives into the file "opened", and the test reads the URL from there.
            string bin = Directory.CreateTempSubdirectory().FullName;
            string opened = Path.Combine(bin, "opened");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            TheProgram.Type("onButtonSystemInfoClicked:");
            // The file must also be non-empty, since it can exist before the script's echo has
            // written to it.
            TheProgram.WaitFor(() => File.Exists(opened) && File.ReadAllText(opened) != "", "the browser");
            string url = File.ReadAllText(opened).Trim();
            Assert.Equal("http://127.0.0.1:8800", url);

            // Fetches the page from the running service and checks it for the expected cells,
            // including HTTPS on port 8801 shown as started.
            string page = await new System.Net.Http.HttpClient().GetStringAsync(url);
            Assert.Contains("<td>1.7.1.0</td>", page);
            Assert.Contains("<th>HTTPS (8801)</th><td>started</td>", page);
        }

        [Fact]
        public void StatusFollowsTheNumberOfSessions()
        {
            // Starting with no sessions means the first Open should show active_1.
            TheProgram.CloseAllSessions();
            int mark = TheProgram.Mark();
            TheProgram.Open("StatusOne", "1000");
            TheProgram.WaitForOutput("labelStatus: " + LanlalixLanguageManager.GetLangText("status", "active_1"), mark);
            TheProgram.Open("StatusTwo", "1000");
            // With two sessions the label uses active_n with 2 filled in.
            TheProgram.WaitForOutput("labelStatus: " + string.Format(LanlalixLanguageManager.GetLangText("status", "active_n"), 2), mark);

            mark = TheProgram.Mark();
            TheProgram.CloseAllSessions();
            // Once every session is closed, the image returns to lanlalix_ok and the label reads
            // "connected".
            TheProgram.WaitForOutput("imageStatus: image lanlalix_ok", mark);
            Assert.Contains("labelStatus: " + LanlalixLanguageManager.GetLangText("status", "connected"), TheProgram.Output(mark));
        }
    }
}
