using System.IO;
using System.Text;
using TransEMV;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    public class AuthReqTests
    {
        [Theory]
        [InlineData("4580111122223337", TransReturnCode.Success, (ReasonCodeTypes)0, 0)]
        [InlineData("4580000000000034", TransReturnCode.UnknownError, ReasonCodeTypes.CARD_BLOCKED, 0)]
        [InlineData("4580111122223338", TransReturnCode.UnknownError, ReasonCodeTypes.FIELD_ERROR, 2)]
        public void AuthReqApprovesOrGivesTheHostsReason(string pan, TransReturnCode ret, ReasonCodeTypes reason, int field)
        {
            using (TerminalFixture t = new TerminalFixture())
            {
                // Record gives base64 text, so it is decoded here to the raw bytes that AuthReq
                // sends; the host's log line shows the same length.
                byte[] record = System.Convert.FromBase64String(TerminalFixture.Record(pan, 9900));
                byte[] outData;
                int reasonCode, fieldInErr;

                Assert.Equal((int)ret, new TransEMVDLL(t.Dir).AuthReq(record, out outData, out reasonCode, out fieldInErr));

                Assert.Equal((int)reason, reasonCode);
                Assert.Equal(field, fieldInErr);
                // An approval must come with outData of exactly seven ASCII digits; a refusal must
                // not.
                Assert.Equal(ret == TransReturnCode.Success, outData != null
                    && System.Text.RegularExpressions.Regex.IsMatch(Encoding.ASCII.GetString(outData), "^[0-9]{7}$"));
                Assert.Equal(new[] { "2001 " + record.Length + " bytes" }, t.Log());
            }
        }

        [Fact]
        public void StartThatNoLongerReadsAfterAGoodCallIsACommunicationFailure()
        {
            using (TerminalFixture t = new TerminalFixture())
            {
                byte[] record = System.Convert.FromBase64String(TerminalFixture.Record("4580111122223337", 9900));
                byte[] outData;
                int reasonCode, fieldInErr;
                TransEMVDLL dll = new TransEMVDLL(t.Dir);
                Assert.Equal(0, dll.AuthReq(record, out outData, out reasonCode, out fieldInErr));
                // Overwriting START.txt after a good call on the same instance checks that the
                // settings are read again on every call and not kept from the first; ClearLog
                // leaves only what the second call sends.
                File.WriteAllText(t.P("START.txt"), "not a START");
                t.ClearLog();

                Assert.Equal((int)TransReturnCode.RESULT_FAILURE_COMMUNICATION, dll.AuthReq(record, out outData, out reasonCode, out fieldInErr));

                // An empty log means the failure came before any request reached the host.
                Assert.Empty(t.Log());
            }
        }

        [Fact]
        public void ClosedPortGivesConnectionFailedAndLogsIt()
        {
            // A private temp folder with no host behind it; finally deletes it even when an assert
            // fails.
            string wd = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(wd);
            File.WriteAllText(Path.Combine(wd, "START.txt"),
                "<StartInfo><RetailerNumber>1234567</RetailerNumber><Address>127.0.0.1</Address><TcpipPort>1</TcpipPort></StartInfo>");
            byte[] outData;
            int reason, field;
            try
            {
                // A one-byte record is enough, because the expected result is the connection
                // failure, not a record error.
                int ret = new TransEMVDLL(wd).AuthReq(new byte[] { 1 }, out outData, out reason, out field);

                Assert.Equal((int)TransReturnCode.ConnectionFailed, ret);
                // The log is written to LOGS/Trans.log inside the folder given to the constructor,
                // with the address and port that failed.
                Assert.Contains("Not Connected 127.0.0.1 1", File.ReadAllText(Path.Combine(wd, "LOGS", "Trans.log")));
            }
            finally
            {
                Directory.Delete(wd, true);
            }
        }
    }
}
