/*
 * Tests of ecs.system's OPEN and CLOSE commands and of the idle timeout, run through
 * RequestManager.ProcessExec inside the program started by TheProgram. TheProgram.Open types the
 * answer to the access dialog. Per the asserts, "1000" grants once, "1001" grants and stores
 * authdata, and "1002" denies. Sessions are looked up by sid in the session manager's own list, so
 * a closed or dropped session shows as null.
 */
using Newtonsoft.Json.Linq;
using syroTra;
using Xunit;

namespace ixratia.Tests
{
    /// <summary>
    /// ecs.system's sessions, the access dialog answered in the window, and the stored access data.
    /// </summary>
    public class SessionTests
    {
        public SessionTests()
        {
            TheProgram.Start();
        }

        private static JObject Request(string query)
        {
            return JObject.Parse(RequestManager.ProcessExec("/ecs.system?" + query, ""));
        }

        private static SessionManager.SessionObj Session(JObject answer)
        {
            // Find gives null when no session has that sid, which the close and timeout tests rely
            // on.
            return SessionManager.__sessionManager._sessionList.Find(s => s.SessionId == (string)answer["sid"]);
        }

        [Fact]
        public void OpenGrantsSessionsAsTheUserOrTheStoredDataAllows()
        {
            JObject once = TheProgram.Open("OnceApp", "1000");
            Assert.Equal(0, (int)once["status"]);
            Assert.Null(once["authdata"]);
            Assert.Equal(SyroTraSessionData.EAuthMech.AuthUserGranted, Session(once).AuthMech);

            JObject always = TheProgram.Open("AlwaysApp", "1001");
            Assert.Equal(SyroTraSessionData.EAuthMech.AuthPermaGranted, Session(always).AuthMech);
            // The authdata handed to the application must equal the entry stored for its name.
            Assert.Equal((string)always["authdata"], StoredAuthDataManager.GetByAppName("AlwaysApp").AuthData);

            // The output mark is taken so that only what this reopen writes is checked.
            int mark = TheProgram.Mark();
            // Reopening with the stored authdata needs no typed answer and yields a new session
            // with its own sid.
            JObject stored = Request("COMMAND=OPEN&APPNAME=AlwaysApp&AUTHDATA=" + always["authdata"]);
            Assert.Equal(SyroTraSessionData.EAuthMech.AuthPermaGranted, Session(stored).AuthMech);
            Assert.NotEqual((string)always["sid"], (string)stored["sid"]);
            Assert.DoesNotContain("alert", TheProgram.Output(mark));

            Assert.Equal((int)LanlalixException.EReason.InvAuthData, (int)Request("COMMAND=OPEN&APPNAME=AlwaysApp&AUTHDATA=00")["status"]);
            // OnceApp was granted only once and has nothing stored, so any authdata is refused.
            Assert.Equal((int)LanlalixException.EReason.InvAuthData, (int)Request("COMMAND=OPEN&APPNAME=OnceApp&AUTHDATA=00")["status"]);
            Assert.Equal((int)LanlalixException.EReason.AccessDeniedByUser, (int)TheProgram.Open("CancelApp", "1002")["status"]);
            // An empty APPNAME is rejected as invalid data before any dialog is shown.
            Assert.Equal((int)LanlalixException.EReason.InvData, (int)Request("COMMAND=OPEN&APPNAME=")["status"]);
        }

        [Fact]
        public void CloseEndsTheSessionAndRefusesAnUnknownOne()
        {
            JObject opened = TheProgram.Open("CloseApp", "1000");

            Assert.Equal(0, (int)Request("COMMAND=CLOSE&SID=" + opened["sid"])["status"]);
            Assert.Null(Session(opened));
            // Closing the same sid a second time fails because the first close removed it.
            Assert.Equal((int)LanlalixException.EReason.InvalidSid, (int)Request("COMMAND=CLOSE&SID=" + opened["sid"])["status"]);
            Assert.Equal((int)LanlalixException.EReason.UnknownCmd, (int)Request("COMMAND=NOTHING")["status"]);
        }

        [Fact]
        public void IdleSessionsAreDroppedAfterTheTimeout()
        {
            JObject opened = TheProgram.Open("IdleApp", "1000");
            // The timeout is lowered to 1 so the idle session is dropped within the 30-second
            // wait; the finally block restores the default so sessions in other tests survive.
            ParameterManager.SetParamInt(ParameterManager.StorageType.Private, ParameterManager.REG_ENT_SESSION_TIMEOUT, 1);
            try
            {
                TheProgram.WaitFor(() => Session(opened) == null, "the timeout");
            }
            finally
            {
                ParameterManager.SetParamInt(ParameterManager.StorageType.Private, ParameterManager.REG_ENT_SESSION_TIMEOUT, ParameterManager.REG_ENT_SESSION_TIMEOUT_DEF);
            }
        }
    }
}
