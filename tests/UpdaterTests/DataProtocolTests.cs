using System.Text;
using DataProtocol;
using DataProtocol.Communication;
using Xunit;

namespace UpdaterTests
{
    public class LoggerTests
    {
        [Fact]
        public void LoggedKeyComesOutAsItsText()
        {
            var text = new StringBuilder();
            var logger = new CLogger(m => { lock (text) text.Append(m); }, false);
            logger.Log(this, "CSP_OpenSucceed", "COM7");
            logger.Log(this, "not a key");
            logger.waitForFinish();
            logger.close();
            Assert.Equal("\nOpen Serial PortCOM7\nnot a key", text.ToString());
        }
    }
}
