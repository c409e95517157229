using System.IO;
using TransEMV;
using TransStructures;
using Xunit;

namespace TransEMV.Tests
{
    public class AuthReqTests
    {
        [Fact]
        public void ClosedPortGivesConnectionFailedAndLogsIt()
        {
            string wd = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(wd);
            File.WriteAllText(Path.Combine(wd, "START.txt"),
                "<StartInfo><RetailerNumber>1234567</RetailerNumber><Address>127.0.0.1</Address><TcpipPort>1</TcpipPort></StartInfo>");
            byte[] outData;
            int reason, field;

            int ret = new TransEMVDLL(wd).AuthReq(new byte[] { 1 }, out outData, out reason, out field);

            Assert.Equal((int)TransReturnCode.ConnectionFailed, ret);
            Assert.Contains("Not Connected 127.0.0.1 1", File.ReadAllText(Path.Combine(wd, "LOGS", "Trans.log")));
        }
    }
}
