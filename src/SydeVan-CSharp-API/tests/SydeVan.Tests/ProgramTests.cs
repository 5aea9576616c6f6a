/*
 * Runs the program's entry point in-process with command-line arguments and checks its exit codes
 * against battery states written to a temporary file. BATTERYCONTROL_STATE points the WMI layer at
 * that file. Each test writes the file before its first call, so no result depends on an earlier
 * test.
 */
using System;
using System.IO;
using Xunit;

namespace SydeVan.Tests
{
    // Each test gets its own BATTERYCONTROL_STATE file for the WMI stand-in.
    public class ProgramTests : IDisposable
    {
        private string _state = Path.GetTempFileName();

        public ProgramTests()
        {
            // xUnit builds a new instance for each test, so setting the variable here points every
            // test at its own file before any call.
            Environment.SetEnvironmentVariable("BATTERYCONTROL_STATE", _state);
        }

        public void Dispose()
        {
            File.Delete(_state);
        }

        // Program.Main is private: call it as the runtime does, through the entry point.
        private static int SydeVan(params string[] args)
        {
            // Main takes one string[] parameter, so the arguments are wrapped in an object array;
            // passing args directly would spread them as separate parameters.
            return (int)typeof(WMIManagementWMI).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Theory]
        [InlineData("1 3 1", 0x23)]
        [InlineData("1 1 0", 0x2)]
        [InlineData("1 2 2", 0x30)]
        [InlineData("1 0 3", 0)]
        public void ReadGivesTheSupportedFunctionsAndTheirStatus(string battery, int expected)
        {
            File.WriteAllText(_state, battery);
            Assert.Equal(expected, SydeVan("read", "1"));
        }

        [Fact]
        public void SetTurnsAFunctionOnAndOff()
        {
            File.WriteAllText(_state, "1 3 0");
            Assert.Equal(0, SydeVan("1", "1", "1"));
            Assert.Equal(0x23, SydeVan("read", "1"));
            Assert.Equal(0, SydeVan("1", "1", "0"));
            Assert.Equal(0x22, SydeVan("read", "1"));
        }

        [Fact]
        public void ErrorsGiveAnErrorCodeAndChangeNothing()
        {
            File.WriteAllText(_state, "1 1 0");
            Assert.Equal(0xff, SydeVan("read"));
            Assert.Equal(0xff, SydeVan("1", "1", "2"));
            Assert.Equal(0xff, SydeVan("read", "2"));
            Assert.NotEqual(0, SydeVan("2", "1", "1"));
            Assert.NotEqual(0, SydeVan("1", "2", "1"));
            // The failed calls above must have left the state "1 1 0" untouched, so read still
            // gives the result of the earlier theory case.
            Assert.Equal(0x2, SydeVan("read", "1"));
            File.WriteAllText(_state, "1 1 x");
            // A non-numeric field makes the state unreadable, so the method call fails and read
            // reports 0xff.
            Assert.Equal(0xff, SydeVan("read", "1"));
        }
    }
}
