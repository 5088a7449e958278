using System.IO;
using System.Net;
using Xunit;

namespace DaldeRel.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartedUnderMonoServiceTheApiAnswers()
        {
            using (var server = new LogServer().Start())
            {
                var status = (HttpWebResponse)WebRequest.Create("http://localhost:10079/Status").GetResponse();
                Assert.Equal(HttpStatusCode.OK, status.StatusCode);
                Assert.Equal("[]", server.Post("ProcessList"));
                var size = new FileInfo(Path.Combine(server.Dir, "dpclogs.db")).Length;
                Assert.Equal("\"" + size + "\"", server.Post("GetInfos"));
            }
        }
    }
}
