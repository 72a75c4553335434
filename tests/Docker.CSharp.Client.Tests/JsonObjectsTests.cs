/*
 * These tests check how the library's JSON types map through Newtonsoft.Json: reading a container
 * list, serializing a new create request, and the Mb extension's 64-bit result.
 */
using Docker.CSharp.Client;
using Newtonsoft.Json;
using Xunit;

namespace Docker.CSharp.Client.Tests
{
    public class JsonObjectsTests
    {
        [Fact]
        public void ContainerListReadsStatusAndExposedPorts()
        {
            var containers = JsonConvert.DeserializeObject<ContainerInfo[]>(@"[
                {""Id"": ""a1"", ""Names"": [""/web""], ""Image"": ""nginx"", ""Status"": ""Up 5 minutes"",
                 ""Ports"": [{""IP"": ""0.0.0.0"", ""PrivatePort"": 80, ""PublicPort"": 8080, ""Type"": ""tcp""},
                             {""PrivatePort"": 443, ""Type"": ""tcp""}]},
                {""Id"": ""b2"", ""Names"": [""/db""], ""Image"": ""redis"", ""Status"": ""Exited (0) 2 hours ago"", ""Ports"": []}]");

            Assert.Equal(new[] { "/web" }, containers[0].Names);
            // A status beginning "Up 5 minutes" maps to Up, while "Exited (0) 2 hours ago" maps to
            // Down.
            Assert.Equal(ContainerStatuses.Up, containers[0].ContainerStatus);
            Assert.Equal(ContainerStatuses.Down, containers[1].ContainerStatus);
            Assert.Equal(8080, containers[0].Ports[0].PublicPort);
            // The port with a PublicPort counts as exposed, and the one with only a PrivatePort
            // does not.
            Assert.True(containers[0].Ports[0].IsExposed);
            Assert.False(containers[0].Ports[1].IsExposed);
        }

        [Fact]
        public void NewCreateContainerRequestSerializesEmptyListsAndNullCmd()
        {
            string json = JsonConvert.SerializeObject(new CreateContainerRequest { Image = "nginx" });

            // A request with only Image set still writes empty arrays for the list properties and
            // an explicit null for Cmd.
            Assert.Contains("\"Env\":[]", json);
            Assert.Contains("\"Volumes\":[]", json);
            Assert.Contains("\"Links\":[]", json);
            Assert.Contains("\"Cmd\":null", json);
        }

        [Fact]
        public void MbDoesNotOverflowInt()
        {
            // 4096 × 1024 × 1024 = 4294967296 = 2^32, which is past int's range, so the result has
            // to be a long.
            Assert.Equal(4294967296L, 4096.Mb());
        }
    }
}
