using System;
using System.IO;
using StandIn;
using Xunit;

namespace PlayerMapLayers.Tests {
    public class SessionTests {
        [Fact]
        public void HostRunsFramesAndShows() {
            var options = new SessionOptions { DataDir = Path.Combine(Path.GetTempPath(), "pml-" + Guid.NewGuid().ToString("N")) };
            using var session = Session.Start(options);
            Assert.StartsWith("ran 10 frame(s)", session.Run("frame 10"));
            Assert.Contains("IMGUI:", session.Run("show"));
            Assert.Empty(Engine.Errors);
        }
    }
}
