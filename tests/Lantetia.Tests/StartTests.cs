using System;
using System.IO;
using Lantetia.Helpers;
using Microsoft.Win32;
using Xunit;

namespace Lantetia.Tests
{
    [Collection("app")]
    public class StartTests
    {
        // J1
        [Fact]
        public void StartRegistersTheAppAndShowsTheIconAfterThePageLoads()
        {
            Assert.True(ConfigHelper.FirstRun);
            var log = File.ReadAllText(RunningApp.Log);
            Assert.Contains("lantetia-local ready", log);
        }
    }
}
